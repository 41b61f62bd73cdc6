/*
 * Drives the laser, the CCD cooler, the trigger and the board line of the simulated devices at the
 * Bench indices. Plugging is followed by rewriting the device list that TERRA_DEVICES points to.
 * Tests that change something put it back, in finally where the change is the device list, so
 * later tests in the shared collection see the default devices. CloseTests sits in its own
 * collection, which ClosingLast runs after all others because closing all devices stops the bus
 * watch for good.
 */
using System.Collections.Generic;
using Xunit;

namespace Terra.Tests
{
    [Collection("devices")]
    public class DeviceControlTests
    {
        [Fact]
        public void ControlsTheLaser()
        {
            int i = Bench.Laser;
            Assert.True(DeviceWrapper.setLaserCurrent(i, 1000));
            Assert.True(DeviceWrapper.setLaserPeriod(i, 5000));
            Assert.True(DeviceWrapper.setTECTemperature(i, 25));
            Assert.True(DeviceWrapper.setTECOn(i));
            Assert.True(DeviceWrapper.setLaserPowerOn(i));
            Assert.True(DeviceWrapper.setLDOn(i));
            Assert.True(DeviceWrapper.setLaserAllOn(i));
            Assert.True(DeviceWrapper.setLaserPower(i, 100));
            Assert.True(DeviceWrapper.setLaserPWM(i, 2400));
            Assert.True(DeviceWrapper.setLaserPWMCorrect(i, 2400));
            // After the four on-calls the first four bytes of readLaserState must all be 1, and
            // after the four off-calls below they must all be 0. Later bytes are not checked.
            Assert.Equal(new byte[] { 1, 1, 1, 1 }, new List<byte>(DeviceWrapper.readLaserState(i)).GetRange(0, 4));
            Assert.True(DeviceWrapper.setLaserAllOff(i));
            Assert.True(DeviceWrapper.setLDOff(i));
            Assert.True(DeviceWrapper.setLaserPowerOff(i));
            Assert.True(DeviceWrapper.setTECOff(i));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, new List<byte>(DeviceWrapper.readLaserState(i)).GetRange(0, 4));
            // A wrong index gives the same 500 and 785 in DeviceWrapperTests, so these two checks
            // also pass on fallback values.
            Assert.Equal(500, DeviceWrapper.getMaxLaserPower(i));
            Assert.Equal(785, DeviceWrapper.getLaserWavelength(i));
        }

        [Fact]
        public void CoolsTheCcd()
        {
            int i = Bench.Spectrometer;
            // The spectrometer reports no CCD cooler support, yet every cooler call below is still
            // expected to succeed and to read back.
            Assert.False(DeviceWrapper.isSupportCCDTEC(i));
            Assert.True(DeviceWrapper.setTECTemperature(i, 25));
            Assert.True(DeviceWrapper.setCCDTECPowerOn(i));
            Assert.True(DeviceWrapper.setCCDTECEnable(i));
            Assert.True(DeviceWrapper.setCCDTECTemperature(i, -10));
            // After enabling the cooler and setting a −10 target, only the first three state bytes
            // are compared, and they must be 1, 10, 0.
            Assert.Equal(new byte[] { 1, 10, 0 }, new List<byte>(DeviceWrapper.getCCDTECState(i)).GetRange(0, 3));
            Assert.Equal(-10f, DeviceWrapper.getCCDTECTemperature(i));
            Assert.True(DeviceWrapper.isCCDTECSuccess(i));
            Assert.True(DeviceWrapper.setCCDTECUnable(i));
            Assert.True(DeviceWrapper.setCCDTECPowerOff(i));
            // After the cooler is disabled and powered off, the reading is back at 25 and the
            // cooler no longer counts as successful.
            Assert.Equal(25f, DeviceWrapper.getCCDTECTemperature(i));
            Assert.False(DeviceWrapper.isCCDTECSuccess(i));
        }

