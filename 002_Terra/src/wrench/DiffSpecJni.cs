using System.Runtime.InteropServices;

namespace wrench
{
    /// <summary>
    /// Native subtraction of a reference spectrum from a sample; result must hold at least
    /// sampleLength values.
    /// </summary>
    class DiffSpecJni
    {
        /**
       * perform spectra comparison of array of values
       * @param sample
       * 		the double[] spectrum
       * @param lib
       * 		the reference spectrum
       * @param result
       * 		the remaining spectrum
       * */
        [DllImport("libMixSpec.dll", EntryPoint = "diff")]
        public static extern void diff(
                double[] sample, int sampleLength,
                double[] lib, int libLength,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] double[] result,
                double baseline);
    }
}
