/*
 * Drives a USB Raman spectrometer through a CommandControl. Commands are short byte packets
 * written to endpoint 1: byte 0 picks a command group and the next byte a sub-command or state
 * code. Replies are read back from endpoint 1, readiness and status are polled with vendor control
 * requests on endpoint 0, and raw spectra arrive in bulk on endpoint 2. The constructor takes
 * fixed parameters from a string array, reads the firmware version and calibration coefficients
 * into cached fields, and powers the board up through setMBOn. getSpectrum waits for data, decodes
 * it and applies corrections, and a background thread started by startListenSpectrum hands each
 * result to the registered listeners.
 */
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terra.utils;
using System.Globalization;

namespace Terra
{
    /**
     * 单片机拉曼仪器
     */
    class Raman : Device
    {
        /// <summary>
        /// Transport used by every device call in this class; close() closes it, and nothing here
        /// reopens it.
        /// </summary>
        private CommandControl cmd;

        /// <summary>
        /// True while getSpectrum is running. checkReadyForSpectrum then returns the cached
        /// checkReady instead of issuing its own control request during the acquisition's polling.
        /// </summary>
        private bool isDetecting = false;
        /// <summary>
        /// Result of the most recent successful SpectrumReadyToReadCheck.
        /// </summary>
        private Boolean checkReady = false;

        #region 自动监听

        /// <summary>
        /// Background thread running Handler. It is created on demand and reused while still alive.
        /// </summary>
        private System.Threading.Thread spectrumHandler;
        /// <summary>
        /// Loop condition for Handler. startListenSpectrum clears it, and stopListenSpectrum sets
        /// it once the listener list is empty.
        /// </summary>
        private Boolean spectrumHandlerStop = false;

        #endregion
        /// <summary>
        /// Two numbers parsed from the firmware string in the constructor. They decide the
        /// laser-power and power-coefficient encodings, and they stay {0, 0} when the string is too
        /// short or does not split into exactly two parts.
        /// </summary>
        private int[] firmwareVersions = new int[2];
        
        /// <summary>
        /// CCD cooler set point, compared by isCCDTECSuccess. It holds -10 until
        /// setCCDTECTemperature is called.
        /// </summary>
        private float targetTemperature = -10;
        /**
         * constructor
         */
        public Raman(CommandControl Cmd, String[] filed)
        {

            // filed entries 1 to 12 are read below and entry 0 is not. Each entry must parse,
            // because a Convert or Parse failure here throws out of the constructor. The decimal
            // fields use the invariant culture, so they need '.' as the separator.
            cmd = Cmd;

            deviceManufacture = Cmd.deviceManufacture;
            deviceSerial = Cmd.deviceSerial;
            deviceProductType = Cmd.deviceProductType;

            type = DeviceConfig.type_raman;
            index = Convert.ToInt32(filed[1]);
            serialNumber = filed[2];

            excitedWaveLength = Convert.ToInt32(filed[3]);
            numberOfPixels = Convert.ToInt32(filed[4]);
            // Factor between integration time in caller units and the device count:
            // setIntegrationTime multiplies by it and getIntegrationTime divides by it.
            integrationRatio = Double.Parse(filed[5], CultureInfo.InvariantCulture);
            minIntegrationTime = Single.Parse(filed[6], CultureInfo.InvariantCulture);
            maxIntegrationTime = Single.Parse(filed[7], CultureInfo.InvariantCulture);
            minReadDataTime = Single.Parse(filed[8], CultureInfo.InvariantCulture);
            maxIntensity = Convert.ToInt32(filed[9]);

            Vid = Convert.ToInt32(filed[10]);
            Pid = Convert.ToInt32(filed[11]);
            maxLaserPower = Convert.ToInt32(filed[12]);

            // getFirmwareVersion queries the device unless a version is already cached.
            firmwareVersion = getFirmwareVersion();
            isConnected = true;
            // Only the first 11 characters count. Dots are removed and the rest is split on '-'.
            // Example: "2.7.0-1.5.6" becomes "270-156", so firmwareVersions is {270, 156}. A part
            // that is not numeric throws here, because this step is outside the try block below.
            if (firmwareVersion != null && firmwareVersion.Length > 10)
            {
                var firmVersion = firmwareVersion.Substring(0, 11).Replace(".", "");
                if (firmVersion.Contains("-"))
                {
                    string[] firmVersions = firmVersion.Split('-');
                    if (firmVersions.Length == 2)
                    {
                        firmwareVersions[0] = Convert.ToInt32(firmVersions[0]);
                        firmwareVersions[1] = Convert.ToInt32(firmVersions[1]);
                    }
                }
            }


            // Each getter caches its parsed coefficients, so later calls return without USB
            // traffic. isConnected has to be true before this point, because
            // getWavelengthCalicoeff returns its cached value without querying when disconnected.
            try
            {
                getNonLinearCalicoeff();
                getWavelengthCalicoeff();
                getBadPoint();
                getYJCalicoeff();
                getYCaliCoeff();
                getLaserWavelength();

                // If any read above throws, setMBOn is skipped, MBStatus keeps its previous value
                // and the exception is only logged.
                MBStatus = setMBOn();
            }
            catch (Exception ex)
            {
                Utils.logToTxt("setMBOn-error ========== " + ex.Message);
            }

            Utils.log("sn =" + serialNumber + ", setMBOn = " + MBStatus);

        }

        /**
         * 获得仪器的唯一数字标识
         */
        public override Int32 getIndex()
        {
            return index;
        }

        public override void setBKCorrection(bool flag)
        {
            // getSpectrum reads this flag to decide whether to run Utils.removeBaseline.
            isRemoveBaseLine = flag;
        }

        public override String getSerialNumber()
        {
            // Reads the serial from the device on every call. The serialNumber field, which
            // getSingleSpectrum uses to choose its byte layout, is not refreshed here.
            return cmd.ForSerialNumber();
        }

        public override Boolean setSerialNumber(String sn)
        {

            if (sn == null || Equals(sn, ""))
                return false;
            // The packet is 18 bytes: group 6 (write), sub-command 0, then the ASCII bytes of sn,
            // zero-padded to 16. sn must be at most 16 characters, because each character is
            // copied to buf[i + 2]. Non-ASCII characters are encoded as '?'.
            int i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 0;
            Byte[] snbyte = new Byte[16];
            int length = sn.Length;
            snbyte = System.Text.Encoding.ASCII.GetBytes(sn);
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
            {
                // The cached serial changes only after the device accepted the write.
                serialNumber = sn;
                return true;
            }
            else return false;

        }


        public override void setBoxcarWidth(Int32 numberOfPixel)
        {
            // Read by getSpectrum as the window for Utils.smoothWithBoxer.
            BoxcarWidth = numberOfPixel;
        }
        public override void setScansToAverage(Int32 averagetimes)
        {
            // getSpectrum averages only when this value is above 1; 0, 1 or a negative value gives
            // a single scan.
            scansToAverage = averagetimes;
        }

        public override Boolean setLaserCurrent(Int32 current)
        {
            // Clamped to 0..1200 and sent big-endian in bytes 2 and 3. Example: 1000 is sent as 3,
            // 232.
            if (current < 0)
                current = 0;
            else if (current > 1200)
                current = 1200;
            Byte[] buf = new Byte[4];
            buf[0] = 0x04;
            buf[1] = 2;
            buf[2] = Convert.ToByte(current / 256);
            buf[3] = Convert.ToByte(current % 256);
            return cmd.EP1Write(buf,true);
        }
        /**
         * 获得坏点
         */
        public override int[] getBadPoint()
        {
            // After the first successful parse the array is cached, so the device is read only
            // once.
            if (Badpoint != null)
                return Badpoint;
            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 18;
            if(!cmd.EP1Write(buf,true))
                return null;
            Byte[] bads = cmd.EP1Read(true);
            // The reply is decoded as ASCII, trimmed, and reduced to the characters Utils.IsNumber
            // accepts. The digits are then read in groups of four. Example: "01230456" gives [123,
            // 456]. With "012345", ceil(6 / 4) = 2 groups, and the second group takes the 6 % 4 =
            // 2 remaining digits "45", so the result is [123, 45].
            String badpoint1 = System.Text.Encoding.ASCII.GetString(bads);
            var badpoint2 = badpoint1.Trim();
            string badpoint = "";
            foreach (char c in badpoint2)
            {
                if (Utils.IsNumber(c.ToString()))
                    badpoint += c.ToString();
            }
            Utils.log(badpoint);
            int length = (int)Math.Ceiling(badpoint.Length / 4.0);
            // With no digits left, the method returns a one-element array holding 0 without
            // caching it, so the next call asks the device again.
            if (length == 0) { return new int[1]; }
            Badpoint = new int[length];
            for (int i = 0; i < length; i++)
            {
                var temp = "";
                if (badpoint.Length < (i * 4 + 4))
                    temp = badpoint.Substring(i * 4, badpoint.Length % 4);
                else
                    temp = badpoint.Substring(i * 4, 4);
                if (!Equals("0000",temp))
                    Badpoint[i] = int.Parse(temp);
                else 
                    Badpoint[i] = 0;
            }

            return Badpoint;
        }
        
