// Part of the plain stand-ins for the spectrometer hardware (SimulatedUsbDevice.cs,
// FTD2XX_NET.cs, WifiSpectrometer.cs): the light every simulated detector sees.
using System;

namespace Simulation
{
    /// <summary>
    /// A dark level plus a signal in proportion to the exposure: a smooth background with three
    /// Gaussian bands and, while a laser is on, a narrow laser line and stronger bands. No noise,
    /// so the same state gives the same frame.
    /// </summary>
    public static class SimulatedSpectrum
    {
        public const double Dark = 500;
        public static readonly double[] RamanShifts = { 1001, 1602, 2900 };

        /// <param name="scale">exposure relative to 100 ms</param>
        /// <param name="wavelength">nm at each pixel, or null for a detector without calibration</param>
        /// <param name="laserNm">excitation wavelength that places the laser line and the Raman bands</param>
        public static double[] Compute(int pixels, double scale, Func<int, double> wavelength, double laserNm, bool laserOn, double max)
        {
            double laserPixel = double.NaN;
            double[] bandPixels = { 0.3 * pixels, 0.5 * pixels, 0.7 * pixels };
            if (wavelength != null && laserNm > 0)
            {
                laserPixel = pixelOf(pixels, wavelength, laserNm);
                for (int b = 0; b < bandPixels.Length; b++)
                    bandPixels[b] = pixelOf(pixels, wavelength, 1e7 / (1e7 / laserNm - RamanShifts[b]));
            }
            double[] frame = new double[pixels];
            for (int i = 0; i < pixels; i++)
            {
                double position = (double)i / pixels - 0.45;
                double signal = 4000 * (0.3 + Math.Exp(-position * position / 0.09));
                foreach (double band in bandPixels)
                    signal += (laserOn ? 8000 : 1500) * gauss(i - band, 3);
                if (laserOn)
                    signal += 30000 * gauss(i - laserPixel, 1.2);
                frame[i] = Math.Min(max, Dark + scale * signal);
            }
            return frame;
        }

        /// <summary>
        /// 0 at a NaN distance, which stands for a line that falls outside the detector.
        /// </summary>
        private static double gauss(double distance, double sigma)
        {
            return double.IsNaN(distance) ? 0 : Math.Exp(-distance * distance / (2 * sigma * sigma));
        }

        /// <summary>
        /// Fractional pixel whose wavelength is nm, or NaN outside the detector.
        /// </summary>
        private static double pixelOf(int pixels, Func<int, double> wavelength, double nm)
        {
            for (int i = 0; i + 1 < pixels; i++)
            {
                double a = wavelength(i), b = wavelength(i + 1);
                if ((a - nm) * (b - nm) <= 0 && a != b)
                    return i + (nm - a) / (b - a);
            }
            return double.NaN;
        }
    }
}
