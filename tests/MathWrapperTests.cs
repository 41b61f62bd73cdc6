/*
 * Exercises the static numeric helpers of MathWrapper on synthetic data, plus one instance
 * interpolator, and asserts the exact or bounded results each should give. Most checks share a
 * 1200-point pixel axis, a linear wavelength axis and a two-Gaussian spectrum on a sloping
 * baseline, so expected values can be read straight off the generating formula. The last two tests
 * reach routines the test names put in a native library: wavelet smoothing and reference
 * subtraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using wrench;
using Xunit;

namespace Terra.Tests
{
    public class MathWrapperTests
    {
        /// <summary>
        /// Pixel indices 0 to 1199 as doubles, used both as the x axis and as the input to the
        /// synthetic spectra.
        /// </summary>
        private static readonly double[] pixels = Enumerable.Range(0, 1200).Select(i => (double)i).ToArray();
        /// <summary>
        /// Linear axis at 0.25 nm per pixel, so pixel 300 maps to 475 and pixel 700 to 575.
        /// </summary>
        private static readonly double[] wavelengths = pixels.Select(i => 400 + 0.25 * i).ToArray();

        /// <summary>
        /// Unnormalised Gaussian whose value at the centre is exactly 1, so a multiplier gives the
        /// peak height directly.
        /// </summary>
        private static double gauss(double x, double centre, double sigma)
        {
            return Math.Exp(-(x - centre) * (x - centre) / (2 * sigma * sigma));
        }

        /// <summary>
        /// Peaks at pixels 300 (sigma 6) and 700 (sigma 8) on a sloping background.
        /// </summary>
        private static double[] spectrum()
        {
            // At pixel 300 the value is 100 + 60 + 5000 = 5160, and at pixel 700 it is 100 + 140 +
            // 3000 = 3240, so the peak at 300 is the tallest.
            return pixels.Select(i => 100 + 0.2 * i + 5000 * gauss(i, 300, 6) + 3000 * gauss(i, 700, 8)).ToArray();
        }

        [Fact]
        public void AnalysesSpectra()
        {
            double[] s = spectrum();
            int[] peaks = MathWrapper.findPeaks(MathWrapper.normalizationSpectrum(s), 10, 0.1, 0.01);
            Assert.Equal(new[] { 300, 700 }, peaks);
            double[] refined = MathWrapper.splinePeak(peaks, pixels, s);
            // The third argument to Assert.Equal is a decimal precision, so the refined position
            // must round to 300.0.
            Assert.Equal(300, refined[0], 1);
            Assert.Equal(700, refined[1], 1);
            double[] normalized = MathWrapper.normalizationSpectrum(s);
            Assert.Equal(new[] { 0.0, 1.0 }, new[] { normalized.Min(), normalized.Max() });

            // Away from the peaks the baseline at pixel 500 is 100 + 0.2 * 500 = 200, so the
            // flattened value should be near 0 and the fitted background near 200.
            double[] flat = MathWrapper.removeFluorescence(s, 35);
            Assert.InRange(flat[500], 0, 5);
            Assert.InRange(flat[300], 4500, 5000);
            Assert.InRange(MathWrapper.getFluorescence(s, 35)[500], 195, 200);
            Assert.Equal(s[0], MathWrapper.getFluorescence(s, 35)[0]);

            // A Gaussian's full width at half maximum is 2√(2 ln 2)·σ ≈ 14.13 pixels for σ = 6,
            // which is about 3.53 nm at 0.25 nm per pixel.
            double fwhm = 2 * Math.Sqrt(2 * Math.Log(2)) * 6 * 0.25;
            Assert.Equal(475, MathWrapper.getPeakWavelength(s, wavelengths), 1);
            Assert.Equal(475, MathWrapper.getPeakWavelengthAndValue(s, wavelengths)[0], 1);
            Assert.InRange(MathWrapper.getFWHM(s, wavelengths), 0.95 * fwhm, 1.05 * fwhm);
            // Here the 60-point window from pixel 270 to 329 is centred on the peak and the axis
            // is in pixels, so the width should be near 14.13 rather than 3.53.
            Assert.InRange(MathWrapper.calFWHM(2500, pixels.Skip(270).Take(60).ToArray(), s.Skip(270).Take(60).ToArray()), 13.3, 14.9);
            Assert.Equal(475, MathWrapper.getCenterWavelength(s, wavelengths), 1);
            Assert.Equal(475, MathWrapper.getCenterWavelengthAndValue(s, wavelengths)[0], 1);
            Assert.Equal(300, MathWrapper.splineRayleighPeak(300, pixels, s), 0);

            Assert.True(MathWrapper.snr(0, s) > 100);
            Assert.Equal(301, MathWrapper.baseIndex(pixels, 300));
        }

        [Fact]
        public void PeakAtTheFirstWavelengthIsMeasured()
        {
            // The Gaussian centre sits three pixels before the first sample, so the highest point
            // is at the very first index.
            double[] edge = pixels.Select(i => 100 + 5000 * gauss(i, -3, 6)).ToArray();
            // These two calls have no assertions and only need to complete without throwing on an
            // edge peak.
            MathWrapper.getCenterWavelength(edge, wavelengths);
            MathWrapper.getFWHM(edge, wavelengths);
            Assert.InRange(MathWrapper.getCentroidWavelength(edge, wavelengths), 400, 401);
        }

        [Fact]
        public void CentroidOfASymmetricPeakIsItsCentre()
        {
            // The result should land on the centre of the taller peak even though the spectrum
            // holds a second peak and a slope.
            Assert.Equal(475, MathWrapper.getCentroidWavelength(spectrum(), wavelengths), 1);
            Assert.Equal(475, MathWrapper.getCentroidWavelengthAndValue(spectrum(), wavelengths)[0], 1);
        }

        [Fact]
        public void ComparesAndFits()
        {
            double[] s = spectrum();
            // Identical spectra must still score 1 when several shifts are tried.
            int[] shifts = { -2, 0, 2 };
            Assert.Equal(1, MathWrapper.hqi(s, s, shifts, s.Length), 9);
            double[] unrelated = pixels.Select(i => Math.Sin(i / 7.0)).ToArray();
            Assert.True(MathWrapper.hqi(s, unrelated, shifts, s.Length) < 0.2);
            double[] libAve = new double[s.Length];
            // The caller allocates libAve at the spectrum's length, and spectrumAveForHQI fills it
            // and returns the magnitude that the list overload of hqi then takes.
            double libMag = MathWrapper.spectrumAveForHQI(s, libAve);
            Assert.Equal(1, MathWrapper.hqi(new List<double[]> { libAve }, new List<double> { libMag }, libAve, libMag), 9);

            double[] x = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            double[] quadratic = x.Select(v => 1 + 2 * v + 3 * v * v).ToArray();
            // Coefficients come back in ascending order of power, so 1 + 2v + 3v² yields 1, 2, 3.
            double[] fit = MathWrapper.leastsquareFit(x, quadratic, 3);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, fit.Select(c => Math.Round(c, 6)));
            Assert.Equal(1, MathWrapper.leastsquareFitR(x, x.Select(v => 2 * v + 1).ToArray(), 2), 9);
            // A straight line between (2, 4) and (3, 9) would give 6.5, so the expected 6.25 =
            // 2.5² is the quadratic through all three points.
            Assert.Equal(6.25, MathWrapper.interpolation(new double[] { 1, 2, 3 }, new double[] { 1, 4, 9 }, 2.5), 9);
            Assert.Equal(new[] { 10.0, 25.0 }, new MathWrapper().interpolatorForArray(new double[] { 0, 10 }, new double[] { 0, 100 }, new double[] { 1, 2.5 }));
        }

        [Fact]
        public void RepairsAndTransformsArrays()
        {
            // Only this input/output pair is pinned down here, so any change to how the index
            // array is read must keep it.
            Assert.Equal(new double[] { 4.5, 4.5, 7.25, 7.25 }, MathWrapper.badPointHandle(new double[] { 9, 2, 0, 10 }, new[] { 1, 0, 2, 3 }));
            // Order 1 takes successive differences (4−1, 9−4, 16−9), order 2 differences those
            // again, and order 0 is rejected.
            Assert.Equal(new double[] { 3, 5, 7 }, MathWrapper.derivation(new double[] { 1, 4, 9, 16 }, 1));
            Assert.Equal(new double[] { 2, 2 }, MathWrapper.derivation(new double[] { 1, 4, 9, 16 }, 2));
            Assert.Throws<ArgumentException>(() => MathWrapper.derivation(new double[] { 1, 2 }, 0));
            // The ends are padded with their own value: (3+3+6)/3 = 4, (3+6+9)/3 = 6 and (6+9+9)/3
            // = 8.
            Assert.Equal(new double[] { 4, 6, 8 }, MathWrapper.smoothWithBoxcar(new double[] { 3, 6, 9 }, 1));
            double[] corrected = { 10, 0 };
            // The array is changed in place, and with only the leading coefficient set to 2 the
            // values are halved.
            MathWrapper.iNLCorrect(corrected, new double[] { 2, 0, 0, 0, 0, 0, 0, 0 });
            Assert.Equal(new double[] { 5, 0 }, corrected);
            double[] ones = Enumerable.Repeat(1.0, 1501).ToArray();
            // With the higher coefficients made negligible, the first point becomes 1 · (1 +
            // 2·200) = 401.
            Assert.Equal(1 + 2 * 200.0, MathWrapper.yAxisCorrect(ones, new double[] { 1, 2, 1e-30, 1e-30, 1e-30, 1e-30 })[0], 6);
            // A zero among the coefficients must return the very same array instance, not a copy.
            Assert.Same(ones, MathWrapper.yAxisCorrect(ones, new double[] { 1, 2, 0, 1, 1, 1 }));
            // Because y equals x, each resampled value equals its grid point, so index 401 gives
            // 200 + 2·401 = 1002.
            double[] resampled = MathWrapper.interpolatorSpectrum(pixels.Select(p => 3 * p).ToArray(), pixels.Select(p => 3 * p).ToArray(), 0, false);
            Assert.Equal(1501, resampled.Length);
            Assert.Equal(new[] { 200.0, 1002.0 }, new[] { resampled[0], resampled[401] });
        }

        [Fact]
        public void SmoothsThroughTheNativeLibrary()
        {
            // A fixed seed keeps the noise, and so the thresholds below, repeatable.
            Random random = new Random(1);
            double[] noisy = pixels.Select(i => 1000 * gauss(i, 600, 8) + 100 * (random.NextDouble() - 0.5)).ToArray();
            double[] smooth = MathWrapper.waveletSmooth(noisy);
            // Roughness is the summed absolute step between neighbours, so smoothing should cut it
            // at least fivefold.
            Func<double[], double> roughness = a => a.Zip(a.Skip(1), (p, q) => Math.Abs(q - p)).Sum();
            Assert.Equal(noisy.Length, smooth.Length);
            Assert.True(roughness(smooth) < roughness(noisy) / 5);
            Assert.InRange(Array.IndexOf(smooth, smooth.Max()), 598, 602);
            Assert.InRange(smooth.Max(), 900, 1100);
        }

        [Fact]
        public void DiffTakesAReferenceAwayThroughTheNativeLibrary()
        {
            double[] a = pixels.Select(i => gauss(i, 300, 10)).ToArray();
            double[] b = pixels.Select(i => gauss(i, 800, 10)).ToArray();
            double[] mixture = a.Zip(b, (p, q) => 2 * p + 3 * q).ToArray();
            // The mixture is 2a + 3b, so removing the reference b should leave 2a within 1e-6
            // everywhere.
            double[] rest = MathWrapper.diffSpectrum(mixture, b, 0);
            Assert.Equal(mixture.Length, rest.Length);
            Assert.All(rest.Zip(a, (r, p) => r - 2 * p), d => Assert.InRange(d, -1e-6, 1e-6));
        }
    }
}
