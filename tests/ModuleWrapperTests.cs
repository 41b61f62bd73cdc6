/*
 * Drives a ModuleWrapper built on the simulated Raman bench device through acquisition, drift
 * measurement and intensity correction. Each test checks that band positions, array lengths and
 * corrected values stay within set ranges. Tests that change device-wide settings, such as the
 * laser wavelength or the Y calibration coefficients, restore them in finally blocks so later
 * tests see the defaults. The shared collection keeps these tests from running alongside others
 * that use the same devices.
 */
using System;
using System.Linq;
using Simulation;
using Xunit;

namespace Terra.Tests
{
    [Collection("devices")]
    public class ModuleWrapperTests
    {
        /// <summary>
        /// Built fresh for each test by the constructor, along with the 1501-point wavenumber grid.
        /// </summary>
        private readonly ModuleWrapper module;
        private readonly double[] grid;

        public ModuleWrapperTests()
        {
            module = new ModuleWrapper(DeviceWrapper.getDevice(Bench.Raman));
            grid = module.getRamanWavenumbersByInterpolation(false);
        }

        /// <summary>
        /// Raman shift of the highest point between from and to.
        /// </summary>
        private static double peakShift(double[] spectrum, double[] axis, double from, double to)
        {
            // Indices whose axis value lies inside the closed range; First throws if the range
            // contains no point.
            int[] window = Enumerable.Range(0, axis.Length).Where(i => axis[i] >= from && axis[i] <= to).ToArray();
            // OrderBy is stable, so among equal maxima the lowest index wins.
            return axis[window.OrderBy(i => -spectrum[i]).First()];
        }

        [Fact]
        public void TakesRamanSpectra()
        {
            module.detectPrepare(100, 100, 1, false, false);
            double[] raman = module.getRamanSpectrum();
            Assert.Equal(1501, raman.Length);
            // The standard grid runs from 200 to 3200 in steps of 2, so shift w sits at index (w −
            // 200) / 2.
            Assert.Equal(Enumerable.Range(0, 1501).Select(i => 200.0 + 2 * i), grid);
            Assert.InRange(peakShift(raman, grid, 900, 1100), 998, 1004);
            Assert.InRange(peakShift(raman, grid, 1500, 1700), 1598, 1606);
            Assert.InRange(peakShift(raman, grid, 2800, 3000), 2896, 2904);
            // Index 1050 is 2300, a band-free region that must stay near zero.
            Assert.InRange(raman[(2300 - 200) / 2], -50, 50);
            Assert.InRange(Math.Abs(module.getDrift()), 0, 0.5);
            Assert.InRange(module.getDriftPeak()[1], 33, 33.7);

            // The high-resolution output has 3001 points and is checked on its own interpolated
            // grid.
            double[] hr = module.getRamanSpectrumHR();
            double[] hrGrid = module.getRamanWavenumbersByInterpolation(true);
            Assert.Equal(3001, hr.Length);
            Assert.InRange(peakShift(hr, hrGrid, 900, 1100), 999, 1003);
            double[] background = module.getRamanBackgroundSpectrum();
            Assert.Equal(3001, background.Length);
            Assert.Equal(3001, module.getRamanSpectrumHR(background).Length);
            Assert.Equal(3001, module.getRamanSpectrumHR(background, 0).Length);
            Assert.Equal(1501, module.getRamanSpectrumNoYCorrect().Length);

            // With both flags set the spectrum must be non-negative and still hold a strong band.
            module.detectPrepare(100, 100, 1, true, true);
            double[] treated = module.getRamanSpectrum();
            Assert.InRange(peakShift(treated, grid, 900, 1100), 996, 1006);
            Assert.True(treated.Min() >= 0);
            Assert.True(treated.Max() > 1000);

            // The drift search takes its frames at its own exposure, measures on every call, and
            // leaves the sample frame the averaging that detectPrepare set.
            ModuleWrapper fresh = new ModuleWrapper(DeviceWrapper.getDevice(Bench.Raman));
            fresh.detectPrepare(100, 200, 4, false, false);
            Assert.InRange(fresh.getDriftPeak()[1], 33, 33.7);
            SimulatedUsbDevice device = SimulatedUsbDevice.Get("V7BP210001");
            // Counting frames before and after isolates those sent by this one call.
            int frames = device.FramesSent;
            fresh.getRamanSpectrumHR(background, 0);
            // Four frames match the averaging of 4 passed to detectPrepare, not a count from the
            // drift search.
            Assert.Equal(4, device.FramesSent - frames);
            try
            {
                foreach (string laser in new[] { "786", "785", "786", "785", "786", "785" })
                {
                    Assert.True(DeviceWrapper.setLaserWavelength(Bench.Raman, laser));
                    // Switching to 786 must move the drift peak into 39.5–40.5 every time, which
                    // shows it is measured anew rather than cached.
                    Assert.InRange(fresh.getDriftPeak()[1], laser == "785" ? 33 : 39.5, laser == "785" ? 33.7 : 40.5);
                }
            }
            finally
            {
                // Restores the default laser so later tests are unaffected.
                DeviceWrapper.setLaserWavelength(Bench.Raman, "785");
            }
        }

        [Fact]
        public void CorrectsIntensityAtEachGridPointsOwnShift()
        {
            // Only the first two coefficients matter, so the factor at shift w is 1 + 0.001·w, for
            // example 2.002 at 1002.
            Assert.True(DeviceWrapper.setYCaliCoeff(Bench.Raman, new[] { "1", "0.001", "1E-30", "1E-30", "1E-30", "1E-30" }));
            try
            {
                ModuleWrapper corrected = new ModuleWrapper(DeviceWrapper.getDevice(Bench.Raman));
                corrected.detectPrepare(100, 100, 1, false, false);
                double[] plain = corrected.getRamanSpectrumNoYCorrect(), scaled = corrected.getRamanSpectrum();
                foreach (int band in new[] { 1002, 1602, 2900 })
                    Assert.Equal(plain[(band - 200) / 2] * (1 + 0.001 * band), scaled[(band - 200) / 2], 6);
                double[] hr = corrected.getRamanSpectrumHR();
                Assert.InRange(peakShift(hr, corrected.getRamanWavenumbersByInterpolation(true), 2800, 3000), 2896, 2904);
            }
            finally
            {
                // Zeros put the shared device back to its uncorrected state for other tests.
                DeviceWrapper.setYCaliCoeff(Bench.Raman, new[] { "0", "0", "0", "0", "0", "0" });
            }
        }

        [Fact]
        public void ShiftsWithoutYjCoefficientsMatchTheDevice()
        {
            Device device = DeviceWrapper.getDevice(Bench.Raman);
            // With no YJ coefficients the module must fall back to the device's own mapping,
            // including at fractional indices.
            Assert.Null(device.getYJCalicoeff());
            foreach (double index in new[] { 0, 33.3, 1000.5 })
                Assert.Equal(device.getWavenumberAtIndex(index), module.getWavenumberAtIndex(index));
        }
    }
}
