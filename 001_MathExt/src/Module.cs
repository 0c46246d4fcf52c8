using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Declares the native C runtime frexp, bound as an unmanaged method with its return value
/// unchanged.
/// </summary>
internal static class Module
{
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double frexp(double p0, int* p1);
}
