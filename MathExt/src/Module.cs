using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Declares the native C runtime frexp, bound through P/Invoke to msvcrt (Mono maps it to the
/// C library) with its return value unchanged.
/// </summary>
internal static class Module
{
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double frexp(double value, int* exponent);
}
