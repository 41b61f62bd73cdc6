/*
 * Exercises DeviceWrapper's index-based calls against the simulated devices of the default list.
 * It covers identification, the fallbacks for a wrong index, acquisition with its processing
 * options, streaming to listeners and events, and the calibration store. Tests that change the
 * list or the store put the defaults back and reopen with Bench.Open, because the collection
 * shares its devices and later tests read the same store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace Terra.Tests
{
    [Collection("devices")]
    public class DeviceWrapperTests
    {
        [Fact]
        public void OpensAndIdentifiesEveryDevice()
        {
            // openAllDevices returns the device count, and the camera with serial 10069 comes
            // fourth, after the three USB devices.
            Assert.Equal(4, DeviceWrapper.openAllDevices());
            Assert.Equal(new[] { "V7BP210001", "RAPC210002", "TB78210003", "10069" }, Enumerable.Range(0, 4).Select(DeviceWrapper.getSerialNumber));
            // Only the three USB devices are checked by name; getName(99) also gives "Laser", so a
            // name alone does not show that an index is valid.
            Assert.Equal(new[] { "Raman", "Spectrometer", "Laser" }, new[] { 0, 1, 2 }.Select(DeviceWrapper.getName));
            Assert.Equal(2, DeviceWrapper.getType(Bench.Raman));
            Assert.Equal(new[] { 18008, 48 }, new[] { DeviceWrapper.getVid(Bench.Spectrometer), DeviceWrapper.getPid(Bench.Spectrometer) });
            Assert.Equal("RAPC210002", DeviceWrapper.getSerialString(Bench.Spectrometer));
            Assert.NotEmpty(DeviceWrapper.getManufactureString(Bench.Spectrometer));
            Assert.NotEmpty(DeviceWrapper.getProductString(Bench.Spectrometer));
            Assert.StartsWith("2.7.0-1.5.6", DeviceWrapper.getFirmwareVersion(Bench.Raman));
            Assert.NotEmpty(DeviceWrapper.getFpgaVersion(Bench.Raman).Trim('\0'));
            Assert.Equal(2048, DeviceWrapper.getNumberOfPixels(Bench.Raman));
            Assert.Equal(0.0225f, DeviceWrapper.getMinIntegrationTime(Bench.Raman));
            Assert.Equal(12000000f, DeviceWrapper.getMaxIntegrationTime(Bench.Raman));
            Assert.Equal(500, DeviceWrapper.getMaxLaserPower(Bench.Laser));

            // Every model of the tables is recognised by its serial.
            Bench.Plug(Bench.DefaultList + "usb 18008 16 B7AP210005\nusb 18008 48 RAPN210006\n");
            try
            {
                Assert.Equal(6, DeviceWrapper.openAllDevices());
                Assert.Equal(new[] { "B7AP210005", "RAPN210006" }, new[] { 3, 4 }.Select(DeviceWrapper.getSerialNumber));
                Assert.Equal("Raman", DeviceWrapper.getName(3));
                Assert.Equal(512, DeviceWrapper.getNumberOfPixels(4));
            }
            finally
            {
                // The list is restored even on failure, so the other tests find the four default
                // devices.
                Bench.Plug(Bench.DefaultList);
                Bench.Open();
            }
        }

        [Fact]
        public void WrongIndexGivesTheDocumentedFallbacks()
        {
            // Each call with an index past the list returns its fallback instead of throwing:
            // null, a fixed name or value, 0, −1 or false.
            Assert.Null(DeviceWrapper.getDevice(99));
            Assert.Equal("Laser", DeviceWrapper.getName(99));
            Assert.Null(DeviceWrapper.getSerialNumber(99));
            Assert.Equal(0, DeviceWrapper.getNumberOfPixels(99));
            Assert.Null(DeviceWrapper.getSpectrum(99));
            Assert.Equal(-1, DeviceWrapper.getIntegrationTime(99));
            // Pixel 2048 is one past the last of the spectrometer's 2048 pixels (0 to 2047), so it
            // is out of range too.
            Assert.Equal(-1, DeviceWrapper.getWavelength(Bench.Spectrometer, 2048));
            Assert.Equal(785, DeviceWrapper.getLaserWavelength(99));
            Assert.Equal(500, DeviceWrapper.getMaxLaserPower(99));
            Assert.False(DeviceWrapper.setLaserAllOn(99));
            Assert.Null(DeviceWrapper.getSlit(99));
        }

        [Fact]
        public void AcquiresSpectraAndTheirAxes()
        {
            int i = Bench.Spectrometer;
            Assert.True(DeviceWrapper.setIntegrationTime(i, 100));
            Assert.Equal(100, DeviceWrapper.getIntegrationTime(i), 3);
            Assert.True(DeviceWrapper.checkReadyForSpectrum(i));
            double[] at100 = DeviceWrapper.getSpectrum(i);
            Assert.Equal(2048, at100.Length);
            Assert.True(DeviceWrapper.isSpectrumValid(i));
            Assert.False(DeviceWrapper.isSaturatedForCurrentSpectrum(i));
            DeviceWrapper.setIntegrationTime(i, 200);
            double[] at200 = DeviceWrapper.getResetSpectrum(i);
            // Doubling the integration time should double the peak, within a factor of 1.8 to 2.0.
            Assert.InRange(at200.Max() / at100.Max(), 1.8, 2.0);

            DeviceWrapper.setScansToAverage(i, 3);
            // Averaging three scans is expected to equal the single 200 ms scan, so repeated scans
            // of the simulation must come out identical.
            Assert.Equal(at200, DeviceWrapper.getSpectrum(i));
            DeviceWrapper.stopAveraging(i);
            DeviceWrapper.setBoxcarWidth(i, 5);
            // A boxcar of width 5 averages neighbouring points and so lowers the peak; the
            // reversal check below relies on width 0 turning it off again.
            Assert.True(DeviceWrapper.getSpectrum(i).Max() < at200.Max());
            DeviceWrapper.setBoxcarWidth(i, 0);
            DeviceWrapper.setReverseSpectrum(i);
            // Bad point 0 is repaired at index 0 in either order, so the two ends differ.
            Assert.Equal(at200.Skip(1).Take(2046), DeviceWrapper.getSpectrum(i).Reverse().Skip(1).Take(2046));
            DeviceWrapper.setReverseSpectrum(i);
            // getSpectrum(false, true) must keep 2048 points and a peak within 10% of the plain
            // 200 ms one.
            double[] smoothed = DeviceWrapper.getDevice(i).getSpectrum(false, true);
            Assert.Equal(2048, smoothed.Length);
            Assert.InRange(smoothed.Max(), 0.9 * at200.Max(), 1.1 * at200.Max());

            // 100000 ms saturates the detector. The time is set back to 100 before the spectrum is
            // stopped.
            DeviceWrapper.setIntegrationTime(i, 100000);
            DeviceWrapper.getSpectrum(i);
            Assert.True(DeviceWrapper.isSaturatedForCurrentSpectrum(i));
            DeviceWrapper.setIntegrationTime(i, 100);
            DeviceWrapper.stopSpectrum(i);

            // Results are keyed by serial number, and the laser, which gives no spectrum, maps to
            // null.
            Dictionary<string, double[]> all = DeviceWrapper.getSpectrumForAll();
            Assert.Equal(2048, all["V7BP210001"].Length);
            Assert.Null(all["TB78210003"]);

            // 780 nm at pixel 0 and 795 nm at pixel 100 fit 780 + 0.15·n, the coefficients that
            // ReadsAndWritesTheCalibrationStore also writes back.
            Assert.Equal(780, DeviceWrapper.getWavelengths(i)[0], 6);
            Assert.Equal(795, DeviceWrapper.getWavelength(i, 100), 6);
            // The Raman shift from the 785 nm laser at 795 nm is 12738.8535 − 12578.6164 =
            // 160.2371 cm⁻¹. Rounded to two decimals it is 160.24, which all three calls must
            // return exactly.
            double shift = Math.Round((1e7 / 785 - 1e7 / 795) * 100) / 100;
            Assert.Equal(shift, DeviceWrapper.getWavenumbers(i)[100]);
            Assert.Equal(shift, DeviceWrapper.getWavenumber(i, 100));
            Assert.Equal(shift, DeviceWrapper.getWavenumberAtIndex(i, 100.0));
        }

        /// <summary>
        /// Keeps only the spectrometer's spectra, adding each one under a lock on the list.
        /// </summary>
        class Listener : DeviceWrapper.ListenSpectrum
        {
            public readonly List<double[]> Spectra = new List<double[]>();

            public void OnListenSpectrum(int DeviceIndex, double[] spectrum)
            {
                if (DeviceIndex == Bench.Spectrometer)
                    lock (Spectra)
                        Spectra.Add(spectrum);
            }
        }

        [Fact]
        public void StreamsSpectra()
        {
            Listener listener = new Listener();
            DeviceWrapper.startListenSpectrum(Bench.Spectrometer, listener);
            // At least two spectra must arrive within WaitFor's roughly ten seconds, and each must
            // have 2048 points.
            Assert.True(Bench.WaitFor(() => listener.Spectra.Count >= 2));
            DeviceWrapper.stopListenSpectrum(Bench.Spectrometer, listener);
            Assert.All(listener.Spectra, s => Assert.Equal(2048, s.Length));

            int events = 0;
            // Interlocked keeps the increment atomic if events are raised concurrently; null
            // spectra are not counted.
            DeviceWrapper.MyEntrust count = spectrum => { if (spectrum != null) Interlocked.Increment(ref events); };
            DeviceWrapper.ListenEvent += count;
            DeviceWrapper.startListenSpectrumLabView(Bench.Spectrometer);
            Assert.True(Bench.WaitFor(() => events >= 2));
            // Each device streams on its own: stopping another leaves this one running, and a
            // stop followed at once by a start goes on streaming.
            DeviceWrapper.startListenSpectrumLabView(Bench.Raman);
            DeviceWrapper.stopListenSpectrumLabView(Bench.Raman);
            int seen = events;
            // Three more events after the Raman stop show that the spectrometer keeps streaming.
            Assert.True(Bench.WaitFor(() => events >= seen + 3));
            DeviceWrapper.stopListenSpectrumLabView(Bench.Spectrometer);
            DeviceWrapper.startListenSpectrumLabView(Bench.Spectrometer);
            seen = events;
            Assert.True(Bench.WaitFor(() => events >= seen + 3));
            DeviceWrapper.stopListenSpectrumLabView(Bench.Spectrometer);
            DeviceWrapper.ListenEvent -= count;
        }

        [Fact]
        public void ReadsAndWritesTheCalibrationStore()
        {
            int i = Bench.Spectrometer;
            // The serial is written, read back through the Device object and put back at once.
            Assert.True(DeviceWrapper.setSeiralNumber(i, "RAPC219999"));
            Assert.Equal("RAPC219999", DeviceWrapper.getDevice(i).getSerialNumber());
            DeviceWrapper.setSeiralNumber(i, "RAPC210002");

            Assert.True(DeviceWrapper.setWavelengthCalicoeff(i, new[] { "781", "0.2", "0", "0" }));
            Assert.Equal(new[] { 781, 0.2, 0, 0 }, DeviceWrapper.getWavelengthCalicoeff(i));
            // 781 + 0.2·100 = 801 nm at pixel 100; the string form 780,0.15,0,0 then gives 780 +
            // 0.15·100 = 795.
            Assert.Equal(801, DeviceWrapper.getWavelengths(i)[100], 6);
            Assert.True(DeviceWrapper.setWavelengthCalicoeff(i, "780,0.15,0,0"));
            Assert.Equal(795, DeviceWrapper.getWavelengths(i)[100], 6);

            string[] nonlinear = { "1", "0.001", "0", "0", "0", "0", "0", "0" };
            Assert.True(DeviceWrapper.setNonLinearCalicoeff(i, nonlinear));
            Assert.True(DeviceWrapper.setNonlinearOrder(i, "2"));
            Assert.Equal(2, DeviceWrapper.getNonlinearOrder(i));
            Assert.True(DeviceWrapper.setYCaliCoeff(i, new[] { "1", "2", "3", "4", "5", "6" }));
            Assert.True(DeviceWrapper.setYJCalicoeff(i, new[] { "10", "1", "0.001", "1E-05", "0" }));
            // Power coefficients are written as groups of four digits and read back below as 28,
            // 43, 66 and 89. Bad points work the same way: 0100 and 0200 become 100 and 200.
            Assert.True(DeviceWrapper.setPowerCalicoeff(i, "0028004300660089"));
            Assert.True(DeviceWrapper.setBadpoint(i, "01000200"));
            Assert.True(DeviceWrapper.setLaserWavelength(i, "532"));
            Assert.True(DeviceWrapper.setFirmwareVersion(i, "2.7.0-1.5.6"));
            Assert.True(DeviceWrapper.setSlit(i, "SLIT50"));

            // A 512-byte block holding each byte value 0 to 255 twice must come back unchanged.
            byte[] block = Enumerable.Range(0, 512).Select(b => (byte)b).ToArray();
            Assert.True(DeviceWrapper.universalDataWrite(i, block));
            Assert.Equal(block, DeviceWrapper.universalDataRead(i));

            // A fresh object reads everything back from the device.
            Device reread = Bench.Open()[i];
            Assert.Equal(new[] { 1, 0.001, 0, 0, 0, 0, 0, 0 }, reread.getNonLinearCalicoeff());
            Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6 }, reread.getYCaliCoeff());
            Assert.Equal(new[] { 10, 1, 0.001, 1E-05, 0 }, reread.getYJCalicoeff());
            // The YJ coefficients {10, 1, 0.001, 1E-05, 0} at n = 100 give 10 + 100 + 0.001·10000
            // + 1E-05·1000000 = 130.
            Assert.Equal(130, reread.getWavenumbers()[100]);
            Assert.Equal(new double[] { 28, 43, 66, 89 }, reread.getPowerCalicoeff());
            Assert.Equal(new[] { 100, 200 }, reread.getBadPoint());
            Assert.Equal(532, reread.getLaserWavelength());
            Assert.StartsWith("SLIT50", reread.getSlit());

            // A locale with a decimal comma reads the same numbers.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 0.001 as 0,001, yet the stored values must parse the same. The culture
            // is restored in finally so later tests are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                reread = Bench.Open()[i];
                Assert.Equal(795, reread.getWavelengths()[100], 6);
                Assert.Equal(new[] { 1, 0.001, 0, 0, 0, 0, 0, 0 }, reread.getNonLinearCalicoeff());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The defaults are written back and the devices reopened so the other tests read the
            // usual calibration. The wavelength coefficients keep the 780, 0.15 set above.
            DeviceWrapper.setNonLinearCalicoeff(i, new[] { "1", "0", "0", "0", "0", "0", "0", "0" });
            DeviceWrapper.setYJCalicoeff(i, new[] { "0", "0", "0", "0", "0" });
            DeviceWrapper.setYCaliCoeff(i, new[] { "0", "0", "0", "0", "0", "0" });
            DeviceWrapper.setBadpoint(i, "0");
            DeviceWrapper.setLaserWavelength(i, "785");
            DeviceWrapper.setSlit(i, "SLIT25");
            Bench.Open();
        }
    }
}
