using System.Linq;

namespace Terra.utils
{
    /// <summary>
    /// Settings and fixed axes shared by the SDK.
    /// </summary>
    class Constance
    {
        /// <summary>
        /// Whether InitDevices also looks for the WiFi and FTDI cameras; DeviceWrapper.loadIR sets
        /// it.
        /// </summary>
        public static bool isLoadCamera = true;

        /// <summary>
        /// Pixel indices 0, 1, 2 … for the largest pixel count in DeviceConfig (4096), the x axis
        /// of the spline fits.
        /// </summary>
        public static double[] X_INDEX = Enumerable.Range(0, 4096).Select(i => (double)i).ToArray();

        /// <summary>
        /// The 1501-point Raman shift grid 200, 202 … 3200 that MathWrapper.interpolatorSpectrum
        /// produces.
        /// </summary>
        public static double[] InterpolX = Enumerable.Range(0, 1501).Select(i => 200.0 + 2 * i).ToArray();
    }
}
