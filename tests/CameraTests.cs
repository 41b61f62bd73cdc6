using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Simulation;
using Xunit;

namespace Terra.Tests
{
    [Collection("devices")]
    public class CameraTests
    {
        [Fact]
        public void ReadsTheWifiSpectrometer()
        {
            List<Device> devices;
            using (WifiSpectrometer spectrometer = new WifiSpectrometer())
            {
                devices = Bench.Open();
                int i = devices.Count - 1;
                Assert.Equal(4, devices.Count);
                Assert.StartsWith("QCAM", DeviceWrapper.getSerialNumber(i));
                Assert.Equal(1, DeviceWrapper.getType(i));
                Assert.Equal(512, DeviceWrapper.getNumberOfPixels(i));
                try
                {
                    DeviceWrapper.setIntegrationTime(i, 100);
                    double[] at100 = DeviceWrapper.getSpectrum(i);
                    DeviceWrapper.setIntegrationTime(i, 200);
                    double[] at200 = DeviceWrapper.getSpectrum(i);
                    Assert.Equal(512, at100.Length);
                    Assert.True(at200.Max() > 1.8 * at100.Max());

                    Assert.True(devices[i].setFrameBufferNumber(3));
                    double[][] frames = devices[i].getSpectraFromFrameBuffer(true);
                    Assert.Equal(3, frames.Length);
                    Assert.Equal(3, frames.Select(f => f.Max()).Distinct().Count());

                    // A shorter value after a longer one keeps none of the longer one's tail, and
                    // the axis follows at once.
                    Assert.True(DeviceWrapper.setWavelengthCalicoeff(i, new[] { "790", "0.5", "-6.054067479E-05", "1.028597139E-08" }));
                    Assert.Equal(new[] { 790, 0.5, -6.054067479E-05, 1.028597139E-08 }, DeviceWrapper.getWavelengthCalicoeff(i));
                    // The polynomial at pixel 1 is 790 + 0.5·1 + c2·1 + c3·1, compared to nine
                    // decimals.
                    Assert.Equal(790.5 - 6.054067479E-05 + 1.028597139E-08, DeviceWrapper.getWavelengths(i)[1], 9);
                    // Writing 1 and then 2 checks that the second set replaces the first in each
                    // store. With YJ coefficients {first, 1, 0, 0, 0}, wavenumber 100 is first +
                    // 1·100, giving 101 and then 102.
                    foreach (string first in new[] { "1", "2" })
                    {
                        string[] coefficients = { first, "0", "0", "0", "0", "0", "0", "0" };
                        Assert.True(DeviceWrapper.setNonLinearCalicoeff(i, coefficients));
                        Assert.True(DeviceWrapper.setYCaliCoeff(i, coefficients.Take(6).ToArray()));
                        Assert.Equal(coefficients.Select(double.Parse), DeviceWrapper.getNonLinearCalicoeff(i));
                        Assert.Equal(coefficients.Take(6).Select(double.Parse), DeviceWrapper.getYCaliCoeff(i));
                        Assert.True(DeviceWrapper.setYJCalicoeff(i, new[] { first, "1", "0", "0", "0" }));
                        Assert.Equal(double.Parse(first) + 100, DeviceWrapper.getWavenumbers(i)[100]);
                    }

                    Assert.True(DeviceWrapper.setCCDTECPowerOn(i));
                    Assert.True(DeviceWrapper.setCCDTECEnable(i));
                    Assert.True(DeviceWrapper.setCCDTECTemperature(i, -10));
                    Assert.Equal(-10f, DeviceWrapper.getCCDTECTemperature(i));
                    Assert.True(DeviceWrapper.isCCDTECSuccess(i));
                    Assert.True(DeviceWrapper.setCCDTECPowerOff(i));
                    Assert.False(DeviceWrapper.isCCDTECSuccess(i));

                    // A spectrometer that stops answering gives a failed read, not a hang.
                    DeviceWrapper.setIntegrationTime(i, 1);
                    spectrometer.Dispose();
                    Task<double[]> read = Task.Run(() => DeviceWrapper.getSpectrum(i));
                    Assert.True(read.Wait(30000));
                    Assert.Null(read.Result);
                }
                finally
                {
                    devices[i].close();
                }
            }
            Assert.Equal("10069", Bench.Open()[Bench.Camera].serialNumber);
        }

        [Fact]
        public void ReadsTheFtdiCamera()
        {
            int i = Bench.Camera;
            Assert.Equal("10069", Bench.Open()[i].serialNumber);
            double shift = DeviceWrapper.getWavenumberAtIndex(i, 100);
            // This is the Raman shift in cm⁻¹ from a 785 nm laser: 1e7 nm per cm divided by each
            // wavelength, then subtracted. For 795 nm it is 12738.85 − 12578.62 ≈ 160.24.
            Assert.Equal(1e7 / 785 - 1e7 / DeviceWrapper.getWavelengths(i)[100], shift, 2);
            DeviceWrapper.setIntegrationTime(i, 100);
            Assert.Equal(100, DeviceWrapper.getIntegrationTime(i));
            double[] at100 = DeviceWrapper.getSpectrum(i);
            DeviceWrapper.setIntegrationTime(i, 200);
            double[] at200 = DeviceWrapper.getSpectrum(i);
            Assert.Equal(2048, at100.Length);
            // Doubling the time must roughly double the peak, within a factor of 1.8 to 2.0.
            Assert.InRange(at200.Max() / at100.Max(), 1.8, 2.0);
            Assert.False(DeviceWrapper.isSaturatedForCurrentSpectrum(i));
            DeviceWrapper.setIntegrationTime(i, 2000);
            // At 2000 ms the peak clips at 65535, the top of an unsigned 16-bit value, and the
            // spectrum is flagged as saturated.
            Assert.Equal(65535, DeviceWrapper.getSpectrum(i).Max());
            Assert.True(DeviceWrapper.isSaturatedForCurrentSpectrum(i));
            Assert.Equal(792.624609693095, DeviceWrapper.getWavelengths(i)[0], 9);
            // A longer list and then a shorter one each stand alone.
            Assert.True(DeviceWrapper.setWavelengthCalicoeff(i, "790,0.2,0,0,1"));
            Assert.True(DeviceWrapper.setWavelengthCalicoeff(i, "790,0.2,0,0"));
            Assert.Equal(new[] { 790, 0.2, 0, 0 }, DeviceWrapper.getWavelengthCalicoeff(i));

            // The cooler is expected to start at 25 and to return to 25 after setCCDTECUnable.
            Assert.Equal(25f, DeviceWrapper.getCCDTECTemperature(i));
            Assert.True(DeviceWrapper.setCCDTECEnable(i));
            Assert.True(DeviceWrapper.setCCDTECTemperature(i, -10));
            Assert.Equal(new byte[] { 1, 10, 0 }, DeviceWrapper.getCCDTECState(i));
            Assert.True(DeviceWrapper.isCCDTECSuccess(i));
            Assert.True(DeviceWrapper.setCCDTECUnable(i));
            Assert.Equal(25f, DeviceWrapper.getCCDTECTemperature(i));
        }

        [Fact]
        public void FailedWifiConnectFreesItsPort()
        {
            Assert.Equal("10069", Bench.Open()[Bench.Camera].serialNumber);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                socket.Bind(new IPEndPoint(IPAddress.Any, 8625));
        }
    }
}
