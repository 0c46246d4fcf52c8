/*
 * Splits a double into a fraction and a power-of-two exponent through native frexp; 8.0 yields 0.5
 * with exponent 4.
 */
namespace MathExt
{
    public class MathExt
    {
        public static unsafe double Frexp(double floatValue, ref int exponent)
        {
            double result;
            // Pins exponent so the native call writes straight into the caller's variable.
            fixed (int* p = &exponent)
            {
                result = Module.frexp(floatValue, p);
            }
            return result;
        }
    }
}
