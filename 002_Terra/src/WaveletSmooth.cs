/*
 * Binds the native smooth routine in wavelet.dll, which takes the samples and a result array whose
 * length is the third argument.
 */
using System.Runtime.InteropServices;

public class WaveletSmooth
{
    [DllImport("wavelet.dll", EntryPoint = "smooth", CallingConvention = CallingConvention.Cdecl)]
    public static extern void smooth(double[] sample, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
                                                                         double[] result, int lenght);
}
