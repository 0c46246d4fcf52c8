using System;

namespace MathExt
{
    public class MathExt2
    {
        /// <summary>
        /// The natural logarithm of 2, so n * Log2 undoes a scaling by 2^n in a natural log.
        /// </summary>
        public static readonly double Log2 = Math.Log(2.0);

        /// <summary>
        /// Chi-square survival function Q(x2 | v) for an even number of degrees of freedom v:
        /// with m = x2 / 2, e^(-m) times the sum of m^i / i! for i = 0 .. v/2 - 1, capped at 1.
        /// </summary>
        public static double chi2Q(double x2, int v)
        {
            double m = x2 / 2.0;
            double term = Math.Exp(-m);
            double sum = term;
            for (int i = 1; i < v / 2; i++)
            {
                term *= m / i;
                sum += term;
            }
            return Math.Min(sum, 1.0);
        }
    }
}