        [Fact]
        public void SetsTheTriggerAndTheBoardLine()
        {
            int i = Bench.Spectrometer;
            Assert.True(DeviceWrapper.setTriggerMode(i, 0));
            Assert.True(DeviceWrapper.setTriggerDelayEnable(i, true));
            Assert.True(DeviceWrapper.setTriggerDelayTime(i, 12.5));
            Assert.Equal(12.5, DeviceWrapper.getTriggerDelayTime(i));
            // A delay of zero is refused.
            Assert.False(DeviceWrapper.setTriggerDelayTime(i, 0));

            // The board line starts on. The test puts both it and the boarder-control flag back as
            // they were, so other tests see the same state.
            Assert.True(DeviceWrapper.isMBOn(i));
            Assert.True(DeviceWrapper.setMBOff(i));
            Assert.False(DeviceWrapper.isMBOn(i));
            Assert.True(DeviceWrapper.setMBOn(i));
            Assert.True(DeviceWrapper.isMBOn(i));
            // The board-line calls also succeed on the laser.
            Assert.True(DeviceWrapper.setMBOn(Bench.Laser));
            Assert.True(DeviceWrapper.isMBOn(Bench.Laser));
            Assert.True(DeviceWrapper.isSupportedBoarderControl(i));
            Assert.True(DeviceWrapper.setIsSupportedBoarderControl(i, false));
            Assert.False(DeviceWrapper.isSupportedBoarderControl(i));
            Assert.True(DeviceWrapper.setIsSupportedBoarderControl(i, true));
            Assert.True(DeviceWrapper.isSupportedBoarderControl(i));
        }

        [Fact]
        public void FollowsHotPlug()
        {
            IUsbDeviceListener listener = DeviceWrapper.deviceListener();
            int arrived = 0, removed = 0, changed = 0;
            UsbDeviceEventHandler onArrived = sender => arrived++, onRemoved = sender => removed++;
            DeviceListen.DeviceNumberChanged onChanged = (sender, e) => changed++;
            listener.DeviceArrived += onArrived;
            listener.DeviceRemoved += onRemoved;
            DeviceListen.OnNumberchanged += onChanged;
            listener.Start();
            try
            {
                DeviceWrapper.setIntegrationTime(Bench.Spectrometer, 100);
                // Removing the spectrometer's line from the list stands in for unplugging it.
                // WaitFor polls for about ten seconds for exactly one removal and one count
                // change.
                Bench.Plug(Bench.DefaultList.Replace("usb 18008 48 RAPC210002", ""));
                Assert.True(Bench.WaitFor(() => removed == 1 && changed == 1));
                Assert.False(DeviceWrapper.isUsbConnected(Bench.Spectrometer));
                Assert.True(DeviceWrapper.isUsbConnected(Bench.Raman));
                // For an unplugged device, both the wrapper and the Device object give a null
                // spectrum, while the Raman stays connected.
                Assert.Null(DeviceWrapper.getSpectrum(Bench.Spectrometer));
                Assert.Null(DeviceWrapper.getDevice(Bench.Spectrometer).getSpectrum(true, true));

                Bench.Plug(Bench.DefaultList);
                // Restoring the full list must raise exactly one arrival.
                Assert.True(Bench.WaitFor(() => arrived == 1));
            }
            finally
            {
                // Handlers are removed and the list is restored whatever failed. Reopening gives
                // the following tests their devices back at the Bench indices.
                listener.Stop();
                listener.DeviceArrived -= onArrived;
                listener.DeviceRemoved -= onRemoved;
                DeviceListen.OnNumberchanged -= onChanged;
                Bench.Plug(Bench.DefaultList);
                Bench.Open();
            }
        }
    }

    /// <summary>
    /// Bench.Closing names the collection that ClosingLast orders last.
    /// </summary>
    [Collection(Bench.Closing)]
    public class CloseTests
    {
        [Fact]
        public void ClosesAllDevices()
        {
            Bench.Open();
            Assert.True(DeviceWrapper.isUsbConnected(Bench.Raman));
            // After closeAllDevices every USB device reads as disconnected, and spectra come back
            // null from both the wrapper and the Device object.
            DeviceWrapper.closeAllDevices();
            Assert.False(DeviceWrapper.isUsbConnected(Bench.Raman));
            Assert.False(DeviceWrapper.isUsbConnected(Bench.Spectrometer));
            Assert.False(DeviceWrapper.isUsbConnected(Bench.Laser));
            Assert.Null(DeviceWrapper.getSpectrum(Bench.Raman));
            Assert.Null(DeviceWrapper.getDevice(Bench.Raman).getSpectrum(true, true));
        }
    }
}