        /**
         * 获得固件版本
         */
        public override String getFirmwareVersion()
        {
            // The constructor fills this cache, and setFirmwareVersion replaces it.
            if (firmwareVersion != null)
                return firmwareVersion;
            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 17;

            if(!cmd.EP1Write(buf ,true))
                return null;
            Byte[] fv = cmd.EP1Read(true);
            // The reply is returned as raw ASCII, with no trimming; the constructor and
            // isSupportedBoarderControl read fixed-length prefixes of it.
            return System.Text.Encoding.ASCII.GetString(fv);
        }

        /**
         * 获得FPGA版本号
         */
        public override String getFpgaVersion()
        {
            // RequestType 0xc0 is a vendor-specific device-to-host request to the device. A failed
            // transfer yields an empty string.
            UsbSetupPacket pkt = new UsbSetupPacket();
            pkt.RequestType = 0xc0;
            pkt.Request = 0xd2;
            pkt.Length = 2;
            pkt.Index = 0; //wIndex
            pkt.Value = 0; //wValue
            int length = 10;
            byte[] activeResult = cmd.GetEP0Data(pkt, length);
            if (activeResult != null)
                return System.Text.Encoding.ASCII.GetString(activeResult);
            return "";
        }


        /**
         * 激发光波长
         */

        public override Boolean setExcitedWaveLength(Int32 excitedWaveLength)
        {
            // Zero is rejected. Other values are sent as two big-endian bytes: 785 becomes 3, 17.
            // Values above 65535 make Convert.ToByte throw OverflowException. The field changes
            // only after a successful write.
            if (excitedWaveLength == 0)
                return false;
            Byte[] buf = new Byte[4];
            buf[0] = 0x06;
            buf[1] = 5;
            buf[2] = Convert.ToByte(excitedWaveLength / 256);
            buf[3] = Convert.ToByte(excitedWaveLength % 256);
            if (cmd.EP1Write(buf,true))
            {
                this.excitedWaveLength = excitedWaveLength;
                return true;
            }
            else
                return false;
        }
        /**
         * 饱和阈值
         */
        public override Int32 getMaxThresholdOfPixels()
        {
            // Set from filed[9] and used by getSpectrum as the saturation threshold.
            return maxIntensity;
        }
        /**
         * 获得非线性等级数
         */
        public override Int32 getNonlinearOrder()
        {
            // Sub-command 14 returns the order as decimal ASCII. -1 is returned both when the
            // write fails and when the reply does not parse.
            Byte[] buf = new Byte[2];
            buf[0] = 0x05;
            buf[1] = 14;
            if (cmd.EP1Write(buf,true))
            {
                try
                {
                    return Convert.ToInt32(System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true)));
                }
                catch
                {
                    return -1;
                }
            }
            return -1;
        }
        public override double[] getPowerCalicoeff()
        {
            // The cache is filled only when the reply matches one of the two formats below.
            if (PowerCalicoeff != null)
                return PowerCalicoeff;
            Byte[] buf = new Byte[2];
            buf[0] = 5;
            buf[1] = 15;
            if (cmd.EP1Write(buf,true))
            {
                try
                {
                    string powerCoeff = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
                    // A reply beginning with "0000" returns four zeros without caching them.
                    if (powerCoeff.Length > 4 && powerCoeff.Substring(0, 4).Equals("0000"))
                        return new double[4];
                    // With firmwareVersions at least {251, 156}, the reply holds four 4-digit
                    // fields: "0028004300660089" gives 28, 43, 66, 89. Otherwise an "A0" prefix is
                    // followed by four 2-digit fields: "A028436689" gives the same values.
                    if (firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156)
                    {
                        PowerCalicoeff = new double[4];
                        PowerCalicoeff[0] = int.Parse(powerCoeff.Substring(0, 4));
                        PowerCalicoeff[1] = int.Parse(powerCoeff.Substring(4, 4));
                        PowerCalicoeff[2] = int.Parse(powerCoeff.Substring(8, 4));
                        PowerCalicoeff[3] = int.Parse(powerCoeff.Substring(12, 4));
                        return PowerCalicoeff;
                    }
                    else if (powerCoeff.StartsWith("A0"))
                    {
                        PowerCalicoeff = new double[4];
                        PowerCalicoeff[0] = int.Parse(powerCoeff.Substring(2, 2));
                        PowerCalicoeff[1] = int.Parse(powerCoeff.Substring(4, 2));
                        PowerCalicoeff[2] = int.Parse(powerCoeff.Substring(6, 2));
                        PowerCalicoeff[3] = int.Parse(powerCoeff.Substring(8, 2));
                        return PowerCalicoeff;
                    }
                }
                catch
                {
                }
            }
            // Used when the write fails, parsing throws, or neither format matches. It is not
            // cached, so each later call queries the device again.
            return new double[] { 28, 43, 66, 89 };
        }
        /**
         * 狭缝
         */
        public override String getSlit()
        {
            // A failed write returns "SLIT25" without caching it. A successful read is cached as
            // raw ASCII. The third packet byte stays 0.
            if (slit != null)
                return slit;
            Byte[] buf = new Byte[3];
            buf[0] = 5;
            buf[1] = 16;
            if(!cmd.EP1Write(buf,true))
                return "SLIT25";
            slit = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            return slit;
        }

        /**
         * AllOff
         */
        public override Boolean setLaserAllOff()
        {
            // Group 0x03 packets carry a state code in byte 2. This one sends 0x00, while
            // setLaserAllOn sends 0x11.
            Byte[] buf = new Byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x00;
            return cmd.EP1Write(buf,true);
        }

        /**
         * AllOn
         */
        public override Boolean setLaserAllOn()
        {
            Byte[] buf = new Byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x11;
            return cmd.EP1Write(buf,true);
        }

        /**
         * 激光器功率
         */
        public override Boolean setLaserPower(Int32 power)
        {
            
            // Negative power is clamped to 0. There is no upper clamp; maxLaserPower only enters
            // the level calculation.
            if (power < 0)
                power = 0;

            Utils.log("firmVersion=" + firmwareVersion + ", " + firmwareVersions[0] + "-" + firmwareVersions[1]);
            byte[] buf = new byte[4];
            buf[0] = 0x04;
            // Firmware major 270 or above is checked first. For it,
            // Utils.calculateLevelByElectricity converts power to a level using the power
            // coefficients and maxLaserPower, and the level is sent with sub-command 6, the same
            // one setLaserPWM uses.
            if (firmwareVersions[0] >= 270)
            {
                double[] powerCoeffs = getPowerCalicoeff();
                int l = Utils.calculateLevelByElectricity(powerCoeffs, power, maxLaserPower);
                Utils.log("PWM-coeff=" + string.Join(",", powerCoeffs) + ", level=" + l);
                buf[1] = 6;
                buf[2] = Convert.ToByte(l / 256);
                buf[3] = Convert.ToByte(l % 256);
            }
            else if (firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156)
            {
                // Firmware with versions at least {251, 156}, but major below 270, gets the raw
                // power, big-endian, with sub-command 1.
                buf[1] = 1;
                buf[2] = Convert.ToByte(power / 256);
                buf[3] = Convert.ToByte(power % 256);
            }

            else
            {
                // Older firmware packs the level into 12 bits across bytes 1 and 2. Example: level
                // 0x123 gives buf[1] = 0x12 and buf[2] = (byte)0x1230 = 0x30, and buf[3] stays 0.
                var level = Utils.calculateLevelByElectricity(getPowerCalicoeff(), power, maxLaserPower);
                buf[1] = (byte)(level >> 4);
                buf[2] = (byte)(level << 4);
            }
            return cmd.EP1Write(buf,true);
        }

        /**
         * 激发力度
         */
        public override Boolean setLaserPWM(Int32 number)
        {
            // Clamped to 0..4800 and sent big-endian with sub-command 6. Example: 4800 is sent as
            // 18, 192.
            if (number < 0)
                number = 0;
            if (number > 4800)
                number = 4800;
            byte[] buf = new byte[4];
            buf[0] = 0x04;
            buf[1] = 0x06;
            buf[2] = Convert.ToByte(number / 256);
            buf[3] = Convert.ToByte(number % 256);
            return cmd.EP1Write(buf,true);
        }

        /**
         * 矫正激发力度
         */
        public override Boolean setLaserPWMCorrect(Int32 number)
        {
            // Same clamp and encoding as setLaserPWM, but with sub-command 5.
            if (number < 0)
                number = 0;
            if (number > 4800)
                number = 4800;
            byte[] buf = new byte[4];
            buf[0] = 0x04;
            buf[1] = 0x05;
            buf[2] = Convert.ToByte(number / 256);
            buf[3] = Convert.ToByte(number % 256);
            return cmd.EP1Write(buf,true);
        }

        /**
         * 激发光占空比
         */
        public override Boolean setLaserPeriod(Int32 Period)
        {
            // Clamped to 0..10000. Example: 10000 is sent as 39, 16.
            if (Period < 0)
                Period = 0;
            else if (Period > 10000)
                Period = 10000;
            Byte[] buf = new Byte[4];
            buf[0] = 0x04;
            buf[1] = 3;
            buf[2] = Convert.ToByte(Period / 256);
            buf[3] = Convert.ToByte(Period % 256);
            return cmd.EP1Write(buf,true);
        }

        /**
         * 设置积分时间
         */
        public override Boolean setIntegrationTime(double time)
        {
            // Only the lower bound is enforced; maxIntegrationTime is not checked. integrationTime
            // is updated before the write, so it changes even when the write fails.
            if (time < minIntegrationTime)
                time = minIntegrationTime;

            integrationTime = time;
            Utils.log("time =" + time + ", integrationRatio=" + integrationRatio);
            // Sent as a 4-byte big-endian count. Example: time 100 with integrationRatio 1000
            // gives 100000, sent as 0, 1, 134, 160.
            var itime = Convert.ToInt32(time * integrationRatio);
            Byte[] buf = new Byte[5];
            buf[0] = 0x02;
            buf[1] = Convert.ToByte((itime/ 256 / 256 / 256) % 256);
            buf[2] = Convert.ToByte((itime / 256 / 256) % 256);
            buf[3] = Convert.ToByte((itime / 256) % 256);
            buf[4] = Convert.ToByte((itime) % 256);

            return cmd.EP1Write(buf,true);
        }

        /**
         *为了解决蒸发HIN0101不灵敏bug，需要在其他地方复位积分时间
         */
        Boolean setIntegrationTimeNoSleep(double time)
        {
            // Builds the same packet as setIntegrationTime but passes false to EP1Write, and it
            // does not log. getResetSpectrum calls it.
            if (time < minIntegrationTime)
                time = minIntegrationTime;

            integrationTime = time;
            var itime = Convert.ToInt32(time * integrationRatio);
            Byte[] buf = new Byte[5];
            buf[0] = 0x02;
            buf[1] = Convert.ToByte((itime / 256 / 256 / 256) % 256);
            buf[2] = Convert.ToByte((itime / 256 / 256) % 256);
            buf[3] = Convert.ToByte((itime / 256) % 256);
            buf[4] = Convert.ToByte((itime) % 256);

            return cmd.EP1Write(buf,false);
        }

        /**
         * 获得积分时间
         */
        public override double getIntegrationTime()
        {
            // Request 0xd3. The first four reply bytes form a big-endian count, which is divided
            // by integrationRatio and also stored in integrationTime. Example: 0, 1, 134, 160 with
            // ratio 1000 gives 100. A failed transfer returns -1 and leaves the field unchanged.
            UsbSetupPacket pkt = new UsbSetupPacket();
            pkt.RequestType = 0xc0;
            pkt.Request = 0xd3;
            pkt.Length = 2;
            pkt.Index = 0; //wIndex
            pkt.Value = 0; //wValue
            int length = 10;
            byte[] activeResult = cmd.GetEP0Data(pkt, length);
            if (activeResult != null)
            {
                Int32 itime = ((activeResult[0] & 0xFF) << 24) | ((activeResult[1] & 0xFF) << 16) | ((activeResult[2] & 0xFF) << 8) | (activeResult[3] & 0xFF);
                integrationTime = itime / integrationRatio;
                return integrationTime;
            }
            else
                return -1;
        }

        /**
         * 获取光谱
         */
        Byte[] getSingleSpectrumRaw(int length)
        {
            // The single-byte 0x09 command starts the transfer, and then length bytes are read
            // from endpoint 2. If the write fails, null is returned without reading.
            Byte[] buf = new byte[1];
            buf[0] = 0x09;
            if(!cmd.EP1Write(buf,false))
            {
                Terra.utils.Utils.log("send 09 failed");
                return null;
            }
            Byte[] spectrumRaw = cmd.EP2Read(length);

            return spectrumRaw;
        }
        public override double[] getWavelengths()
        {
            // The cache is used only when non-empty; setWavelengthCalicoeff and setYJCalicoeff
            // clear it.
            if (waveLength != null && waveLength.Length != 0)
                return waveLength;
            var calicoeff = getWavelengthCalicoeff();
            if (calicoeff == null && Utils.checkCoeffs(calicoeff))
                return null;
            // Each pixel index is mapped through Utils.getWavelengthFromWavelengthCaliCoeff with
            // the four coefficients.
            int pixels = getNumberOfPixels();
            double[] wavelengths = new double[pixels];
            for (int i = 0; i < pixels; i++)
                wavelengths[i] = Utils.getWavelengthFromWavelengthCaliCoeff(i, calicoeff);
            waveLength = wavelengths;
            return wavelengths;
        }

        public override double[] getWavenumbers()
        {
            // Cached after the first computation; the wavelength and YJ coefficient setters clear
            // it.
            if (waveNumber != null)
                return waveNumber;
            //判断YJCality有效性，若无效，则直接通过波长计算
            if (YJCalicoeff != null && Utils.checkCoeffs(YJCalicoeff))
            {
                // When the YJ coefficients pass Utils.checkCoeffs, the same polynomial helper maps
                // each pixel index straight to a Raman shift, rounded to two decimals.
                var pixels = getNumberOfPixels();
                var shifts = new double[pixels];
                for (int i = 0; i < pixels; i++)
                    shifts[i] = Math.Round(Utils.getWavelengthFromWavelengthCaliCoeff(i, YJCalicoeff)*100)/100;
                waveNumber = shifts;
                Terra.utils.Utils.logToTxt("YJCalicoeff = " + string.Join( ",",YJCalicoeff ) + ", wm = " + shifts[0] + " ~ " + shifts[shifts.Length-1]);
                return shifts;
            }

            //若其他激发波长，则通过公式转换
            double[] wavelengths = getWavelengths();
            // Otherwise the shift in cm⁻¹ is 1e7/λex − 1e7/λ with wavelengths in nm, rounded to
            // two decimals, and a zero wavelength gives 0. Example: excitation 785 and λ 800 give
            // 12738.85 − 12500 = 238.85.
            double[] wavenumbers = new double[wavelengths.Length];
            // A zero excitation is replaced by 785 and written back to the field.
            if (excitedWaveLength == 0) excitedWaveLength = 785;  //safety net
            Utils.logToTxt("excitedWaveLength = " + excitedWaveLength + ", wl = " + wavelengths[0] + " ~ " + wavelengths[wavelengths.Length - 1]);
            for (int i = 0; i < wavelengths.Length; i++)
                wavenumbers[i] = wavelengths[i] == 0 ? 0 : Math.Round((10000000.0 / excitedWaveLength - 10000000 / wavelengths[i]) * 100) / 100;
            waveNumber = wavenumbers;
            return wavenumbers;
        }
        public override Boolean checkReadyForSpectrum()
        {
            if (isDetecting)
                return checkReady;
            else
                return SpectrumReadyToReadCheck();
        }
        Boolean SpectrumReadyToReadCheck()
        {
            // Request 0xdd returns one status byte; 0x11 means a spectrum is ready to read.
            UsbSetupPacket pkt = new UsbSetupPacket();
            pkt.RequestType = 0xc0;
            pkt.Request = 0xdd;
            pkt.Length = 2;
            pkt.Index = 0; //wIndex
            pkt.Value = 0; //wValue
            int length = 1;
            byte[] activeResult = cmd.GetEP0Data(pkt, length);
            if (activeResult==null)
            {
                // A failed control transfer reports not ready, so the caller keeps polling; a
                // pending stop request stays.
                return false;
            }
            checkReady = activeResult != null && activeResult[0] == 0x11;
            return checkReady;
        }

        private double[] getSingleSpectrum()
        {
            // A stop requested before this call is discarded, so only a stop raised while waiting
            // cancels the acquisition.
            stopSpectrumFlag = false;
            int length = getNumberOfPixels();
            int cyclecount = 0;     //查询次数
            
            //设定超时值,积分时间2倍
            int timeout = (int)(integrationTime * 2);
            
            // Long integrations poll every 10 ms and short ones every 1 ms. Example:
            // integrationTime 150 gives 15, so 10 ms; integrationTime 50 gives 5, so 1 ms.
            int waitingCycle = (int)integrationTime / 10;
            waitingCycle = waitingCycle >= 10 ? 10 : 1;
            while (!SpectrumReadyToReadCheck())
            {
                if (stopSpectrumFlag)
                {
                    stopSpectrumFlag = false;
                    return null;
                }
                // Sleeping and the timeout apply only in free-run mode with integrationTime above
                // 1. Otherwise the loop polls without pause until the device is ready or a stop is
                // requested.
                if (this.isFreeRunForTriggerMode && integrationTime>1)
                {
                    if (cyclecount > timeout)
                    {
                        Utils.logToTxt("getSpectrum timeout = " + cyclecount + ", integrationTime = " + integrationTime);
                        return null;
                    }
                    cyclecount += waitingCycle;
                    System.Threading.Thread.Sleep(waitingCycle);
                }
            }

            double[] ret = new double[length];
            
            // Expected raw size is 4096 bytes for up to 2048 pixels and 8192 bytes above that.
            // HINN and HIN2 serials request exactly two bytes per pixel.
            var expectedLength = length <= 2048?4096:8192;
            if (serialNumber.Contains("HINN") || serialNumber.Contains("HIN2"))
             expectedLength = length * 2;
            Byte[] spectrumRaw = getSingleSpectrumRaw(expectedLength);
            
            if (spectrumRaw == null)//很稀有的情况
                return null;
            //字节串拼接
            if (serialNumber.Contains("BAAP") || serialNumber.Contains("HINN"))
            {
                for (int i = 0; i < length; i += 2)
                {
                    if (i + 1 < length)
                    {
                        int j = i + 1;
                        ret[i] = Convert.ToDouble(spectrumRaw[j * 2]) + Convert.ToDouble(256 * spectrumRaw[j * 2 + 1]);
                        ret[j] = Convert.ToDouble(spectrumRaw[i * 2]) + Convert.ToDouble(256 * spectrumRaw[i * 2 + 1]);

                    }
                    else
                        ret[i] = Convert.ToDouble(spectrumRaw[i * 2]) + Convert.ToDouble(256 * spectrumRaw[i * 2 + 1]);

                }

            }
            else
            {
                for (int i = 0; i < length; i++)
                {
                    ret[i] = Convert.ToDouble(spectrumRaw[i * 2]) + Convert.ToDouble(256 * spectrumRaw[i * 2 + 1]);
                }
                
            }

            // Pixel order is reversed for these serial families, and for B7BP when firmware major
            // is 300 or above.
            if (serialNumber.Contains("HINA") || serialNumber.Contains("BAAP") || serialNumber.Contains("HINN") || (serialNumber.Contains("B7BP")&&firmwareVersions[0]>=300))
            {
                double[] retNew = new double[ret.Length];
                for (int i = ret.Length - 1, j = 0; i >= 0; i--, j++)
                {
                    retNew[j] = ret[i];
                }
                ret = retNew;
            }

            // A set reverseSpectrum flag reverses the array again; combined with the serial-based
            // reversal above, the two flips cancel out.
            if (reverseSpectrum)
            {
                var retNew = new double[ret.Length];
                for (int i = ret.Length - 1, j = 0; i >= 0; i--, j++)
                {
                    retNew[j] = ret[i];
                }
                ret = retNew;
            }
            return ret;
        }

        /*
         * 开始侦听光谱数据。如果已经有侦听者在了，则不开新线程，复用旧线程
         * #param ls 侦听者
         */
        public override void startListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            // A new thread is created only when none exists or the old one has finished. Clearing
            // the stop flag before the IsAlive check lets a thread that is still finishing its
            // last read carry on instead of exiting.
            listenSpectrums.Add(ls);
            if (spectrumHandler == null || !spectrumHandler.IsAlive)
            {
                spectrumHandler = new System.Threading.Thread(Handler);
                spectrumHandler.IsBackground = true;
            }
            spectrumHandlerStop = false;
            if (!spectrumHandler.IsAlive)
                spectrumHandler.Start();
        }

        /*
         * 当没有侦听者的时候终止侦听
         * #param ls 侦听者
         */
        public override void stopListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            listenSpectrums.Remove(ls);
            Utils.log("listenSpectrums.Count = " + listenSpectrums.Count);
            //当没有侦听者的时候终止侦听
            if (listenSpectrums.Count == 0)
            {
                // With no listeners left the flag is set, so the loop ends after its current read.
                spectrumHandlerStop = true;
            }
        }

        /*
         * 线程控制
         */
        private void Handler()
        {
            while (!spectrumHandlerStop)
            {
                // The loop does not sleep; it is paced by the waiting inside getSingleSpectrum. A
                // null spectrum from a stop, timeout or failed read is passed to the listeners as
                // it is.
                double[] s = getSpectrum();
                foreach (DeviceWrapper.ListenSpectrum ls in listenSpectrums)
                {
                    ls.OnListenSpectrum(getIndex(), s);
                }
            }
        }

        /*
        * 获取光谱
        */
        public override double[] getSpectrum()
        {
            // The flag starts out valid. It is cleared when acquisition returns null or when every
            // processed pixel is zero.
            spectrumvalid_flag = true;
            isDetecting = true;
            int numberOfPixel = getNumberOfPixels();
            List<double[]> list = new List<double[]>();
            double[] tmp;
            double[] spectrum;
            
            // Collects scansToAverage spectra, and a single null aborts the whole call with null.
            // Each pixel's mean is then rounded. Example: 100, 101 and 103 average to 101.33,
            // which becomes 101.
            if (scansToAverage > 1)
            {
                list.Clear();
                while (list.Count < scansToAverage)
                {
                    tmp = getSingleSpectrum();

                    
                    if (tmp == null)
                    {
                        spectrumvalid_flag = false;
                        isDetecting = false;
                        return null;
                    }
                    list.Add(tmp);
                }
                //求平均

                double[] ret = new double[numberOfPixel];
                int length = list.Count;
                for (int j = 0; j < numberOfPixel; j++)
                {
                    double total = 0;
                    for (int i = 0; i < length; i++)
                        total += list[i][j];
                    ret[j] = Math.Round(total / length);
                }
                spectrum = ret;
            }
            else
            {
                spectrum = getSingleSpectrum();
            }

            if (spectrum == null)
            {
                spectrumvalid_flag = false;
                isDetecting = false;
                return null;
            } 

            // Correction order: bad points are removed, saturation is tested against maxIntensity,
            // nonlinear correction runs in place (only when isNonlinear is set and coefficients
            // are loaded), then the optional baseline removal, boxcar smoothing, and rounding to
            // integers.
            if (Badpoint == null)
                Badpoint = getBadPoint();
            Utils.removeBadPoint(spectrum, Badpoint);

            // Tested after bad-point removal but before any other correction changes the values.
            isSaturated = Utils.isSaturated(spectrum, maxIntensity);

            if (NonlinearCoeff != null && isNonlinear)
                wrench.MathWrapper.iNLCorrect(spectrum, NonlinearCoeff);

            if (isRemoveBaseLine)
                spectrum = Utils.removeBaseline(spectrum);

            spectrum = Utils.smoothWithBoxer(spectrum, BoxcarWidth);

            // Convert.ToInt32 rounds halves to the even integer. An all-zero result is still
            // returned but marked invalid.
            bool flag = true;
            for (var j = 0; j < spectrum.Length; j++)
            {
                spectrum[j] = Convert.ToInt32(spectrum[j]);
                if (flag && spectrum[j] != 0)
                    flag = false;
            }
            if (flag)
                spectrumvalid_flag = false;

            isDetecting = false;
            return spectrum;
        }
        /*
         * 去平滑
         */
        public override double[] getSpectrum(bool isFlu, bool isSmooth)
        {
            // Optional steps run after the full getSpectrum pipeline: fluorescence removal with
            // parameter 15, then wavelet smoothing into a new array.
            double[] data = getSpectrum();
            if (data == null)
                return null;

            if (isFlu)
            {
                data = wrench.MathWrapper.removeFluorescence(data, 15);
                
            }
            if (isSmooth)
            {
                double[] output = new double[data.Length];
                try
                {
                    //wavelet-smoothing.c
                    WaveletSmooth.smooth(data, output, data.Length);
                }
                catch (Exception)
                {
                    // If smoothing throws, the data stay unsmoothed.
                    output = data;
                }
                data = output;
            }

            return data;
        }
        /**
         * 获得reset光谱
         */
        public override double[] getResetSpectrum()
        {
            // Resends the cached integrationTime through the no-sleep variant before acquiring;
            // the value is not read back from the device.
            setIntegrationTimeNoSleep(this.integrationTime);
            return getSpectrum();
        }

        #region 残留

        /**
         * 设置YBinning
         */
        public override void setYBinning(Int32 binValue)
        {
        }

        #endregion

        /**
         * 设置产品固件版本
         */
        public override Boolean setFirmwareVersion(String FirmwareVersion)
        {
            // Uses the same 18-byte layout as setSerialNumber, with sub-command 17. Only the
            // cached string is replaced; firmwareVersions is not reparsed, so the encoding choices
            // keep the values from construction.
            var i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 17;
            Byte[] snbyte = new Byte[16];
            var length = FirmwareVersion.Length;
            snbyte = System.Text.Encoding.ASCII.GetBytes(FirmwareVersion);
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
            {
                firmwareVersion = FirmwareVersion;
                return true;
            }
            else return false;
        }

        /**
        * 获得WavelengthCalicoeff
        */
        public override double[] getWavelengthCalicoeff()
        {
            // Returns the cache, or null, without USB traffic when the coefficients are cached or
            // the device is disconnected. Four values are read with sub-commands 1 to 4.
            if (WavelengthCalicoeff!=null || !isConnected)
                return WavelengthCalicoeff;
            var buf = new byte[2];
            string[] WavelengthCalicoeffstring = new string[4];
            buf[0] = 5;
            buf[1] = 1;
            if(!cmd.EP1Write(buf,true))
                return null;
            // Each reply is parsed with the invariant culture. A write failure or parse error
            // returns null and caches nothing, so the next call retries.
            WavelengthCalicoeffstring[0] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 2;
            if (!cmd.EP1Write(buf, true))
                return null;
            WavelengthCalicoeffstring[1] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 3;
            if (!cmd.EP1Write(buf, true))
                return null;
            WavelengthCalicoeffstring[2] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 4;
            if (!cmd.EP1Write(buf, true))
                return null;
            WavelengthCalicoeffstring[3] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            for (int i = 0; i < 4; i++)
                if (WavelengthCalicoeffstring[i] == null)
                    return null;
            try 
            {
                Utils.logToTxt(serialNumber + ": WavelengthCalicoeff=" + string.Join(",", WavelengthCalicoeffstring));
                var calicoeff = new double[WavelengthCalicoeffstring.Length];
                for (int i = 0; i < WavelengthCalicoeffstring.Length; i++)
                    calicoeff[i] = Convert.ToDouble(WavelengthCalicoeffstring[i], CultureInfo.InvariantCulture);
                WavelengthCalicoeff = calicoeff;              
                return WavelengthCalicoeff;
            }
            catch {
                return null;
            }
        }
        /**
         * 获得YJCalicoeff
         */
        public override double[] getYJCalicoeff()
        {
            // Five values are read with sub-commands 27 to 31.
            if (YJCalicoeff != null)
                return YJCalicoeff;
            var length = 5;
            string[] YJCalicoeffstring = new string[length];
            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 27;
            if (!cmd.EP1Write(buf,true))
                return null;
            YJCalicoeffstring[0] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 28;
            if(!cmd.EP1Write(buf,true))return null;
            YJCalicoeffstring[1] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 29;
            if(!cmd.EP1Write(buf,true))return null;
            YJCalicoeffstring[2] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 30;
            if(!cmd.EP1Write(buf,true))return null;
            YJCalicoeffstring[3] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 31;
            if(!cmd.EP1Write(buf,true))return null;
            YJCalicoeffstring[4] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            try
            {
                Utils.log("YJCalicoeff=" + string.Join(",", YJCalicoeffstring));
                var calicoeff = new double[length];
                int zeroCount = 0;
                for (int i = 0; i < YJCalicoeffstring.Length; i++)
                {
                    if (YJCalicoeffstring[i] == null)
                        return null;   
                    calicoeff[i] = Convert.ToDouble(YJCalicoeffstring[i], CultureInfo.InvariantCulture);
                    // More than one zero coefficient makes the set invalid: null is returned and
                    // nothing is cached, and getWavenumbers then falls back to the wavelength
                    // formula.
                    if (calicoeff[i] == 0)
                        zeroCount++;
                    
                }
                if (zeroCount > 1)
                    return null;
                YJCalicoeff = calicoeff;
                return YJCalicoeff;
            }
            catch
            {
                return null;
            }            
        }

        /**
       * 获得NonLinearCalicoeff
       */
        public override double[] getNonLinearCalicoeff()
        {
            // Returns the cached values, logging them on each call.
            if (NonlinearCoeff != null)
            {
                Utils.log("NonLinearCalicoeff=" + string.Join(",", NonlinearCoeff));
                return NonlinearCoeff;
            }
            // Eight values are read with sub-commands 6 to 13. The order lives separately at
            // sub-command 14, read by getNonlinearOrder.
            string[] nonLinearCoeffstring = new string[8];

            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 6;
            if(!cmd.EP1Write(buf,true))
                return null;
            nonLinearCoeffstring[0] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 7;
            if (!cmd.EP1Write(buf, true))
                return null;
            nonLinearCoeffstring[1] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 8;
            if (!cmd.EP1Write(buf, true))
                return null;
            nonLinearCoeffstring[2] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 9;
            if (!cmd.EP1Write(buf, true))
                return null;
            nonLinearCoeffstring[3] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 10;
            if (!cmd.EP1Write(buf, true))
                return null;
            nonLinearCoeffstring[4] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 11;
            if(!cmd.EP1Write(buf,true))return null;
            nonLinearCoeffstring[5] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 12;
            if (!cmd.EP1Write(buf, true))
                return null;
            nonLinearCoeffstring[6] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 13;
            if (!cmd.EP1Write(buf, true))
                return null;
            nonLinearCoeffstring[7] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));

            try
            {
                Utils.log("NonLinearCalicoeff=" + string.Join(",", nonLinearCoeffstring));
                var calicoeff = new double[8];
                for (int i = 0; i < nonLinearCoeffstring.Length; i++)
                {
                    if (nonLinearCoeffstring[i] == null)
                        return null;
                    calicoeff[i] = double.Parse(nonLinearCoeffstring[i], CultureInfo.InvariantCulture);
                }
                NonlinearCoeff = calicoeff;
                return NonlinearCoeff;
            }
            catch
            {
                return null;
            }
        }
        /**
        * 获得YCalicoeff
        */
        public override double[] getYCaliCoeff()
        {
            // Six values are read with sub-commands 21 to 26, and any failure returns null without
            // caching.
            if (YCalicoeff != null)
                return YCalicoeff;
            string[] YCalicoeffstring = new string[6];

            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 21;
            if (!cmd.EP1Write(buf, true))
                return null;
            YCalicoeffstring[0] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 22;
            if (!cmd.EP1Write(buf, true))
                return null;
            YCalicoeffstring[1] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 23;
            if (!cmd.EP1Write(buf, true))
                return null;
            YCalicoeffstring[2] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 24;
            if (!cmd.EP1Write(buf, true))
                return null;
            YCalicoeffstring[3] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 25;
            if (!cmd.EP1Write(buf, true))
                return null;
            YCalicoeffstring[4] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            buf[0] = 5;
            buf[1] = 26;
            if (!cmd.EP1Write(buf, true))
                return null;
            YCalicoeffstring[5] = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));

            try
            {
                Utils.log("YCalicoeff==" + string.Join(",", YCalicoeffstring));
                var calicoeff = new double[6];
                for (int i = 0; i < YCalicoeffstring.Length; i++)
                {
                    if (YCalicoeffstring[i] == null)
                        return null;
                    calicoeff[i] = double.Parse(YCalicoeffstring[i], CultureInfo.InvariantCulture);
                }
                YCalicoeff = calicoeff;
                return YCalicoeff;
            }
            catch
            {
                return null;
            }
        }
        /**
         * 设置slit
         */
        public override Boolean setSlit(String slit)
        {
            // Same 18-byte string layout with sub-command 16. The cached slit changes only after a
            // successful write.
            var i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 16;
            Byte[] snbyte = new Byte[16];
            var length = slit.Length;
            snbyte = System.Text.Encoding.ASCII.GetBytes(slit);
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
            {
                this.slit = slit;
                return true;
            }
            else return false;
        }
        /**
        * 设置LaserWavelength
        */
        public override Boolean setLaserWavelength(String Laserwavelength)
        {
            // Sends the wavelength as ASCII with sub-command 5, which setExcitedWaveLength also
            // uses with two binary bytes. After a successful write the string is converted to int,
            // so a non-numeric string throws after the device has already accepted it.
            if (Laserwavelength == null || Laserwavelength.Contains('*'))
                return false;
            var i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 5;
            Byte[] snbyte = new Byte[16];
            snbyte = System.Text.Encoding.ASCII.GetBytes(Laserwavelength);
            var length = Laserwavelength.Length;
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
            {
                excitedWaveLength = Convert.ToInt32(Laserwavelength);
                // A zero wavelength is replaced by 785.
                if (excitedWaveLength == 0)
                    excitedWaveLength = 785;
                return true;
            }
            else return false;
        }
        /*
        * 得到LaserWavelength
         */
        public override int getLaserWavelength()
        {
            // The reply may be a number or a number followed by commas, and only the first field
            // is parsed. On write or parse failure the current field value is returned. A parsed 0
            // is returned as 0 but stored as 785.
            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 5;
            if (!cmd.EP1Write(buf, true))
                return excitedWaveLength;
            string reply = System.Text.Encoding.ASCII.GetString(cmd.EP1Read(true));
            int result = excitedWaveLength;
            try
            {
                if (reply.Contains(','))
                    result = int.Parse(reply.Split(',')[0]);
                else result = int.Parse(reply);
                excitedWaveLength = result == 0 ? 785 : result;
            }
            catch
            {
                
            }
            return result;
        }
        /**
         * 设置非线性校正系数
         */
        public override Boolean setNonLinearCalicoeff(String[] NonLinearCalicoeff)
        {
            // Entries are sent as ASCII without Utils.formatLength, and each must fit in 16 bytes.
            // Example with 8 entries where entry 3 is "*": sub-commands 6, 7, 8 and 10 to 13 are
            // written, i ends at 7, and the method returns false.
            var i = 0;
            byte[] buf = new byte[18];
            byte[] buf2 = new byte[16];
            buf[0] = 6;
            buf[1] = 6;
            // Each entry has its own sub-command, starting at 6. Entries that are null, empty or
            // contain '*' are skipped and keep their sub-command.
            for (int j = 0; j < NonLinearCalicoeff.Length; j++, buf[1]++)
                if (NonLinearCalicoeff[j] != null && NonLinearCalicoeff[j].Length != 0 && !NonLinearCalicoeff[j].Contains('*'))
                {
                    var k = 0;
                    buf2 = System.Text.Encoding.ASCII.GetBytes(NonLinearCalicoeff[j]);
                    var length = buf2.Length;
                    for (k = 0; k < length; k++)
                        buf[k + 2] = buf2[k];
                    k = k + 2;
                    for (; k < 18; k++)
                        buf[k] = 0x00;
                    if (cmd.EP1Write(buf,true))
                        i++;
                }
            // Local coefficients are updated only if every entry was written.
            if (i == NonLinearCalicoeff.Length)
            {
                // The cache takes the original strings, parsed with the invariant culture. A
                // string that fails to parse throws after every write has already gone out.
                NonlinearCoeff = new double[i];
                for (int j = 0; j < i; j++)
                    NonlinearCoeff[j] = double.Parse(NonLinearCalicoeff[j], CultureInfo.InvariantCulture);
                return true;
            }
            else
                return false;
        }
        /**
        * 设置YCalicoeff
        */
        public override Boolean setYCaliCoeff(String[] YCaliCoeff)
        {
            // Sub-commands start at 21. Each entry goes through Utils.formatLength before
            // encoding, while the cache parses the unformatted string.
            var i = 0;
            byte[] buf = new byte[18];
            byte[] buf2 = new byte[16];
            Utils.log("YCalicoeff===" + string.Join(",", YCaliCoeff));
            buf[0] = 6;
            buf[1] = 21;
            for (int j = 0; j < YCaliCoeff.Length; j++, buf[1]++)
                if (YCaliCoeff[j] != null && YCaliCoeff[j].Length != 0 && !YCaliCoeff[j].Contains('*'))
                {
                    var k = 0;
                    buf2 = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(YCaliCoeff[j]));
                    var length = buf2.Length;
                    for (k = 0; k < length; k++)
                        buf[k + 2] = buf2[k];
                    k = k + 2;
                    for (; k < 18; k++)
                        buf[k] = 0x00;
                    if (cmd.EP1Write(buf,true))
                        i++;
                    Utils.log("YCalicoeff=order==" + buf[1]);
                }
            if (i == YCaliCoeff.Length)
            {
                YCalicoeff = new double[i];
                for (int j = 0; j < i; j++)
                    YCalicoeff[j] = double.Parse(YCaliCoeff[j], CultureInfo.InvariantCulture);
                Utils.log("YCalicoeff===" + string.Join(",", YCalicoeff));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same scheme starting at sub-command 1. On full success both derived axes are cleared and
        /// rebuilt at once, so later getWavelengths and getWavenumbers calls use the new
        /// coefficients.
        /// </summary>
        public override Boolean setWavelengthCalicoeff(String[] WavelengthCalicoeff)
        {
            var i = 0;
            byte[] buf = new byte[18];
            byte[] buf2 = new byte[16];
            buf[0] = 6;
            buf[1] = 1;
            for (int j = 0; j < WavelengthCalicoeff.Length; j++, buf[1]++)
                if (WavelengthCalicoeff[j] != null && WavelengthCalicoeff[j].Length != 0 && !WavelengthCalicoeff[j].Contains('*'))
                {
                    var k = 0;
                    buf2 = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(WavelengthCalicoeff[j]));
                    var length = buf2.Length;
                    for (k = 0; k < length; k++)
                        buf[k + 2] = buf2[k];
                    k = k + 2;
                    for (; k < 18; k++)
                        buf[k] = 0x00;
                    if (cmd.EP1Write(buf,true))
                        i++;
                }
            if (i == WavelengthCalicoeff.Length)
            {
                this.WavelengthCalicoeff = new double[i];
                for (int j = 0; j < i; j++)
                    this.WavelengthCalicoeff[j] = double.Parse(WavelengthCalicoeff[j], CultureInfo.InvariantCulture);
                waveLength = null;
                waveNumber = null;
                getWavelengths();
                getWavenumbers();
                return true;
            }
            else
                return false;
        }

        /**
        * 设置YJ Calicoeff
        */
        public override Boolean setYJCalicoeff(String[] yjCoeff)
        {
            // Same scheme starting at sub-command 27. The cache always has five slots, so fewer
            // entries leave the trailing slots at 0, which counts toward the more-than-one-zero
            // check in getYJCalicoeff.
            var i = 0;
            byte[] buf = new byte[18];
            byte[] buf2 = new byte[16];
            buf[0] = 6;
            buf[1] = 27;
            Utils.log("setYJCalicoeff = " + string.Join(",", yjCoeff));
            for (int j = 0; j < yjCoeff.Length; j++, buf[1]++)
            {
                if (yjCoeff[j] != null && yjCoeff[j].Length != 0 && !yjCoeff[j].Contains('*'))
                {
                    var k = 0;
                    buf2 = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(yjCoeff[j]));
                    var length = buf2.Length;
                    for (k = 0; k < length; k++)
                        buf[k + 2] = buf2[k];
                    k = k + 2;
                    for (; k < 18; k++)
                        buf[k] = 0x00;
                    if (cmd.EP1Write(buf, true))
                        i++;
                }
            }
            Utils.log("setYJCalicoeff = " + i);
            if (i == yjCoeff.Length)
            {
                YJCalicoeff = new double[5];
                for (int j = 0; j < i; j++)
                    YJCalicoeff[j] = double.Parse(yjCoeff[j], CultureInfo.InvariantCulture);
                waveLength = null;
                waveNumber = null;
                getWavelengths();
                getWavenumbers();
                return true;
            }
            else
                return false;
        }


        /**
         * 设置非线性阶级数
         */
        public override Boolean setNonlinearOrder(String NonlinearOrder)
        {
            // Writes the order with sub-command 14 after Utils.formatLength. No local state
            // changes; getNonlinearOrder reads it back from the device.
            var i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 14;
            Byte[] snbyte = new Byte[16];
            snbyte = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(NonlinearOrder));
            var length = snbyte.Length;
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        /**
        * 设置坏点
        */
        public override Boolean setBadPoint(String BadPoint)
        {
            // "0" is widened to "0000" so that it reads back as a single zero group.
            if (Equals("0",BadPoint))
                BadPoint = "0000";
            var i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 18;
            Byte[] snbyte = new Byte[16];
            snbyte = System.Text.Encoding.ASCII.GetBytes(BadPoint);
            var length = snbyte.Length;
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
            {
                // Split into groups of four like getBadPoint, but without filtering out
                // non-digits, so a non-digit here throws after the write. Example: "01230456"
                // gives [123, 456].
                var count = (int)Math.Ceiling(BadPoint.Length / 4.0);
                int[] bad = new int[count];
                for (i = 0; i < count; i++)
                {
                    var temp = "";
                    if (BadPoint.Length < (i * 4 + 4))
                        temp = BadPoint.Substring(i * 4, BadPoint.Length % 4);
                    else
                        temp = BadPoint.Substring(i * 4, 4);
                    bad[i] = int.Parse(temp);
                }
                Badpoint = bad;
                return true;
            }
            else return false;
        }
        /**
         * 设置激发光功率的线性校正参数
         */
        public override Boolean setPowerCalicoeff(String PowerCalicoeff)
        {
            var i = 0;
            byte[] buf = new byte[18];
            buf[0] = 6;
            buf[1] = 15;
            Byte[] snbyte = new Byte[16];
            // The firmware test matches the one used by getPowerCalicoeff, so "0" becomes the
            // all-zero string of whichever format this device reads back.
            bool isNew = firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156;
            if (Equals("0",PowerCalicoeff))
                PowerCalicoeff = isNew ? "0000000000000000" : "A000000000";
            snbyte = System.Text.Encoding.ASCII.GetBytes(PowerCalicoeff);
            var length = snbyte.Length;
            for (i = 0; i < length; i++)
                buf[i + 2] = snbyte[i];
            i = i + 2;
            for (; i < 18; i++)
                buf[i] = 0x00;
            if (cmd.EP1Write(buf,true))
            {
                // The cache is replaced only when the string matches the format length. Otherwise
                // the cache is left as it was, yet true is still returned because the write
                // succeeded.
                if (isNew)
                {
                    if (PowerCalicoeff.Length >= 16)
                    {
                        this.PowerCalicoeff = new double[4];
                        this.PowerCalicoeff[0] = int.Parse(PowerCalicoeff.Substring(0, 4));
                        this.PowerCalicoeff[1] = int.Parse(PowerCalicoeff.Substring(4, 4));
                        this.PowerCalicoeff[2] = int.Parse(PowerCalicoeff.Substring(8, 4));
                        this.PowerCalicoeff[3] = int.Parse(PowerCalicoeff.Substring(12, 4));
                    }
                }
                else if (PowerCalicoeff.StartsWith("A0") && PowerCalicoeff.Length >= 10)
                {
                    this.PowerCalicoeff = new double[4];
                    this.PowerCalicoeff[0] = int.Parse(PowerCalicoeff.Substring(2, 2));
                    this.PowerCalicoeff[1] = int.Parse(PowerCalicoeff.Substring(4, 2));
                    this.PowerCalicoeff[2] = int.Parse(PowerCalicoeff.Substring(6, 2));
                    this.PowerCalicoeff[3] = int.Parse(PowerCalicoeff.Substring(8, 2));
                }
                return true;
            }
            else return false;
        }

        /**
        * 打开LDpower
        */
        public override Boolean setLDOn()
        {
            // In the paired group 0x03 commands below, byte 2 ends in 1 to switch on and 0 to
            // switch off: 0x31/0x30 here, 0x21/0x20 for laser power, and 0x41/0x40 for the TEC.
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x31;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        /**
        * 关闭LDpower
        */
        public override Boolean setLDOff()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x30;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }
        /**
        * 打开激光器功率
        */
        public override Boolean setLaserPowerOn()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x21;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        /**
        * 关闭激光器功率
        */
        public override Boolean setLaserPowerOff()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x20;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        /**
        * 打开TEC
        */
        public override Boolean setTECOn()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x41;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        /**
        * 关闭TEC
        */
        public override Boolean setTECOff()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x40;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        /**
        * 读取激光器状态
        */
        public override byte[] readLaserState()
        {
            // Sub-command 19. The reply is returned raw, without interpretation.
            var buf = new byte[2];
            buf[0] = 5;
            buf[1] = 19;
            if (!cmd.EP1Write(buf,true))
                return null;
            return cmd.EP1Read(true);
        }
        /**
        * 激光器温度控制
        */
        public override Boolean setTECTemperature(Int32 Temperature)
        {
            // Clamped to −20..60 and sent as a sign byte (1 for negative) plus magnitude. Example:
            // −5 is sent as 1, 5.
            if (Temperature < -20)
                Temperature = -20;
            else if (Temperature > 60)
                Temperature = 60;
            byte[] buf = new byte[4];
            buf[0] = 0x04;
            buf[1] = 4;
            buf[2] = 0x00;   //符号为正
            if (Temperature < 0)
                buf[2] = 0x01;
            buf[3] = Convert.ToByte(Temperature > 0 ? Temperature : (-Temperature));
            return cmd.EP1Write(buf,true);
        }

        public override float getCCDTECTemperature()
        {
            byte[] states = getCCDTECState();
            // -273 marks a temperature that could not be read.
            if (states == null || states.Length < 3)
                return -273;
            // Reply byte 0 gives the sign through (−1)^b0, byte 1 the whole part and byte 2 the
            // digits after the point. Examples: {1, 12, 5} gives "-12.5" and {0, 3, 25} gives
            // 3.25. Fewer than three bytes, or text that does not parse, returns −273.
            var whole = Math.Pow(-1, Convert.ToDouble(states[0])) * Convert.ToInt32(states[1]);
            var dian = ".";
            var number = Convert.ToInt32(states[2]);
            var temp = whole + dian + number;
            float result;
            try
            {
                result = Single.Parse(temp, CultureInfo.InvariantCulture);
            }
            catch (Exception )
            {
                Utils.log("error: getCCDTECTemperature temp = " + temp);
                return -273;
            }
            return result;
        }

        public override Boolean isCCDTECSuccess()
        {
            // Succeeds within one degree of the last set point. A failed read returns −273, which
            // is never within one degree because the set point is clamped to at least −30.
            float currentTemp = getCCDTECTemperature();
            return Math.Abs(targetTemperature - currentTemp) < 1;
        }
        /**
        * 触发采集
        */
        public override Boolean setTriggerMode(Int32 TriggerMode)
        {
            Utils.log("setTriggerMode = " + TriggerMode);
            // Mode 0 marks free run, which turns on the sleep and timeout in getSingleSpectrum.
            // Modes outside 0..255 make Convert.ToByte throw.
            isFreeRunForTriggerMode = TriggerMode == 0;
            byte[] buf = new byte[3];
            buf[0] = 0x0a;
            buf[1] = 0x00;
            buf[2] = Convert.ToByte(TriggerMode);
            return cmd.EP1Write(buf,true);
        }

        public override Boolean setMBOn()
        {
            // Boards without board control are reported on without sending any command.
            if (!isSupportedBoarderControl())
                return MBStatus = true;

            byte[] response = new byte[16];
            // A board that is already on is switched off and given 500 ms first. The code then
            // sends on, waits 500 ms and polls every 100 ms until more than 2000 ms have passed,
            // so a first timeout leaves sumTime at 2100.
            if (checkReadyD1(response))
            {
                Utils.log("MB is on");
                setMBOff();
                System.Threading.Thread.Sleep(500);
            }

            sendMBOn();
            System.Threading.Thread.Sleep(500);
            int sumTime = 0;
            while (!checkReadyD1(response))
            {
                try
                {
                    System.Threading.Thread.Sleep(100);
                    sumTime += 100;
                    if (sumTime > 2000)
                    {
                        Utils.log("setMBOn timeout");
                        break;
                    }
                }
                catch
                {
                    Utils.log("setMBOn error");
                    break;
                }
            }

            Utils.log("MB on sumTime = " + sumTime);

            //retry
            if (sumTime > 2000)
            {
                setMBOff();
                System.Threading.Thread.Sleep(500);
                sendMBOn();
                System.Threading.Thread.Sleep(500);
                sumTime = 0;
                while(!checkReadyD1(response))
                {
                    try
                    {
                        System.Threading.Thread.Sleep(100);
                        sumTime += 100;
                        if (sumTime > 3000)
                        {
                            Utils.log("setMBOn timeout again");
                            break;
                        }
                    }
                    catch
                    {
                        Utils.log("setMBOn error again");
                        break;
                    }
                }   
            }

            //手动清缓冲区
            if (sumTime < 3000)
            {
                int emptyTryCount = 0;
                // Drains stale data: while request 0xef reports pending bytes, 4096 bytes are read
                // and discarded. The loop stops after four reads at most.
                while (checkReadyEF())
                {
                    getSingleSpectrumRaw(4096);
                    if (emptyTryCount >= 3)
                    {
                        break;
                    }
                    emptyTryCount++;
                    System.Threading.Thread.Sleep(100);
                }
            }

            return MBStatus = sumTime < 3000;
        }

        private bool checkReadyEF()
        {
            // Byte 0 above zero means data is waiting. A failed transfer counts as nothing
            // pending.
            UsbSetupPacket pkt = new UsbSetupPacket();
            pkt.RequestType = 0xc0;
            pkt.Request = 0xef;
            pkt.Length = 2;
            pkt.Index = 0; //wIndex
            pkt.Value = 0; //wValue
            int length = 16;
            byte[] activeResult = cmd.GetEP0Data(pkt, length);

            if (activeResult != null)
                return activeResult[0] > 0;
            return false;
        }

        private bool checkReadyD1(byte[] response)
        {
            UsbSetupPacket pkt = new UsbSetupPacket();
            pkt.RequestType = 0xc0;
            pkt.Request = 0xd1;
            pkt.Length = 2;
            pkt.Index = 0; //wIndex
            pkt.Value = 0; //wValue
            int length = 10;
            byte[] activeResult = cmd.GetEP0Data(pkt, length);
            // Ready means 0xAA in byte 4 of the response, and a failed request not ready; the
            // response parameter is not used.
            return activeResult != null && activeResult[4] == 0xaa;
        }

        public override Boolean setMBOff()
        {
            // MBStatus is cleared only after the device accepted the off command.
            Utils.log("MB Off");
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x10;
            if (!cmd.EP1Write(buf,true)) return false;
            MBStatus = false;
            return true;
        }


        private Boolean sendMBOn()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x12;
            return cmd.EP1Write(buf,true);
        }

        public override Boolean setIsSupportedBoarderControl(Boolean flag)
        {
            // Writes sub-command 0x14 with marker 0xa0 followed by 0x11 or 0x00, the same two
            // replies isSupportedBoarderControl checks first.
            byte[] buf = new byte[4];
            buf[0] = 0x06;
            buf[1] = 0x14;
            buf[2] = 0xa0;
            buf[3] = flag ? (byte)0x11 : (byte)0x00;
            return cmd.EP1Write(buf,true);
        }

        public override Boolean isSupportedBoarderControl()
        {
            byte[] buf = new byte[2];
            buf[0] = 5;
            buf[1] = 20;
            if (!cmd.EP1Write(buf, true))
                return false;
            var receivedData = cmd.EP1Read(true);
            if (receivedData != null && receivedData[0] == 0xa0 && receivedData[1] == 0x11)
                return true;
            else if (receivedData != null && receivedData[0] == 0xa0 && receivedData[1] == 0x00)
                return false;
            // Without an explicit reply, the first three characters of the firmware string are
            // parsed as a number. Example: "2.5…" gives 2.5, which is 2.4 or above, so true. A
            // missing or unparsable version counts as 0, so false.
            double firmwareVersion = 0;
            if (this.firmwareVersion != null)
            {
                try
                {
                    firmwareVersion = double.Parse(this.firmwareVersion.Substring(0, 3), CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }
            return firmwareVersion >= 2.4;
        }

        /**
        * 控制CCD冷却器电源
        */
        public override Boolean setCCDTECPowerOn()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x51;
            return cmd.EP1Write(buf,true);
        }
        public override Boolean setCCDTECPowerOff()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x50;
            return cmd.EP1Write(buf,true);
        }

        /**
        * CCD冷却器开/关
        */
        public override Boolean setCCDTECEnable()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x61;
            return cmd.EP1Write(buf,true);
        }
        public override Boolean setCCDTECUnable()
        {
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x60;
            return cmd.EP1Write(buf,true);
        }

        /**
        * 设置CCD冷却器温度
        */
        public override Boolean setCCDTECTemperature(Int32 Temperature)
        {
            // Clamped to −30..60 and stored as the target before the write, then sent as a sign
            // byte and magnitude in bytes 3 and 4. Example: −10 is sent as 1, 10.
            if (Temperature < -30)
                Temperature = -30;
            else if (Temperature > 60)
                Temperature = 60;
            targetTemperature = Temperature;
            byte[] buf = new byte[5];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x62;
            buf[3] = 0x00;   //符号为正
            if (Temperature < 0)
                buf[3] = 0x01;
            buf[4] = Convert.ToByte(Temperature > 0 ? Temperature : (-Temperature));
            return cmd.EP1Write(buf,true);
        }

        /**
        * 获得CCD冷却器状态
        */
        public override byte[] getCCDTECState()
        {
            // State code 0x63. getCCDTECTemperature decodes the reply.
            byte[] buf = new byte[3];
            buf[0] = 0x03;
            buf[1] = 0x00;
            buf[2] = 0x63;
            if (!cmd.EP1Write(buf,true))
                return null;
            return cmd.EP1Read(true);
        }
        /*
        * 与单片机的协议
        * 通用数据读取指令
        */
        public override byte[] universalDataRead()
        {
            // Reads 512 bytes as 32 blocks of 16 with sub-commands 224 to 255, pausing 3 ms
            // between each write and its read. Each reply must hold at least 16 bytes, and any
            // failed write returns null.
            var rawData = new byte[512];

            var buf = new Byte[2];
            buf[0] = 0x05;
            buf[1] = 224;
            for (var i = 0; i < 32; i++)
            {
                if (cmd.EP1Write(buf, true))
                {
                    System.Threading.Thread.Sleep(3);
                    Array.Copy(cmd.EP1Read(true), 0, rawData, i * 16, 16);
                    buf[1]++;
                }
                else
                {
                    return null;
                }
            }

            return rawData;

        }

        /*
        * 与单片机的协议
        * 通用数据写入指令
        */
        public override Boolean universalDataWrite(byte[] data)
        {
            // Requires exactly 512 bytes, split into 32 blocks of 16.
            if (data == null || data.Length != 512)
                return false;
            var cells = new byte[32][];
            var pos = 0;
            for (var i = 0; pos < data.Length && i < 32; pos += 16, i++)
            {
                var tmp = new Byte[16];
                Array.Copy(data, pos, tmp, 0, 16);
                cells[i] = tmp;
            }

            var count = 0;
            var buf = new Byte[18];
            buf[0] = 0x06;
            buf[1] = 0xe0;
            // Blocks go out with sub-commands 0xe0 to 0xff. A failed write does not stop the loop,
            // but true is returned only if all 32 succeeded.
            for (var i = 0; i < 32; i++)
            {
                for (var j = 0; j < 16; j++)
                    buf[j + 2] = cells[i][j];
                if (cmd.EP1Write(buf, true))
                    count++;
                buf[1]++;
                System.Threading.Thread.Sleep(3);
            }
            Utils.log("validflag = " + count);
            if (count == cells.GetLength(0))
                return true;
            else return false;
        }

        public override bool setTriggerDelayEnable(bool enable)
        {
            // Group 0x08. Byte 1 holds the enable flag.
            byte[] buf = new byte[2];
            buf[0] = 0x08;
            buf[1] = enable ? (Byte)0x01 : (Byte)0x00;
            if (cmd.EP1Write(buf,true))
                return true;
            else return false;
        }

        public override bool setTriggerDelayTime(double delayTime)
        {
            if (delayTime <= 0)
                return false;
            // Non-positive values are rejected. The value is scaled by 48 and sent big-endian in
            // bytes 2 to 5 with sub-command 2. Example: 10 gives 480, sent as 0, 0, 1, 224.
            var itime = Convert.ToInt32(delayTime * 48);

            Byte[] buf = new Byte[6];
            buf[0] = 0x08;
            buf[1] = 0x02;
            buf[2] = Convert.ToByte((itime / 256 / 256 / 256) % 256);
            buf[3] = Convert.ToByte((itime / 256 / 256) % 256);
            buf[4] = Convert.ToByte((itime / 256) % 256);
            buf[5] = Convert.ToByte((itime) % 256);

            return cmd.EP1Write(buf,true);
        }

        public override double getTriggerDelayTime()
        {
            var buf = new byte[2];
            buf[0] = 0x08;
            buf[1] = 0x52;

            if (!cmd.EP1Write(buf,true))
                return 0;

            // Reply bytes 2 to 5 are read as a big-endian integer and divided by 48, reversing the
            // setter. Example: 0, 0, 1, 224 gives 10. A failed write returns 0.
            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48.0;

        }

        public override Boolean setLampEnable(Boolean enable)
        {
            // Group 0x07 holds the lamp commands. Byte 1 holds the enable flag.
            byte[] buf = new byte[2];
            buf[0] = 0x07;
            buf[1] = enable ? (Byte)0x01 : (Byte)0x00;

            return cmd.EP1Write(buf,true);
        }
        public override bool setLampDelayTime(double delayTime)
        {

            if (delayTime <= 0)
                return false;
            // Scaled by 48 and encoded like setTriggerDelayTime, with lamp sub-command 2.
            var itime = Convert.ToInt32(delayTime * 48);

            Byte[] buf = new Byte[6];
            buf[0] = 0x07;
            buf[1] = 0x02;
            buf[2] = Convert.ToByte((itime / 256 / 256 / 256) % 256);
            buf[3] = Convert.ToByte((itime / 256 / 256) % 256);
            buf[4] = Convert.ToByte((itime / 256) % 256);
            buf[5] = Convert.ToByte((itime) % 256);

            return cmd.EP1Write(buf,true);
        }
        public override bool setLampWidth(double width)
        {
            if (width <= 0)
                return false;
            // Scaled by 48 and encoded the same way, with lamp sub-command 3.
            var itime = Convert.ToInt32(width * 48);

            Byte[] buf = new Byte[6];
            buf[0] = 0x07;
            buf[1] = 0x03;
            buf[2] = Convert.ToByte((itime / 256 / 256 / 256) % 256);
            buf[3] = Convert.ToByte((itime / 256 / 256) % 256);
            buf[4] = Convert.ToByte((itime / 256) % 256);
            buf[5] = Convert.ToByte((itime) % 256);

            return cmd.EP1Write(buf,true);
        }
        public override bool setLampInterval(double interval)
        {
            if (interval <= 0)
                return false;
            // Scaled by 48 and encoded the same way, with lamp sub-command 4.
            var itime = Convert.ToInt32(interval * 48);

            Byte[] buf = new Byte[6];
            buf[0] = 0x07;
            buf[1] = 0x04;
            buf[2] = Convert.ToByte((itime / 256 / 256 / 256) % 256);
            buf[3] = Convert.ToByte((itime / 256 / 256) % 256);
            buf[4] = Convert.ToByte((itime / 256) % 256);
            buf[5] = Convert.ToByte((itime) % 256);

            return cmd.EP1Write(buf,true);

        }
        public override double getLampDelayTime()
        {
            var buf = new byte[2];
            // Sends query 0x08/0x52 and decodes the reply like getTriggerDelayTime.
            buf[0] = 0x08;
            buf[1] = 0x52;

            if (!cmd.EP1Write(buf,true))
                return 0;

            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48.0;

        }
        public override double getLampWidth()
        {
            var buf = new byte[2];
            buf[0] = 0x08;
            // Query 0x53, with the same decoding: bytes 2 to 5 big-endian, divided by 48.
            buf[1] = 0x53;

            if (!cmd.EP1Write(buf,true))
                return 0;

            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48.0;
        }
        public override double getLampInterval()
        {
            var buf = new byte[2];
            buf[0] = 0x08;
            // Query 0x54, decoded the same way.
            buf[1] = 0x54;

            if (!cmd.EP1Write(buf,true))
                return 0;

            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48.0;
        }



        public override Boolean isMBOn()
        {
            // Reflects the last setMBOn or setMBOff result; the device is not queried.
            return MBStatus;
        }

        public override void close()
        {
            // The board is switched off before the transport closes. isConnected false afterwards
            // makes getWavelengthCalicoeff return without querying.
            if (isMBOn())
                setMBOff();
            cmd.close();
            isConnected = false;
        }

        public override bool isUsbConnected()
        {
            return isConnected;
        }

        public override bool isSaturatedForCurrentSpectrum()
        {
            // Set by the most recent getSpectrum that produced data.
            return isSaturated;
        }

        public override bool isSpectrumValid()
        {
            // False after an acquisition returned null or produced all zeros.
            return spectrumvalid_flag;
        }
    }
}
