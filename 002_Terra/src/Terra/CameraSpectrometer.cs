/*
 * Drives a camera spectrometer reached through a dual-channel FTDI USB chip: the A channel is a
 * serial command link, and the B channel is a FIFO that streams frame data. initDevice opens both
 * channels and reads the EEPROM, versions, sensor size, binning and temperature registers. It then
 * derives the temperature calibration and the wavelength axis, and later calls depend on the
 * fields it fills. Every register access goes through TxPacket, which turns hex text into a
 * checksummed packet and checks the reply. A frame is triggered by setting register bits and read
 * from the FIFO as 16-bit big-endian pixels. It is then reordered and returned as a spectrum,
 * either on demand or through a background loop that feeds registered listeners.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using FTD2XX_NET;
using Terra.utils;
using wrench;
using System.Globalization;

namespace Terra
{
    /// <summary>
    /// Implements Device on top of the two FTDI handles below; construction opens the hardware at
    /// once, so every field is filled from whichever 2232H channels initDevice finds first.
    /// </summary>
    class CameraSpectrometer : Device
    {
        /// <summary>
        /// Status of the latest FTDI call; nearly every call overwrites it and only some callers
        /// inspect it, so it reflects the last operation only.
        /// </summary>
        private FTD2XX_NET.FTDI.FT_STATUS FtStatus = new FTD2XX_NET.FTDI.FT_STATUS();
        /// <summary>
        /// Filled by initDevice with one entry per attached FTDI device.
        /// </summary>
        private FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] FtdiDeviceList;
        /// <summary>
        /// Channel whose serial number ends in B; purged at open and read by getSingleFrame for
        /// frame bytes.
        /// </summary>
        private FTDI FtdiFIFO = new FTDI();
        /// <summary>
        /// Channel whose serial number ends in A; every command packet in TxPacket is written to
        /// and answered on it.
        /// </summary>
        private FTDI FtdiUART = new FTDI();

        private int camSerialNo;
        /// <summary>
        /// Raw ADC and DAC counts read from the EEPROM for 0 and 40 degrees; CCDTempCal turns each
        /// pair into a gradient and intercept.
        /// </summary>
        private float camADCCal0;
        private float camADCCal40;
        private float camDACCal0;
        private float camDACCal40;
        private string camBuildDate;
        private string camBuildCode;
        private string camFPGAVer;
        private string camMSPVer;
        /// <summary>
        /// xSize and ySize are sensor pixel counts read from registers, xBin and yBin the binning
        /// register values, and xDim and yDim the binned sizes, size / (bin + 1); getSingleFrame
        /// sizes its buffer as xDim * yDim.
        /// </summary>
        private int xDim;
        private int yDim;
        private int xSize;
        private int ySize;
        private int xBin;
        private int yBin;
        /// <summary>
        /// True only while getFrame is inside acquireFrame.
        /// </summary>
        private bool isAcquireFrame;
        /// <summary>
        /// Polled by Handler between frames; set by stopListenSpectrum and close, cleared by
        /// startListenSpectrum.
        /// </summary>
        private bool spectrumHandlerStop = false;
        private Thread spectrumHandler = null;
        /// <summary>
        /// Starting values only: CCDTempCal replaces all four during initDevice. The DAC pair maps
        /// set-point counts and the ADC pair maps measured counts to degrees as counts * gradient +
        /// intercept.
        /// </summary>
        private float TEC_DAC_gradient = 19.531f;
        private float TEC_DAC_intercept = -47.248f;
        private float TEC_ADC_gradient = 9.832f;
        private float TEC_ADC_intercept = 163.77f;
        /// <summary>
        /// FIFO read timeout in milliseconds for each read in getSingleFrame; stays 1000 until
        /// setIntegrationTime recomputes it.
        /// </summary>
        private int timeout = 1000;
        /// <summary>
        /// Target compared by isCCDTECSuccess; -10 until setCCDTECTemperature stores another value.
        /// </summary>
        private float targetTemperature = -10;

        /// <summary>
        /// Serial traffic to the camera happens inside the constructor; when no FTDI device is
        /// present initDevice returns 0 and the object is still built, with isConnected left
        /// unchanged.
        /// </summary>
        public CameraSpectrometer(int deviceIndex)
        {
            this.type = DeviceConfig.type_spectrometer;
            this.index = deviceIndex;
            this.initDevice();
        }

        /// <summary>
        /// Returns the number of FTDI devices seen, not the number opened, so isConnected is the
        /// indicator of success. The order matters: channels are opened before any TxPacket, and
        /// getCameraStatus runs before getWavelengths, which needs xDim and serialNumber.
        /// </summary>
        public uint initDevice()
        {
            bool isGot1A = false;
            bool isGot1B = false;
            uint FtdiDeviceCount = 0;
            FtStatus = FtdiUART.GetNumberOfDevices(ref FtdiDeviceCount);

            // Returning here skips every channel and register step, so xDim stays 0 and
            // serialNumber is not set by this method.
            if (FtdiDeviceCount == 0)
            {
                return 0;
            }
            Console.WriteLine("FtdiDeviceCount = "+FtdiDeviceCount.ToString());
            FtdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[FtdiDeviceCount];
            FtStatus = FtdiUART.GetDeviceList(FtdiDeviceList);
            string[] devSN = new string[FtdiDeviceCount];
            for (int i = 0; i < FtdiDeviceCount; i++)
            {
                // Only 2232H-type devices are considered; the first serial ending in A is opened
                // as the UART and the first ending in B as the FIFO.
                if (FtdiDeviceList[i].Type.ToString().ToUpper().Contains("2232H"))
                {
                    devSN[i] = FtdiDeviceList[i].SerialNumber;

                    if (devSN[i].ToString().EndsWith("A") && !isGot1A)
                    {
                        FtStatus = FtdiUART.OpenBySerialNumber(devSN[i]);
                        if (FtStatus == FTDI.FT_STATUS.FT_OK)
                            isGot1A = true;
                        Console.WriteLine("FtStatus1A = " + FtStatus.ToString());
                    }

                    else if (devSN[i].ToString().EndsWith("B") && !isGot1B)
                    {
                        FtStatus = FtdiFIFO.OpenBySerialNumber(devSN[i]);
                        if (FtStatus == FTDI.FT_STATUS.FT_OK)
                            isGot1B = true;
                        Console.WriteLine("FtStatus1B = " + FtStatus.ToString());
                    }
                }
            }
            FtStatus = FtdiUART.Purge((uint)(FTDI.FT_PURGE.FT_PURGE_RX | FTDI.FT_PURGE.FT_PURGE_TX)); //用来清除接收缓冲区和数据发送缓冲区
            // Sets 115200 baud, 8 data bits, one stop bit, no parity, no flow control and a 5000
            // ms read timeout; TxPacket lowers the read timeout to 20 ms on its first call.
            FtStatus = FtdiUART.SetBaudRate(115200);
            FtStatus = FtdiUART.SetDataCharacteristics(8, 0, 0);
            FtStatus = FtdiUART.SetFlowControl(0, 17, 19);
            FtStatus = FtdiUART.SetTimeouts(5000, 0);
            // Drops any frame bytes left in the FIFO before the first capture.
            FtStatus = FtdiFIFO.Purge((uint)(FTDI.FT_PURGE.FT_PURGE_RX | FTDI.FT_PURGE.FT_PURGE_TX));

            getCameraStatus();

            // 128 is 0x80, which sets bit 7 of the binning register; getYDim, called inside
            // setYBinning, then uses 263 as the bin value, so yDim becomes ySize / 264.
            setYBinning(128);

            // Writes 01 then 00 to two register pairs; each of the first three packets waits for
            // up to 10 data bytes plus ack and checksum, ending early when a 20 ms read returns
            // nothing.
            String addr = "01";
            String data = "00";
            TxPacket(this.i2cWriteReg("F8", addr), 10);
            TxPacket(this.i2cWriteReg("F9", data), 10);
            TxPacket(this.i2cWriteReg("FA", addr), 10);
            TxPacket(this.i2cWriteReg("FB", data), 0);

            // The coefficients are loaded on opening, as the other devices load theirs.
            getWavelengths();
            // Both channels must have opened, although every step above runs either way.
            isConnected = isGot1A && isGot1B;
            return FtdiDeviceCount;
        }

        /// <summary>
        /// serialNumber comes from the EEPROM read in getSerNoAndBuildData or from setSerialNumber.
        /// </summary>
        public override String getSerialNumber() { return serialNumber; }

        /// <summary>
        /// getSerNoAndBuildData must run before CCDTempCal, which uses its calibration counts, and
        /// CCDTempCal must run before getCCDTemp and getTECSetPoint, which use the gradients it
        /// computes.
        /// </summary>
        private void getCameraStatus()
        {
            getSerNoAndBuildData();
            getFPGAVersion();
            getMSPVersion();
            getXDim();
            getYDim();
            getFPGAStatus();
            CCDTempCal();
            getPCBTemp();
            getCCDTemp();
            getTECSetPoint();
        }

        private void getSerNoAndBuildData()
        {
            byte[] rxBuff = new byte[128];
            bool wasBooted = true;

            //Check if camera has been booted
            TxPacket("4F 53 50", 0);
            // Because this command's first byte is 49, TxPacket skips its ack and checksum checks;
            // bit 2 (value 4) of the first returned byte tells whether the camera has booted.
            rxBuff = TxPacket("49 50", 1);
            byte _temp = rxBuff[0];
            if ((_temp & 4) == 0)
                wasBooted = false;

            //If it has not booted then boot it
            if (!wasBooted)
                TxPacket("4F 51 50", 0);

            //Read eeprom data
            TxPacket("53 AE 05 01 00 00 02 00 50", 0);
            // The 18-byte reply holds the serial in bytes 0-1, three date bytes in 2-4, five
            // build-code characters in 5-9 and four calibration values in 10-17, each 16-bit value
            // stored low byte first.
            rxBuff = TxPacket("53 AF 12 50", 18);
            TxPacket("4F 52 50", 0);
            // Low byte first: bytes 0x10 and 0x02 give 2 * 256 + 16 = 528.
            camSerialNo = rxBuff[1] * 256 + rxBuff[0];
            // Each byte is printed in decimal, padded to two digits, and the three are joined with
            // slashes.
            camBuildDate = rxBuff[2].ToString().PadLeft(2, '0') + "/" + rxBuff[3].ToString().PadLeft(2, '0') + "/" + rxBuff[4].ToString().PadLeft(2, '0');
            // Five single bytes are taken as characters, one each.
            camBuildCode = ((char)rxBuff[5]).ToString() + ((char)rxBuff[6]).ToString() + ((char)rxBuff[7]).ToString() + ((char)rxBuff[8]).ToString() + ((char)rxBuff[9]).ToString();
            camADCCal0 = rxBuff[11] * 256 + rxBuff[10];
            camADCCal40 = rxBuff[13] * 256 + rxBuff[12];
            camDACCal0 = rxBuff[15] * 256 + rxBuff[14];
            camDACCal40 = rxBuff[17] * 256 + rxBuff[16];
            // Kept as decimal text; getWavelengths and getFrame compare it against fixed serial
            // strings.
            serialNumber = camSerialNo.ToString();
        }

        /// <summary>
        /// Each register read takes two packets: i2cReadReg selects the register, then i2cRead
        /// returns its single byte. Registers 7E and 7F give the two parts, so bytes 2 and 5
        /// produce "2.5".
        /// </summary>
        private void getFPGAVersion()
        {
            byte[] readBuff = new byte[128];
            readBuff = this.TxPacket(this.i2cReadReg("7E"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            camFPGAVer = Convert.ToString(readBuff[0]);

            readBuff = this.TxPacket(this.i2cReadReg("7F"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            camFPGAVer = camFPGAVer + "." + Convert.ToString(readBuff[0]);
        }

        /// <summary>
        /// Joins the two reply bytes in decimal with a dot.
        /// </summary>
        private String getMSPVersion()
        {
            byte[] rxBuff = new byte[128];
            rxBuff = TxPacket("56 50", 2);
            return Convert.ToString(rxBuff[0]) + "." + Convert.ToString(rxBuff[1]);
        }

        /// <summary>
        /// The size comes from two registers, B8 holding the high byte and B9 the low byte.
        /// </summary>
        private void getYDim()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg("B8"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            ySize = readBuff[0] << 8;
            TxPacket(this.i2cReadReg("B9"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            ySize = ySize | readBuff[0];

            TxPacket(this.i2cReadReg("A2"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            yBin = readBuff[0];
            // When bit 7 of the binning register is set, yBin becomes 263 and the divisor 264:
            // ySize 1056 then gives yDim 4, while a register value of 3 gives 1056 / 4 = 264.
            if ((Convert.ToByte(yBin) & 128) != 0) yBin = 263;

            // Integer division, so any remainder rows are dropped.
            yDim = ySize / (yBin + 1);
        }

        /// <summary>
        /// Same pattern as getYDim from B4, B5 and A1, without the bit-7 rule: xBin 0 leaves xDim
        /// equal to xSize, and xBin 1 halves it.
        /// </summary>
        private void getXDim()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg("B4"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            xSize = readBuff[0] << 8;
            TxPacket(this.i2cReadReg("B5"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            xSize = xSize | readBuff[0];

            TxPacket(this.i2cReadReg("A1"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            xBin = readBuff[0];
            xDim = xSize / (xBin + 1);
        }

        /// <summary>
        /// True when bit 7 of register 00 is clear.
        /// </summary>
        private Boolean getFPGAStatus()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg("00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            return (readBuff[0] & 0x80) == 0;
        }

        private String getPCBTemp()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cWriteReg("70", "00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            Int32 _temp = readBuff[0];
            TxPacket(this.i2cWriteReg("71", "00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            _temp = _temp * 256 + readBuff[0];

            // The byte of _temp / 16 is the whole-degree part, and the byte of _temp * 16 keeps
            // the low four bits as sixteenths in its top nibble. For 424 (0x1A8) these are 26 and
            // 128; 128 / 16 = 8, and 8 * 625 = 5000 cut to "50", giving "26.50".
            readBuff[1] = (byte)(_temp * 16);
            readBuff[0] = (byte)(_temp / 16);

            // A whole-degree byte of 128 or more is printed with a minus sign as 256 minus that
            // byte.
            if (readBuff[0] < 128)
                return Convert.ToString(readBuff[0]) + "." + Convert.ToString((readBuff[1] / 16 * 625)).PadLeft(2, '0').Substring(0, 2);
            else
                return Convert.ToString("-" + (256 - readBuff[0]).ToString()) + "." + Convert.ToString((16 - readBuff[1] / 16) * 625).PadLeft(2, '0').Substring(0, 2);
        }

        /// <summary>
        /// Raw ADC counts come from 6E (high) and 6F (low), are mapped with the ADC gradient and
        /// intercept, and are formatted with two decimals.
        /// </summary>
        private String getCCDTemp()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cWriteReg("6E", "00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            byte _temp = readBuff[0];
            TxPacket(this.i2cWriteReg("6F", "00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            return ((_temp * 256 + readBuff[0]) * TEC_ADC_gradient + TEC_ADC_intercept).ToString("F");
        }

        /// <summary>
        /// Reads the DAC set-point from registers 03 (high) and 04 (low), sending i2cRead twice for
        /// each and keeping the second byte, and maps it with the DAC gradient and intercept; it is
        /// the inverse of setCCDTECTemperature.
        /// </summary>
        private String getTECSetPoint()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg("00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            if ((readBuff[0] & 1) != 0) this.setFPGAregbit(0, "00");
            TxPacket(this.i2cReadReg("03"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            byte _temp = readBuff[0];
            TxPacket(this.i2cReadReg("04"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            return (((_temp << 8) + readBuff[0]) * TEC_DAC_gradient + TEC_DAC_intercept).ToString("F");
        }

        /// <summary>
        /// Two-point linear fit through (cal0 counts, 0 degrees) and (cal40 counts, 40 degrees).
        /// With cal0 1000 and cal40 3000 the gradient is -40 / -2000 = 0.02 and the intercept 40 -
        /// 60 = -20, so 2000 counts read as 20 degrees.
        /// </summary>
        private void CCDTempCal()
        {
            float Tin = 0.0f;
            float Tout = 40.0f;
            float camin1 = camDACCal0;
            float camout1 = camDACCal40;
            // Equal calibration counts make this a float division by zero, which gives an infinite
            // or NaN gradient rather than an exception.
            TEC_DAC_gradient = (Tin - Tout) / (camin1 - camout1);
            TEC_DAC_intercept = Tout - TEC_DAC_gradient * camout1;

            Tin = 0.0f;
            Tout = 40.0f;
            camin1 = camADCCal0;
            camout1 = camADCCal40;
            TEC_ADC_gradient = (Tin - Tout) / (camin1 - camout1);
            TEC_ADC_intercept = Tout - TEC_ADC_gradient * camout1;
        }

        /// <summary>
        /// Only the parameterless getSpectrum reads this flag.
        /// </summary>
        public override void setBKCorrection(bool flag) { this.isRemoveBaseLine = flag; }

        public override bool checkReadyForSpectrum() { return true; }

        public override int[] getBadPoint() { return null; }

        /// <summary>
        /// Same reading as getCCDTEMP's counterpart getCCDTemp; formatting with "F" and parsing
        /// back rounds the result to 0.01, so 12.345 becomes 12.35.
        /// </summary>
        public override float getCCDTECTemperature()
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cWriteReg("6E", "00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            byte _temp = readBuff[0];
            TxPacket(this.i2cWriteReg("6F", "00"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            return float.Parse(((_temp * 256 + readBuff[0]) * TEC_ADC_gradient + TEC_ADC_intercept).ToString("F"));
        }

        /// <summary>
        /// In the layout of the USB devices' state: [0] 1 below zero, [1] whole degrees, [2]
        /// tenths.
        /// </summary>
        public override byte[] getCCDTECState()
        {
            // For -12.34 the tenths are 123, so the state is {1, 12, 3}.
            float temp = getCCDTECTemperature();
            int tenths = (int)Math.Round(Math.Abs(temp) * 10);
            return new byte[] { (byte)(temp < 0 ? 1 : 0), (byte)(tenths / 10), (byte)(tenths % 10) };
        }

        public override bool isCCDTECSuccess()
        {
            // Within one degree of the target: with target -10, a reading of -9.2 differs by 0.8
            // and counts as reached.
            float temp = getCCDTECTemperature();
            return Math.Abs(targetTemperature - temp) < 1;
        }

        public override string getFirmwareVersion() { return this.firmwareVersion; }

        public override string getFpgaVersion() { return ""; }

        public override int getIndex() { return this.index; }

        /// <summary>
        /// Registers ED to F1 form a 40-bit count with ED most significant. The division is on
        /// Int64, so the fraction of a millisecond is dropped: 108000 counts read back as 2.
        /// </summary>
        public override double getIntegrationTime()
        {
            Int64 expCnt = 0;
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg("ED"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            expCnt = expCnt + Convert.ToInt64(readBuff[0]);
            TxPacket(this.i2cReadReg("EE"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            expCnt = (expCnt << 8) + Convert.ToInt64(readBuff[0]);
            TxPacket(this.i2cReadReg("EF"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            expCnt = (expCnt << 8) + Convert.ToInt64(readBuff[0]);
            TxPacket(this.i2cReadReg("F0"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            expCnt = (expCnt << 8) + Convert.ToInt64(readBuff[0]);
            TxPacket(this.i2cReadReg("F1"), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            return ((expCnt << 8) + Convert.ToInt64(readBuff[0])) / 40000;
        }

        public override double getLampDelayTime() { return 0; }

        public override double getLampInterval() { return 0; }

        public override double getLampWidth() { return 0; }

        public override int getLaserWavelength() { return excitedWaveLength; }

        /// <summary>
        /// 65535 is the largest value the 16-bit pixels from getSingleFrame can hold.
        /// </summary>
        public override int getMaxThresholdOfPixels() { return 65535; }

        public override double[] getNonLinearCalicoeff() { return NonlinearCoeff; }

        public override int getNonlinearOrder() { return 0; }

        public override double[] getPowerCalicoeff() { return null; }

        /// <summary>
        /// Raw frame, with no saturation update or baseline removal; null when a capture is already
        /// running or the read fails.
        /// </summary>
        public override double[] getResetSpectrum() { return getFrame(); }

        /// <summary>
        /// Returns a constant whatever setSlit has stored.
        /// </summary>
        public override String getSlit() { return "SLIT25"; }

        /// <summary>
        /// Saturation is measured before baseline removal, so it reflects raw counts;
        /// isSaturatedForCurrentSpectrum returns the result.
        /// </summary>
        public override double[] getSpectrum()
        {
            double[] spectrum = getFrame();
            isSaturated = Utils.isSaturated(spectrum, maxIntensity);
            if (isRemoveBaseLine)
                spectrum = Terra.utils.Utils.removeBaseline(spectrum);
            return spectrum;
        }

        /// <summary>
        /// Neither isSaturated nor isRemoveBaseLine is used here. Fluorescence removal with
        /// parameter 15 runs before smoothing, and if smoothing throws, the unsmoothed data is
        /// returned.
        /// </summary>
        public override double[] getSpectrum(bool isFlu, bool isSmooth)
        {
            double[] spectrum = getFrame();
            if (spectrum == null)
                return null;
            if (isFlu)
                spectrum = MathWrapper.removeFluorescence(spectrum, 15);
            if (isSmooth)
            {
                double[] dest = new double[spectrum.Length];
                try
                {
                    WaveletSmooth.smooth(spectrum, dest, spectrum.Length);
                }
                catch (Exception e) { dest = spectrum; }
                spectrum = dest;
            }
            return spectrum;
        }

        public override double getTriggerDelayTime() { return 0; }

        public override double[] getWavelengthCalicoeff() { return this.WavelengthCalicoeff; }

        public override double[] getWavelengths()
        {
            double[] wavelengths = new double[xDim];
            // With no stored coefficients, serials 10069 and 20035 get four built-in coefficients.
            // Any other camera gets pixel indices 0 to xDim - 1, returned without being stored in
            // waveLength.
            if (this.WavelengthCalicoeff == null)
                if (serialNumber.Equals("10069")) WavelengthCalicoeff = new double[] { 792.624609693095, 0.16993241081002, -6.054067479e-05, 1.028597139e-08 };
                else if (serialNumber.Equals("20035")) WavelengthCalicoeff = new double[] { 518.661554295828, 0.31235421965686, -2.483175729e-05, 8.1959361505e-09 };
                else
                {
                    for (int pix = 0; pix < xDim; pix++)
                        wavelengths[pix] = pix;
                    return wavelengths;
                }

            // Each pixel index and the coefficients go to
            // Utils.getWavelengthFromWavelengthCaliCoeff, and the array is cached in waveLength
            // for getWavenumbers.
            for (int pix = 0; pix < xDim; pix++)
                wavelengths[pix] = Utils.getWavelengthFromWavelengthCaliCoeff(pix, WavelengthCalicoeff);
            this.waveLength = wavelengths;
            return wavelengths;
        }

        /// <summary>
        /// Returns null until getWavelengths has stored a calibrated axis. Each value is the shift
        /// 1e7 / excitation - 1e7 / wavelength, rounded to three decimals: excitation 785 and
        /// wavelength 850 give 12738.854 - 11764.706 = 974.148.
        /// </summary>
        public override double[] getWavenumbers()
        {
            if (this.waveLength == null)
                return null;
            double[] wavelengths = this.getWavelengths();
            double[] wavenumbers = new double[wavelengths.Length];

            for (int i = 0; i < wavelengths.Length; i++)
                wavenumbers[i] = wavelengths[i] == 0 ? 0 :Math.Round((10000000.0 / excitedWaveLength - 10000000 / wavelengths[i]) * 1000) / 1000;

            this.waveNumber = wavenumbers;
            return this.waveNumber;
        }

        public override double[] getYCaliCoeff() { return null; }

        public override double[] getYJCalicoeff() { return null; }

        public override Boolean isMBOn() { return false; }

        public override Boolean isSupportedBoarderControl() { return false; }

        public override byte[] readLaserState() { return null; }

        public override bool setBadPoint(string badPoint) { return false; }

        public override void setBoxcarWidth(int numberOfPixel) { }

        /// <summary>
        /// Sets bit 0 of register 00 by read-modify-write; setCCDTECUnable clears the same bit.
        /// </summary>
        public override bool setCCDTECEnable()
        {
            this.setFPGAregbit(0, "00");
            return true;
        }

        public override bool setCCDTECPowerOff() { return true; }

        public override bool setCCDTECPowerOn() { return true; }

        public override bool setCCDTECTemperature(int temperature)
        {
            targetTemperature = temperature;
            // With gradient 0.02 and intercept -20, -10 degrees gives (-10 + 20) / 0.02 = 500; the
            // cast truncates toward zero.
            Int32 _tecSetCnt = (Int32)((temperature - this.TEC_DAC_intercept) / this.TEC_DAC_gradient);
            Console.WriteLine("temperature = " + temperature.ToString() + ", _tecSetCnt = " + _tecSetCnt.ToString() + ", TEC_DAC_intercept=" + this.TEC_DAC_intercept.ToString() + ", TEC_DAC_gradient=" + this.TEC_DAC_gradient.ToString());
            String txCmd = "03";
            // The count is split into a high byte for register 03 and a low byte for 04, each as
            // two uppercase hex digits: 500 = 0x01F4 writes "01" and "F4".
            byte values = (byte)((_tecSetCnt >> 8));
            String txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);

            txCmd = "04";
            values = (byte)(_tecSetCnt);
            txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);

            return true;
        }

        public override bool setCCDTECUnable()
        {
            this.resetFPGAregbit(0, "00");
            return true;
        }
        public override bool setExcitedWaveLength(int excitedWaveLength)
        {
            this.excitedWaveLength = excitedWaveLength;
            return true;
        }

        public override bool setFirmwareVersion(String FirmwareVersion)
        {
            this.firmwareVersion = FirmwareVersion;
            return true;
        }

        /// <summary>
        /// The count is spread over five registers with ED most significant: 108000 = 0x01A5E0
        /// writes 00, 00, 01, A5 and E0 to ED through F1.
        /// </summary>
        public override bool setIntegrationTime(double integrationTime)
        {
            // 40000 counts a millisecond; for example 2.7 gives 108000.
            Int64 expCnt = (Int64)(integrationTime * 40000);
            Console.WriteLine("integrationTime = " + integrationTime.ToString() + ", expCnt = " + expCnt.ToString());
            String txData;
            String txCmd = "ED";
            byte values = (byte)((expCnt >> 32));
            txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);
            txCmd = "EE";
            values = (byte)((expCnt >> 24));
            txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);
            txCmd = "EF";
            values = (byte)((expCnt >> 16));
            txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);
            txCmd = "F0";
            values = (byte)((expCnt >> 8));
            txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);
            txCmd = "F1";
            values = (byte)((expCnt));
            txData = i2cWriteReg(txCmd, values.ToString("X").PadLeft(2, '0'));
            TxPacket(txData, 0);

            // The FIFO read timeout is the exposure in milliseconds plus the readout terms;
            // getSingleFrame uses it for each FIFO read.
            timeout = (int)this.calcMaxDelayPerFrameMs((uint)Math.Ceiling(integrationTime), 0);
            return true;
        }

        public override bool setIsSupportedBoarderControl(bool isSupported) { return false; }

        /// <summary>
        /// Each setter from here to setLaserPWMCorrect ignores its argument and returns true.
        /// </summary>
        public override bool setLampDelayTime(double delayTime) { return true; }

        public override bool setLampEnable(bool enable) { return true; }

        public override bool setLampInterval(double interval) { return true; }

        public override bool setLampWidth(double width) { return true; }

        public override bool setLaserAllOff() { return true; }

        public override bool setLaserAllOn() { return true; }

        public override bool setLaserCurrent(int current) { return true; }

        public override bool setLaserPeriod(int rate) { return true; }

        public override bool setLaserPower(int power) { return true; }

        public override bool setLaserPowerOff() { return true; }

        public override bool setLaserPowerOn() { return true; }

        public override bool setLaserPWM(int number) { return true; }

        public override bool setLaserPWMCorrect(int number) { return true; }

        public override bool setLaserWavelength(string Laserwavelength)
        {
            // Convert.ToInt32 throws FormatException on non-numeric text.
            excitedWaveLength = Convert.ToInt32(Laserwavelength);
            return true;
        }

        public override bool setLDOff() { return true; }

        public override bool setLDOn() { return true; }

        public override bool setMBOff() { return true; }

        public override bool setMBOn() { return true; }

        /// <summary>
        /// Values are parsed with the invariant culture, so a dot is the decimal mark. The field is
        /// replaced before parsing, so a bad entry throws and leaves the remaining entries at 0.
        /// </summary>
        public override bool setNonLinearCalicoeff(string[] NonLinearCalicoeff)
        {
            this.NonlinearCoeff = new double[NonLinearCalicoeff.Length];
            for (int i = 0; i < NonLinearCalicoeff.Length; i++)
                this.NonlinearCoeff[i] = double.Parse(NonLinearCalicoeff[i], CultureInfo.InvariantCulture);
            return true;
        }

        public override bool setNonlinearOrder(string NonlinearOrder) { return true; }

        public override bool setPowerCalicoeff(string PowerCalicoeff) { return true; }

        /// <summary>
        /// Stored only; neither getSpectrum overload in this class reads it.
        /// </summary>
        public override void setScansToAverage(int averagetimes) { this.scansToAverage = averagetimes; }

        public override bool setSerialNumber(String sn)
        {
            this.serialNumber = sn;
            return true;
        }

        public override bool setSlit(String slit)
        {
            this.slit = slit;
            return true;
        }

        public override bool setTECOff() { return true; }

        public override bool setTECOn() { return true; }

        public override bool setTECTemperature(int Temperature) { return true; }

        public override bool setTriggerDelayEnable(bool enable) { return true; }

        public override bool setTriggerDelayTime(double delayTime) { return true; }

        public override bool setTriggerMode(int TriggerMode) { return true; }

        /// <summary>
        /// Parsed like setNonLinearCalicoeff; waveLength keeps the old axis until getWavelengths is
        /// called again with these coefficients.
        /// </summary>
        public override bool setWavelengthCalicoeff(string[] WavelengthCalicoeff)
        {
            this.WavelengthCalicoeff = new double[WavelengthCalicoeff.Length];
            for (int i = 0; i < WavelengthCalicoeff.Length; i++)
                this.WavelengthCalicoeff[i] = double.Parse(WavelengthCalicoeff[i], CultureInfo.InvariantCulture);
            return true;
        }

        public override bool setYCaliCoeff(string[] YCaliCoeff) { return true; }

        public override bool setYJCalicoeff(String[] yjCoeff)
        {
            return true;
        }

        public override void startListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            // The listener is added before the thread check. A finished Thread cannot be
            // restarted, so a new one is created when the old one has ended; as a background
            // thread it does not keep the process alive.
            listenSpectrums.Add(ls);
            if (spectrumHandler == null || (!spectrumHandler.IsAlive))
            {
                spectrumHandler = new Thread(new ThreadStart(Handler));
                spectrumHandler.IsBackground = true;
            }
            // Clearing the flag also keeps a loop alive that was flagged to stop but has not yet
            // left its current pass.
            spectrumHandlerStop = false;
            if (!spectrumHandler.IsAlive)
                spectrumHandler.Start();
        }

        public override void stopListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            listenSpectrums.Remove(ls);
            Utils.log("listenSpectrums.Count = " + listenSpectrums.Count.ToString());
            // The loop is flagged to stop once the last listener leaves, and ends after its
            // current read.
            if (listenSpectrums.Count == 0)
                spectrumHandlerStop = true;
        }

        /// <summary>
        /// Each pass captures through the parameterless getSpectrum and passes the device index and
        /// result to every listener, even when the result is null. There is no pause between
        /// passes, so the capture time sets the rate.
        /// </summary>
        private void Handler()
        {
            for (; !spectrumHandlerStop;)
            {
                double[] spectrum = getSpectrum();
                foreach (DeviceWrapper.ListenSpectrum ls in listenSpectrums)
                    ls.OnListenSpectrum(this.getIndex(), spectrum);
            }
        }

        public override byte[] universalDataRead() { return null; }

        public override bool universalDataWrite(byte[] data) { return true; }

        /// <summary>
        /// Sends one command packet on the UART and collects rxLen data bytes of the reply, then an
        /// ack byte and a checksum byte, into a 128-byte buffer. Byte 127 carries a status: 0xFF
        /// for bad hex text, 0xFD for a read timeout, 0xFE for no reply, a nack, an unknown ack or
        /// a checksum mismatch, and 0 otherwise.
        /// </summary>
        private byte[] TxPacket(String txText,int rxLen)
        {
            // "49 50" has 5 characters, so (5 + 1) / 3 = 2 command bytes plus one checksum byte, 3
            // in all.
            int txLen = (txText.Length + 1) / 3 + chkSumInt();     //(每字节之间有空格)最后一个有chksum而没有空格
            byte[] txBuff = new byte[txLen];
            byte[] byteBuff = new byte[2];
            byte[] readBuff = new byte[1];
            byte[] buffer = new byte[128];
            int i = 0;
            int rxCnt = 0;
            byte chkSum = 0;
            byteBuff[0] = 0x50;                     //Ack i.e 'P'
            byteBuff[1] = 0x50;
            buffer[127] = 0;                        //Error Bit

            // i is never changed, but every path through the body ends in break or return, so the
            // body runs once.
            while (i < 2)
            {
                txLen = (txText.Length + 1) / 3 + chkSumInt();         //calculate the tx text length from tx frame length
                rxCnt = 0;
                // Drops stale reply bytes from an earlier packet so they are not read as this
                // reply.
                FtStatus = FtdiUART.Purge((uint)(FTDI.FT_PURGE.FT_PURGE_RX | FTDI.FT_PURGE.FT_PURGE_TX));
                for (int j = 0; j < txLen - chkSumInt(); j++)
                {
                    // Every two-character group must be hex; otherwise nothing is sent and 0xFF is
                    // reported.
                    if (Regex.IsMatch(txText.Substring(j * 3, 2), @"\A\b[0-9a-fA-F]+\b\Z"))
                    {
                        txBuff[j] = Convert.ToByte(txText.Substring(j * 3, 2), 16);     //convert Hex text into byte data
                        // The checksum is the XOR of all command bytes: for "49 50" it is 0x49 ^
                        // 0x50 = 0x19.
                        chkSum ^= txBuff[j];
                    }
                    else
                    {
                        buffer[127] = 0xFF;  //invalid  command
                        return buffer;
                    }
                }
                txBuff[txLen - 1] = chkSum;
                uint numTxBytes1 = 0;
                FtStatus = FtdiUART.Write(txBuff, txBuff.Length, ref numTxBytes1);
                if (FtStatus != FTDI.FT_STATUS.FT_OK)
                    return buffer;
                // From now on each single-byte read waits at most 20 ms; this setting stays in
                // force after the call.
                FtStatus = FtdiUART.SetTimeouts(20, 0);
                // The loop expects rxLen + 2 bytes and reads them one at a time.
                while ((rxLen + cmdAckInt() + chkSumInt()) != 0)
                {
                    if (rxCnt == rxLen + cmdAckInt() + chkSumInt())
                    {
                        break;//break while
                    }
                    byte[] readBuffuart = new Byte[64];
                    uint ReadBytes1 = 0;
                    FtStatus = FtdiUART.Read(readBuffuart, 1, ref ReadBytes1);
                    if (FtStatus == FTDI.FT_STATUS.FT_OTHER_ERROR || FtStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                    {
                        break;
                    }
                    // An OK status with zero bytes means the 20 ms read timed out.
                    if (FtStatus == FTDI.FT_STATUS.FT_OK && ReadBytes1 == 0)
                    {
                        buffer[127] = 0XFD;   //接收超时
                        break;
                    }
                    else if (FtStatus == FTDI.FT_STATUS.FT_OK && ReadBytes1 == 1)
                    {
                        readBuff[0] = readBuffuart[0];
                        buffer[rxCnt] = readBuff[0];
                        if (rxCnt < rxLen)
                            buffer[rxCnt] = readBuff[0];
                        rxCnt++;
                    }
                }
                // Replies to commands starting with byte 49 are returned as read, without ack or
                // checksum checks.
                if (txBuff[0] == 0x49)
                    break;
                if (rxCnt == 0)
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
                if (rxCnt < 2)
                    return buffer;
                // In a full reply the ack sits second from last and the checksum last: for rxLen
                // 1, buffer[1] is checked here and buffer[2] below.
                if (buffer[rxCnt - 1 - chkSumInt()] == 0x51)                  //Nack: return no bytes recognized'Q'
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
                if (buffer[rxCnt - 1 - chkSumInt()] == 0x52)                  //Nack: return writing was corrupted'R'
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
                if (buffer[rxCnt - 1 - chkSumInt()] == 0x53)                  //Nack: return bad checksum value'S'
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
                if (buffer[rxCnt - 1 - chkSumInt()] == 0x54)                  //Nack: return valid command'T'
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
                if (buffer[rxCnt - 1 - chkSumInt()] == 0x55)                  //Nack: return unrecognized command'U'
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
                if (buffer[rxCnt - 1 - chkSumInt()] != 0x50)                  //Invalid Nack: return last received Ack
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }

                // The reply's last byte must equal the XOR of the bytes sent: for "53 E1 01 50"
                // that is 0xE3.
                if (buffer[rxCnt - 1] == chkSum)
                    break;
                else
                {
                    buffer[127] = 0xFE;
                    return buffer;
                }
            }
            // Callers read data from buffer[0..rxLen-1]; the error code is left in buffer[127] and
            // no caller checks it.
            return buffer;
        }

        /// <summary>
        /// Ack and checksum are one byte each; every length in TxPacket is computed from these two
        /// values.
        /// </summary>
        private int chkSumInt() { return 1; }
        private int cmdAckInt() { return 1; }

        /// <summary>
        /// These three build the hex text that TxPacket parses, two digits per byte separated by
        /// spaces, with the register and value placed between fixed bytes.
        /// </summary>
        private string i2cWriteReg(String reg, String data) { return "53 E0 02 " + reg + " " + data + " 50"; }

        private String i2cReadReg(String reg) { return "53 E0 01 " + reg + " 50"; }

        private String i2cRead() { return "53 E1 01 50"; }

        /// <summary>
        /// Read-modify-write over three packets: register value 0x04 with bit 0 becomes 0x05 and is
        /// written back as "05".
        /// </summary>
        private byte setFPGAregbit(int bit, String reg)
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg(reg), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            readBuff[0] = (byte)(readBuff[0] | (byte)(1 << bit));
            TxPacket(this.i2cWriteReg(reg, (readBuff[0]).ToString("X").PadLeft(2, '0')), 0);
            return readBuff[0];
        }

        /// <summary>
        /// Clears one bit using the mask 0xFF ^ (1 &lt;&lt; bit): value 0x05 with bit 0 becomes
        /// 0x04.
        /// </summary>
        private byte resetFPGAregbit(int bit, String reg)
        {
            byte[] readBuff = new byte[128];
            TxPacket(this.i2cReadReg(reg), 0);
            readBuff = this.TxPacket(this.i2cRead(), 1);
            readBuff[0] = (byte)(readBuff[0] & (byte)(0xff ^ (1 << bit)));
            TxPacket(this.i2cWriteReg(reg, (readBuff[0]).ToString("X").PadLeft(2, '0')), 0);
            return readBuff[0];
        }

        /// <summary>
        /// The constants work out to 0.032, 0.002 and 0.000125 per row, pixel and clock. With xSize
        /// 2048, xBin 0, ySize 264, yBin 263 and exposure 3 the terms sum to 3 + 6.096 + 8.448 +
        /// 4.096 + 8.448 + 0.512 = 30.6, truncated to 30. ySize, xSize and the bins are the values
        /// last read by getXDim and getYDim.
        /// </summary>
        private uint calcMaxDelayPerFrameMs(uint exposureMs, uint addedDelayMs)
        {
            double tRowUs = 32.0 / 1000000 * 1000;        //line period in us
            double tPixUs = 1 / (500.0 * 1000) * 1000;     //pixel period in us, freq=500kHz
            double tClkUs = 1 / (8.0 * 1000000) * 1000;       //clock period in us, freq=8MHz
            double tExpUs = exposureMs;                                     //Exposure time in us
            double tFullReset = tPixUs * 3048;                      //time for full chip reset         
            double tFlushRow = tRowUs * ySize;                                    //time to flush a row
            double tFvalBlank = tPixUs * (xSize / (xBin + 1)) * (ySize / (yBin + 1)); //time between end of frame and next start of frame
            double tRead = tRowUs * ySize;                                        //time to read full frame
            double tDelayEnd = xSize / (xBin + 1) * (ySize / (yBin + 1)) * tClkUs * 2;//time to wait at end of frame

            return (uint)(tExpUs + tFullReset + tFlushRow + tFvalBlank + tRead + tDelayEnd + addedDelayMs);

        }

        /// <summary>
        /// The value is cut to one byte, so 300 writes 44. Dimensions are read back afterwards so
        /// that yDim and the frame size follow the new binning.
        /// </summary>
        public override void setYBinning(int binValue)
        {
            String reg = "A2";
            byte data = (byte)binValue;
            String txData = i2cWriteReg(reg, (data).ToString("X").PadLeft(2, '0'));
            Console.WriteLine("setYBinning = " + txData);
            TxPacket(txData, 0);
            getYDim();
        }


        public double[] getFrame()
        {
            // When a capture is already running, null is returned instead of starting a second
            // read on the same FIFO.
            if (isAcquireFrame)
            {
                return null;//prefer return null instead of returning the former frame
            }
            isAcquireFrame = true;
            int[] frame = acquireFrame();
            isAcquireFrame = false;
            if (frame == null)
            {
                return null;
            }
            double[] spectrum = new double[frame.Length];
            // For serials 10069 and 10001 the frame is copied in order. Others are reversed and at
            // most xDim values are written, so with yDim above 1 every entry past xDim stays 0.
            if (serialNumber.Equals("10069") || serialNumber.Equals("10001"))
            {
                for (int i = frame.Length - 1; i >= 0; i--)
                    spectrum[i] = frame[i];
            }
            else
            {
                for (int pj = frame.Length - 1, j = 0; pj >= 0 && j < xDim; pj--, j++)
                    spectrum[j] = frame[pj];
            }
            // When reverseSpectrum is set, the spectrum is reversed again after the per-serial
            // ordering.
            if (reverseSpectrum)
            {
                double[] temp = new double[spectrum.Length];
                for (int j = spectrum.Length - 1, i = 0; j >= 0; j--, i++)
                    temp[i] = spectrum[j];
                spectrum = temp;
            }
            return spectrum;
        }

        /// <summary>
        /// Three read-modify-write sequences come before the read. getSingleFrame then waits on the
        /// FIFO until the whole frame arrives, an error occurs, or a read returns nothing within
        /// the timeout.
        /// </summary>
        private int[] acquireFrame()
        {
            this.setFPGAregbit(1, "F2");  //Clear FIFO
            this.setFPGAregbit(2, "D4");  //Initiate single frame
            this.setFPGAregbit(7, "D4");  //Experimental robust fix for single frame, test a couple of CCDs.

            return this.getSingleFrame();
        }

        private int[] getSingleFrame()
        {
            int[] frame = new int[xDim * yDim];                       //The size of the image buffer
            // Two bytes per pixel: xDim 2048 and yDim 1 give 4096 bytes, fetched in one read.
            uint framesize = (UInt32)frame.Length * 2;
            uint expectedBytes = 0;                                         //bytes expected to read
            uint bytesread = 0;                                             //bytes have read
            uint frameBytesRead = 0;
            uint inputSize = 0;                                             //bytes in the read buffer
            UInt32 CCDframe = 0;


            byte[] readBuff = new byte[65536];

            bool msbLSB = false;

            Array.Clear(frame, 0, frame.Length);
            while (frameBytesRead < framesize)                                  //while bytes read less than framesize, read input buff 
            {
                inputSize = framesize - frameBytesRead;
                // Each read asks for the remaining bytes, capped at the 65536-byte buffer.
                if (inputSize / readBuff.Length != 0) expectedBytes = (UInt32)readBuff.Length; else expectedBytes = inputSize;
                FtStatus = FtdiFIFO.SetTimeouts((UInt32)timeout, 0);

                FtStatus = FtdiFIFO.Read(readBuff, expectedBytes, ref bytesread);
                if (FtStatus == FTDI.FT_STATUS.FT_OTHER_ERROR)
                    return null;
                if (FtStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                    return null;
                if (FtStatus == FTDI.FT_STATUS.FT_OK && bytesread == 0)
                    return null;
                frameBytesRead += bytesread;
                // msbLSB flips on every byte and a pixel is formed on every second one, high byte
                // first: 0x12 then 0x34 give 0x1234 = 4660. Filling stops once the frame is full.
                for (int i = 0; i < bytesread && CCDframe < frame.Length; i++)
                {
                    msbLSB = !msbLSB;
                    if (i >= 1 && !msbLSB)
                    {
                        int temp = readBuff[i - 1] << 8;
                        temp += readBuff[i];
                        frame[CCDframe] = (ushort)temp;
                        CCDframe++;
                    }
                }
                expectedBytes = 0;
            }
            return frame;
        }

        public override void close()
        {
            // Flags the listener loop to end after its current pass and closes both channels.
            spectrumHandlerStop = true;
            FtdiUART.Close();
            FtdiFIFO.Close();
            isConnected = false;
        }

        public override bool isUsbConnected() { return this.isConnected; }
        /// <summary>
        /// Set by the last parameterless getSpectrum call.
        /// </summary>
        public override bool isSaturatedForCurrentSpectrum()
        {
            return isSaturated;
        }
        /// <summary>
        /// Returns the inherited flag, which this class never sets.
        /// </summary>
        public override bool isSpectrumValid()
        {
            return this.spectrumvalid_flag;
        }
    }
}
