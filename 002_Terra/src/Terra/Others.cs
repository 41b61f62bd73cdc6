/*
 * Drives one USB spectrometer through a CommandControl. Settings and calibration values go out as
 * short byte frames on endpoint 1, and most queries read their reply back from it. Status polls go
 * out as vendor control requests on endpoint 0, and raw pixel frames come in on endpoint 2. The
 * constructor reads the firmware version first, because the two numbers parsed from it choose the
 * frame formats used by the laser-power and power-calibration methods; it then pre-reads the
 * calibration coefficients, which each getter caches after its first successful read. getSpectrum
 * polls readiness, reads and decodes one or more scans, averages them, removes bad points, checks
 * saturation, optionally removes the baseline and rounds to integers, and a background thread
 * started by startListenSpectrum repeats it and hands each result to the registered listeners.
 */
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Terra.utils;
using System.Globalization;

namespace Terra
{
    /// <summary>
    /// HINA光谱仪（CCB512xx GCA1635xx）
    /// </summary>
    class Others : Device
    {
        /// <summary>
        /// Every device command in this class goes through this object, and close shuts it down
        /// after switching MB off.
        /// </summary>
        CommandControl cmd;
        /// <summary>
        /// True only while getSpectrum runs; during that time checkReadyForSpectrum returns
        /// checkReady instead of sending its own ready request.
        /// </summary>
        bool isDetecting = false;
        /// <summary>
        /// Holds the result of the most recent ready poll made by SpectrumReadyToReadCheck.
        /// </summary>
        bool checkReady = false;
        /// <summary>
        /// Background acquisition thread running Handler; startListenSpectrum recreates it when it
        /// is null or has finished.
        /// </summary>
        Thread spectrumHandler;
        /// <summary>
        /// Cleared by startListenSpectrum; Handler tests it only before each acquisition.
        /// </summary>
        bool spectrumHandlerStop = false;
        /// <summary>
        /// Holds the two numbers parsed from the firmware version text in the constructor, for
        /// example 251 and 156. Both stay 0 when the text is too short or has no single dash, which
        /// selects the oldest frame formats below.
        /// </summary>
        int[] firmwareVersions = new int[2];
        /// <summary>
        /// Setpoint compared by isCCDTECSuccess; only setCCDTECTemperature updates it.
        /// </summary>
        float targetTemperature = -10;
        /// <summary>
        /// The string array is read from index 1 to 8: index, serial number, excitation wavelength,
        /// integration ratio, minimum integration time, minimum read-data time, VID and PID. Index
        /// 0 is not read here. Decimal fields are parsed with the invariant culture, so a dot is
        /// the separator whatever the system locale.
        /// </summary>
        public Others(CommandControl Cmd, string[] filed)
        {
            this.cmd = Cmd;
            this.deviceManufacture = Cmd.deviceManufacture;
            this.deviceSerial = Cmd.deviceSerial;
            this.deviceProductType = Cmd.deviceProductType;
            this.type = DeviceConfig.type_other;
            this.index = Convert.ToInt32(filed[1]);
            this.serialNumber = filed[2];
            this.excitedWaveLength = Convert.ToInt32(filed[3]);
            // The pixel count is fixed at 2048, which matches the 4096-byte raw read in
            // getSingleSpectrum.
            this.numberOfPixels = 2048;
            this.integrationRatio = Double.Parse(filed[4], CultureInfo.InvariantCulture);
            this.minIntegrationTime = float.Parse(filed[5], CultureInfo.InvariantCulture);
            this.minReadDataTime = float.Parse(filed[6], CultureInfo.InvariantCulture);
            this.Vid = Convert.ToInt32(filed[7]);
            this.Pid = Convert.ToInt32(filed[8]);
            // This must run before anything uses firmwareVersions. The field is still null here,
            // so this call queries the device, and later calls return the stored text.
            firmwareVersion = getFirmwareVersion();
            if (firmwareVersion != null && firmwareVersion.Length > 10)
            {
                // Only the first 11 characters count: dots are dropped and the rest is split on
                // the dash, so "2.5.1-1.5.6" becomes "251-156", giving 251 and 156. With no dash,
                // or more than one, both numbers stay 0.
                String fv = firmwareVersion.Substring(0, 11).Replace(".", "");
                if (fv.Contains("-"))
                {
                    String[] fvs = fv.Split('-');
                    if (fvs.Length == 2)
                    {
                        firmwareVersions[0] = Convert.ToInt32(fvs[0]);
                        firmwareVersions[1] = Convert.ToInt32(fvs[1]);
                    }
                }
            }
            // Pre-reads the calibration sets so they are cached. Each getter returns null on a
            // failed read and leaves its cache null, so a later call queries again; the results
            // are not checked here.
            getYJCalicoeff();
            getYCaliCoeff();
            getNonLinearCalicoeff();
            // Refreshes excitedWaveLength from the device, keeping the value from the string array
            // when the query fails or the reply does not parse.
            getLaserWavelength();
            isConnected = true;
        }
        /// <summary>
        /// Index from the constructor's string array; Handler passes it to listeners with each
        /// spectrum.
        /// </summary>
        public override int getIndex()
        {
            return index;
        }

        /// <summary>
        /// getSpectrum reads this flag and runs Utils.removeBaseline on the data when it is set.
        /// </summary>
        public override void setBKCorrection(bool flag)
        {
            this.isRemoveBaseLine = flag;
        }
        /// <summary>
        /// 设备SN号
        /// </summary>
        /// <returns></returns>
        public override String getSerialNumber()
        {
            // Asks the command layer each time rather than returning the serialNumber field set in
            // the constructor or by setSerialNumber.
            return cmd.ForSerialNumber();
        }

        public override bool setSerialNumber(string sn)
        {
            // Null or empty input is refused before anything is sent.
            if (sn == null || "".Equals(sn))
                return false;
            int i = 0;
            // Text write frame: byte 0 is 6, byte 1 is the subcommand, bytes 2 onward carry the
            // ASCII text, and the rest up to byte 17 is zero-filled. The other text setters in
            // this class build the same layout with their own subcommand.
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 0;
            byte[] txt = new byte[16];
            int count = sn.Length;
            txt = System.Text.Encoding.ASCII.GetBytes(sn);
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
            {
                // The cached serial changes only after the device accepts the write.
                this.serialNumber = sn;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 设置平滑
        /// </summary>
        /// <param name="numberOfPixel"></param>
        public override void setBoxcarWidth(int numberOfPixel)
        {
            this.BoxcarWidth = numberOfPixel;
        }
        /// <summary>
        /// 设置平均值
        /// </summary>
        /// <param name="averagetimes"></param>
        public override void setScansToAverage(int averagetimes)
        {
            // getSpectrum averages this many scans; a value of 1 or less means a single scan.
            this.scansToAverage = averagetimes;
        }
        /// <summary>
        /// 激光器电流
        /// </summary>
        /// <param name="current"></param>
        /// <returns></returns>
        public override bool setLaserCurrent(int current)
        {
            // The current is clamped to 0..1200 and sent as two big-endian bytes, so 1000 goes out
            // as 3 and 232 (3 * 256 + 232).
            if (current < 0)
                current = 0;
            else if (current > 1200)
                current = 1200;
            byte[] b = new byte[4];
            b[0] = 4;
            b[1] = 2;
            b[2] = Convert.ToByte(current / 256);
            b[3] = Convert.ToByte(current % 256);
            return cmd.EP1Write(b, true);
        }

        public override int[] getBadPoint()
        {
            // A cached list is returned without a device query; setBadPoint and getSpectrum also
            // set this cache.
            if (Badpoint != null)
                return Badpoint;
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 18;
            if (!cmd.EP1Write(b, true))
                return null;
            // Only the digits of the reply are kept, and they are then cut into four-digit groups.
            String str = Encoding.ASCII.GetString(cmd.EP1Read(true)).Trim();
            String temp = "";
            //去掉所有非数字字符
            foreach (char cha in str)
            {
                if (Utils.IsNumber(cha.ToString()))
                    temp += cha.ToString();
            }
            Utils.log(temp);
            // The group count rounds up, so a trailing partial group becomes one more entry. For
            // example, "012345" gives a count of 2, with groups "0123" and "45", which are 123 and
            // 45.
            int count = (int)Math.Ceiling((temp.Length / 4.0));
            // With no digits the result is a single 0 and this method caches nothing.
            if (count == 0)
                return new int[1] { 0 };
            Badpoint = new int[count];
            for (int i = 0; i < count; i++)
            {
                String tp = null;
                if (temp.Length < i * 4 + 4)
                {
                    // For the last, partial group, length mod 4 characters remain from this
                    // offset.
                    tp = temp.Substring(i * 4, temp.Length % 4);
                }
                else
                {
                    tp = temp.Substring(i * 4, 4);
                }
                // A "0000" group becomes 0 without parsing.
                if (!"0000".Equals(tp))
                    Badpoint[i] = int.Parse(tp);
                else
                    Badpoint[i] = 0;
            }
            return Badpoint;
        }
        /// <summary>
        /// 获取固化的固件版本
        /// </summary>
        /// <returns></returns>
        public override String getFirmwareVersion()
        {
            // Returns the stored text once the constructor or setFirmwareVersion has set it; this
            // method does not store its own reply.
            if (firmwareVersion != null)
                return firmwareVersion;
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 17;
            // A failed write returns null, which leaves firmwareVersions at 0 in the constructor.
            if (!cmd.EP1Write(b, true))
                return null;

            return Encoding.ASCII.GetString(cmd.EP1Read(true));
        }

        public override String getFpgaVersion()
        {
            // Vendor control-IN request (0xC0 means device-to-host, vendor type, device recipient)
            // with request code 0xD2. Up to 10 reply bytes are decoded as ASCII, and an empty
            // string means the request failed.
            UsbSetupPacket setupPack = new UsbSetupPacket();
            setupPack.RequestType = 0xC0;
            setupPack.Request = 0xD2;
            setupPack.Length = 2;
            setupPack.Index = 0;
            setupPack.Value = 0;
            int length = 10;
            byte[] ep0Read = cmd.GetEP0Data(setupPack, length);
            if (ep0Read != null)
                return Encoding.ASCII.GetString(ep0Read);
            return "";
        }
        /// <summary>
        /// 设置激发光波长
        /// </summary>
        /// <param name="excitedWaveLength"></param>
        /// <returns></returns>
        public override bool setExcitedWaveLength(int excitedWaveLength)
        {
            // Sends the value as two binary bytes under subcommand 5. setLaserWavelength fills the
            // same subcommand with ASCII text, and getLaserWavelength reads it back. For example,
            // 785 goes out as 3 and 17. The field is updated only after a successful write.
            byte[] b = new byte[4];
            b[0] = 6;
            b[1] = 5;
            b[2] = Convert.ToByte(excitedWaveLength / 256);
            b[3] = Convert.ToByte(excitedWaveLength % 256);
            if (cmd.EP1Write(b, true))
            {
                this.excitedWaveLength = excitedWaveLength;
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取设备最大阈值
        /// </summary>
        /// <returns></returns>
        public override int getMaxThresholdOfPixels()
        {
            // getSpectrum passes this same value to Utils.isSaturated.
            return maxIntensity;
        }
        /// <summary>
        /// 用以计算坐标的非线性多项式阶数
        /// </summary>
        /// <returns></returns>
        public override int getNonlinearOrder()
        {
            // The ASCII reply is parsed as an integer; a failed write or a reply that does not
            // parse gives -1.
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 14;
            if (cmd.EP1Write(b, true))
            {
                try
                {
                    String ms = Encoding.ASCII.GetString(cmd.EP1Read(true));
                    return Convert.ToInt32(ms);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
            return -1;
        }
        public override double[] getPowerCalicoeff()
        {
            // Only the two parsed formats below are cached; the all-zero reply and the fallback
            // values are produced again on each call.
            if (PowerCalicoeff != null)
            {
                return PowerCalicoeff;
            }
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 0x0F;
            if (cmd.EP1Write(b, true))
            {
                try
                {
                    String ms = Encoding.ASCII.GetString(cmd.EP1Read(true));
                    // A reply longer than four characters that starts with "0000" yields four
                    // zeros without caching.
                    if (ms.Length > 4 && ms.Substring(0, 4).Equals("0000"))
                        return new double[4];
                    // Firmware whose two numbers reach 251 and 156 stores four 4-digit fields, so
                    // "0028004300660089" gives 28, 43, 66 and 89.
                    if (firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156)
                    {
                        PowerCalicoeff = new double[4];
                        PowerCalicoeff[0] = int.Parse(ms.Substring(0, 4));
                        PowerCalicoeff[1] = int.Parse(ms.Substring(4, 4));
                        PowerCalicoeff[2] = int.Parse(ms.Substring(8, 4));
                        PowerCalicoeff[3] = int.Parse(ms.Substring(12, 4));
                        return PowerCalicoeff;
                    }

                    // Otherwise an "A0" prefix is followed by four 2-digit fields, so "A028436689"
                    // gives 28, 43, 66 and 89.
                    if (ms.StartsWith("A0"))
                    {
                        PowerCalicoeff = new double[4];
                        PowerCalicoeff[0] = int.Parse(ms.Substring(2, 2));
                        PowerCalicoeff[1] = int.Parse(ms.Substring(4, 2));
                        PowerCalicoeff[2] = int.Parse(ms.Substring(6, 2));
                        PowerCalicoeff[3] = int.Parse(ms.Substring(8, 2));
                        return PowerCalicoeff;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Fallback for a failed write, a parse exception or an unrecognized reply; it is not
            // cached.
            return new double[] { 28, 43, 66, 89 };
        }
        public override String getSlit()
        {
            // Cached after the first successful read. On a failed write the fixed "SLIT25" text is
            // returned and nothing is cached.
            if (slit != null)
                return slit;
            byte[] b = new byte[3];
            b[0] = 5;
            b[1] = 0x10;
            if (!cmd.EP1Write(b, true))
                return "SLIT25";
            slit = Encoding.ASCII.GetString(cmd.EP1Read(true));
            return slit;
        }

        /// <summary>
        /// 关闭激光
        /// </summary>
        /// <returns></returns>
        public override bool setLaserAllOff()
        {
            // The laser off and on commands use the 3-0-x frame shared by the switch commands
            // below and differ only in the last byte.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0;
            return cmd.EP1Write(b, true);
        }

        /// <summary>
        /// 打开激光
        /// </summary>
        /// <returns></returns>
        public override bool setLaserAllOn()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 17;
            return cmd.EP1Write(b, true);
        }

        public override bool setLaserPower(int power)
        {
            // Only negative values are clamped. The frame format depends on the firmware numbers
            // parsed in the constructor, checked from newest to oldest.
            if (power < 0)
                power = 0;
            Utils.log("firmVersion=" + firmwareVersion + ", " + firmwareVersions[0] + "-" + firmwareVersions[1]);
            byte[] b = new byte[4];
            b[0] = 4;

            // From major number 270 the power is turned into a level using the power-calibration
            // coefficients and sent under subcommand 6, the same frame setLaserPWM builds.
            if (firmwareVersions[0] >= 270)
            {
                double[] coeff = getPowerCalicoeff();
                int level = Utils.calculateLevelByElectricity(coeff, power, maxLaserPower);
                Utils.log("PWM-coeff=" + string.Join(",", coeff) + ", level=" + level);
                b[1] = 6;
                b[2] = Convert.ToByte(level / 256);
                b[3] = Convert.ToByte(level % 256);
            }
            else if (firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156)
            {
                // For 251/156 and above, but below 270, the raw power goes out as two big-endian
                // bytes. Values of 65536 or more make Convert.ToByte throw OverflowException.
                b[1] = 1;
                b[2] = Convert.ToByte(power / 256);
                b[3] = Convert.ToByte(power % 256);
            }
            else
            {
                // In the oldest format the level is packed into 12 bits across bytes 1 and 2: the
                // high eight bits first, then the low four shifted up. Level 0x123 gives 0x12 and
                // 0x30, and byte 3 stays 0.
                int sl = Utils.calculateLevelByElectricity(getPowerCalicoeff(), power, maxLaserPower);
                b[1] = (byte)(sl >> 4);
                b[2] = (byte)((sl << 4) & 0xff);
            }
            return cmd.EP1Write(b, true);
        }
        public override bool setLaserPWM(int number)
        {
            // The value is clamped to 0..4800 and sent big-endian under subcommand 6, so 4800
            // gives 18 and 192.
            if (number < 0)
                number = 0;
            if (number > 4800)
                number = 4800;
            byte[] b = new byte[4];
            b[0] = 4;
            b[1] = 0x06;
            b[2] = Convert.ToByte(number / 256);
            b[3] = Convert.ToByte(number % 256);
            return cmd.EP1Write(b, true);
        }
        public override bool setLaserPWMCorrect(int number)
        {
            // Same clamp and encoding as setLaserPWM, but under subcommand 5.
            if (number < 0)
                number = 0;
            if (number > 4800)
                number = 4800;
            byte[] b = new byte[4];
            b[0] = 4;
            b[1] = 0x05;
            b[2] = Convert.ToByte(number / 256);
            b[3] = Convert.ToByte(number % 256);
            return cmd.EP1Write(b, true);
        }
        /// <summary>
        /// 设置PWM工作周期
        /// </summary>
        /// <param name="Period">10ms</param>
        /// <returns></returns>
        public override bool setLaserPeriod(int Period)
        {
            // The period is clamped to 0..10000 before the two-byte big-endian encoding, so the
            // high byte is at most 39 (10000 = 39 * 256 + 16).
            if (Period < 0)
                Period = 0;
            else if (Period > 10000)
                Period = 10000;
            byte[] b = new byte[4];
            b[0] = 4;
            b[1] = 0x03;
            b[2] = Convert.ToByte(Period / 256);
            b[3] = Convert.ToByte(Period % 256);
            return cmd.EP1Write(b, true);
        }
        /// <summary>
        /// 设置积分时间
        /// </summary>
        /// <param name="time">ms</param>
        /// <returns></returns>
        public override bool setIntegrationTime(double time)
        {
            // Values below the device minimum are raised to it. The field is updated before the
            // write, so it holds the new value even when the write fails.
            if (time < minIntegrationTime)
                time = minIntegrationTime;
            integrationTime = time;
            Utils.log("time =" + time + ", integrationRatio=" + integrationRatio);
            // The time in ms is scaled by integrationRatio, rounded and split into four big-endian
            // bytes. For example, with a ratio of 48, 10 ms gives 480, sent as 0, 0, 1 and 224.
            int timeFlag = Convert.ToInt32(time * integrationRatio);
            byte[] b = new byte[5];
            b[0] = 2;
            b[1] = Convert.ToByte(timeFlag / 0x10000 / 0x100 % 0x100);
            b[2] = Convert.ToByte(timeFlag / 0x10000 % 0x100);
            b[3] = Convert.ToByte(timeFlag / 0x100 % 0x100);
            b[4] = Convert.ToByte(timeFlag % 0x100);
            return cmd.EP1Write(b, true);
        }

        /// <summary>
        /// Builds the same frame as setIntegrationTime without the log line, and passes false
        /// instead of true as EP1Write's second argument; getResetSpectrum uses it.
        /// </summary>
        private bool setIntegrationTimeNoSleep(double time)
        {
            if (time < minIntegrationTime)
                time = minIntegrationTime;
            integrationTime = time;
            int timeFlag = Convert.ToInt32(time * integrationRatio);
            byte[] b = new byte[5];
            b[0] = 2;
            b[1] = Convert.ToByte(timeFlag / 0x10000 / 0x100 % 0x100);
            b[2] = Convert.ToByte(timeFlag / 0x10000 % 0x100);
            b[3] = Convert.ToByte(timeFlag / 0x100 % 0x100);
            b[4] = Convert.ToByte(timeFlag % 0x100);
            return cmd.EP1Write(b, false);
        }
        /// <summary>
        /// 获得积分时间
        /// </summary>
        /// <returns></returns>
        public override double getIntegrationTime()
        {
            // Vendor control-IN request 0xD3. The first four reply bytes form a big-endian count,
            // which is divided by integrationRatio to give ms and also replaces the cached
            // integrationTime. A failed request gives -1.
            UsbSetupPacket setupPack = new UsbSetupPacket();
            setupPack.RequestType = 0xC0;
            setupPack.Request = 0xD3;
            setupPack.Length = 2;
            setupPack.Index = 0;
            setupPack.Value = 0;
            int length = 10;
            byte[] ep0Read = cmd.GetEP0Data(setupPack, length);
            if (ep0Read != null)
            {
                int milliseconds = ((ep0Read[0] & 0xFF) << 24) | ((ep0Read[1] & 0xFF) << 16) | ((ep0Read[2] & 0xFF) << 8) | (ep0Read[3] & 0xFF);
                integrationTime = milliseconds / integrationRatio;
                return this.integrationTime;
            }
            return -1;
        }
        /// <summary>
        /// 获取单次采样
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        private byte[] getSingleSpectrumRaw(int length)
        {
            // The single command byte 9 precedes the endpoint 2 read of the frame; a failed write
            // gives null without reading.
            byte[] b = new byte[1];
            b[0] = 9;
            if (!cmd.EP1Write(b, false))
            {
                return null;
            }
            return cmd.EP2Read(length);
        }

        /// <summary>
        /// 像素的波长
        /// </summary>
        /// <returns></returns>
        public override Double[] getWavelengths()
        {
            // Computed once from the wavelength coefficients and cached; setWavelengthCalicoeff
            // and setYJCalicoeff clear this cache.
            if (waveLength != null && waveLength.Length != 0)
                return waveLength;
            double[] WavelengthCalicoeff = getWavelengthCalicoeff();
            if (WavelengthCalicoeff == null && Utils.checkCoeffs(WavelengthCalicoeff))
                return null;
            int PixelNumber = getNumberOfPixels();
            Double[] wavelengths = new Double[PixelNumber];
            // Each pixel index is mapped through Utils.getWavelengthFromWavelengthCaliCoeff with
            // the four coefficients.
            for (int j = 0; j < PixelNumber; j++)
            {
                wavelengths[j] = Utils.getWavelengthFromWavelengthCaliCoeff(j, WavelengthCalicoeff);
            }
            waveLength = wavelengths;
            return wavelengths;
        }

        /// <summary>
        /// 计算拉曼位移
        /// </summary>
        /// <returns></returns>
        public override Double[] getWavenumbers()
        {
            // Cached like the wavelengths, and cleared by the same setters.
            if (waveNumber != null)
                return waveNumber;
            // When the YJ coefficients exist and pass Utils.checkCoeffs, they map each pixel index
            // directly to the shift, rounded to two decimals. Otherwise the shift is derived from
            // the wavelengths below.
            if (YJCalicoeff != null && Utils.checkCoeffs(YJCalicoeff))
            {
                int PixelNumber = getNumberOfPixels();
                Double[] wavenumbers = new Double[PixelNumber];
                for (int j = 0; j < PixelNumber; j++)
                {
                    wavenumbers[j] = Math.Round(Utils.getWavelengthFromWavelengthCaliCoeff(j, YJCalicoeff) * 100) / 100;
                }
                waveNumber = wavenumbers;
                return wavenumbers;
            }
            //单位为nm
            Double[] wavelengths = getWavelengths();
            //单位为cm-1
            Double[] waveNumbers = new Double[wavelengths.Length];
            // A zero excitation wavelength is replaced by 785, and the field keeps that value.
            if (excitedWaveLength == 0)
                excitedWaveLength = 785;
            // The shift in cm-1 is 1e7 / excitation minus 1e7 / wavelength, rounded to two
            // decimals. For 785 nm and 850 nm this is about 12738.854 - 11764.706 = 974.148,
            // stored as 974.15.
            for (int i = 0; i < wavelengths.Length; i++)
                waveNumbers[i] = Math.Round((1e7 / excitedWaveLength - 1e7 / wavelengths[i]) * 100) / 100;
            waveNumber = waveNumbers;
            return waveNumbers;
        }

        public override bool checkReadyForSpectrum()
        {
            // During getSpectrum the answer comes from the last poll of its own wait loop, so no
            // second control request is sent while a frame is awaited.
            if (isDetecting)
                return checkReady;
            return SpectrumReadyToReadCheck();
        }

        private bool SpectrumReadyToReadCheck()
        {
            UsbSetupPacket setupPack = new UsbSetupPacket();
            // Vendor control-IN request 0xDD. The device counts as ready only when the first reply
            // byte is 0x11, and a failed request counts as not ready. The result is kept in
            // checkReady for checkReadyForSpectrum.
            setupPack.RequestType = 0xC0;
            setupPack.Request = 0xDD;
            setupPack.Length = 2;
            setupPack.Index = 0;
            setupPack.Value = 0;
            int length = 1;
            byte[] ep0Read = cmd.GetEP0Data(setupPack, length);
            checkReady = (ep0Read != null && ep0Read[0] == 0x11);
            return checkReady;
        }
        //********************************读取数据***********************
        /// <summary>
        /// 获取单次光谱
        /// </summary>
        /// <returns></returns>
        private double[] getSingleSpectrum()
        {
            // Clearing the stop flag first means a stop requested before this call has no effect;
            // a stop set during the wait below ends it with null.
            stopSpectrumFlag = false;
            int numberOfPixel = getNumberOfPixels();
            // Polls continuously, with no pause between requests, until the device reports a frame
            // ready.
            while (!SpectrumReadyToReadCheck())
            {
                if (stopSpectrumFlag)
                {
                    stopSpectrumFlag = false;
                    return null;
                }
            }
            double[] spectrum = new double[numberOfPixel];
            byte[] rets = getSingleSpectrumRaw(4096);
            // A failed trigger write gives null here, and getSpectrum treats that as no spectrum.
            if (rets == null)
                return null;
            for (int j = 0; j < numberOfPixel; j++)
            {
                // Each pixel is two bytes, low byte first: bytes 0x34, 0x12 give 0x34 + 256*0x12 =
                // 4660. The 4096-byte read covers 2048 pixels at two bytes each.
                spectrum[j] = Convert.ToDouble(rets[2 * j]) + Convert.ToDouble(256 * rets[2 * j + 1]);
            }
            // Devices whose serial contains this marker report pixels in reverse order, so the
            // array is flipped; when reverseSpectrum is also set the two reversals cancel.
            if (serialNumber.Contains("LANLALOR"))
            {
                double[] reversed = new double[spectrum.Length];
                for (int i = spectrum.Length - 1, j = 0; i >= 0; i--, j++)
                {
                    reversed[j] = spectrum[i];
                }
                spectrum = reversed;
            }
            if (reverseSpectrum)
            {
                double[] reversed = new double[spectrum.Length];
                for (int i = spectrum.Length - 1, j = 0; i >= 0; i--, j++)
                {
                    reversed[j] = spectrum[i];
                }
                spectrum = reversed;
            }
            return spectrum;
        }

        //获取测量值的接口
        //********************************子线程*************************
        /// <summary>
        /// 启动子线程
        /// </summary>
        public override void startListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            //检查是否监听中
            listenSpectrums.Add(ls);
            // A finished thread cannot be restarted, so a new one is made. Background status lets
            // the process exit while the thread runs.
            if (spectrumHandler == null || !spectrumHandler.IsAlive)
            {
                spectrumHandler = new Thread(Handler);
                spectrumHandler.IsBackground = true;
            }
            // Clearing the stop flag before the alive check keeps a still-running loop going when
            // a listener is added while it finishes its last read.
            spectrumHandlerStop = false;
            if (!spectrumHandler.IsAlive)
                spectrumHandler.Start();
        }
        public override void stopListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            // Removing a listener that is not registered changes nothing, but the count check
            // still runs.
            listenSpectrums.Remove(ls);
            Utils.log("listenSpectrums.Count = " + listenSpectrums.Count);
            if (listenSpectrums.Count == 0)
            {
                // The loop is stopped only when the last listener is removed, after its current
                // read.
                spectrumHandlerStop = true;
            }
        }

        void Handler()
        {
            // Each pass takes a full getSpectrum, including averaging, and hands its result,
            // possibly null, to every registered listener together with this device's index.
            while (!spectrumHandlerStop)
            {
                double[] rets = getSpectrum();
                foreach (DeviceWrapper.ListenSpectrum ls in listenSpectrums)
                {
                    ls.OnListenSpectrum(getIndex(), rets);
                }
            }
        }
        /// <summary>
        /// 获取光谱数据
        /// </summary>
        /// <returns></returns>
        public override double[] getSpectrum()
        {
            // Both flags are set before acquisition. Every return below clears isDetecting, and
            // the failure returns also clear the valid flag.
            this.spectrumvalid_flag = true;
            isDetecting = true;
            int numberOfPixel = getNumberOfPixels();
            List<double[]> scans = new List<double[]>();
            double[] data;
            // With scansToAverage at 1 or less a single scan is taken and may be null.
            if (scansToAverage <= 1)
                data = getSingleSpectrum();
            else
            {
                scans.Clear();
                // Scans are collected until the requested count is reached; any null scan, from a
                // stop or a failed read, abandons the whole average.
                while (scans.Count < scansToAverage)
                {
                    double[] oneScan = getSingleSpectrum();
                    if (oneScan == null)
                    {
                        this.spectrumvalid_flag = false;
                        isDetecting = false;
                        return null;
                    }
                    scans.Add(oneScan);
                }
                double[] newData = new double[numberOfPixel];
                for (int i = 0; i < numberOfPixel; i++)
                {
                    for (int n = 0; n < scans.Count; n++)
                    {
                        // Each scan adds its value divided by the scan count, and the sum is
                        // rounded to 4 decimals. For example, 100, 101 and 103 over 3 scans give
                        // 101.3333.
                        newData[i] += scans[n][i] / scans.Count;
                    }
                    newData[i] = Math.Round(newData[i], 4);
                }
                data = newData;
            }
            if (data == null)
            {
                this.spectrumvalid_flag = false;
                isDetecting = false;
                return null;
            }
            // Bad points are fetched once. The result, including the single 0 for an empty reply,
            // is stored here, so later spectra reuse it.
            if (this.Badpoint == null)
                this.Badpoint = getBadPoint();
            Utils.removeBadPoint(data, this.Badpoint);//去坏点;
            // Saturation is judged on the averaged data, before baseline removal and integer
            // rounding.
            isSaturated = Utils.isSaturated(data, maxIntensity);

            //去背景
            if (this.isRemoveBaseLine)
                data = Utils.removeBaseline(data);
            // Values are rounded to whole numbers with Convert.ToInt32, which rounds halves to
            // even (2.5 gives 2, 3.5 gives 4). A spectrum that is all zero after this is marked
            // invalid but is still returned.
            bool hasInvaildData = true;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToInt32(data[i]);
                //判断
                if (hasInvaildData && data[i] != 0)
                    hasInvaildData = false;
            }
            if (hasInvaildData)
                this.spectrumvalid_flag = false;
            isDetecting = false;
            return data;
        }
        /// <summary>
        /// 获取光谱数据
        /// </summary>
        /// <param name="isFlu">荧光去除</param>
        /// <param name="isSmooth">波峰平滑</param>
        /// <returns></returns>
        public override double[] getSpectrum(bool isFlu, bool isSmooth)
        {

            // Fluorescence removal and smoothing both work on the integer-rounded output of
            // getSpectrum, in that order.
            double[] data = getSpectrum();
            if (data == null)
                return null;
            if (isFlu)
                //数值越大曲线越平缓
                data = wrench.MathWrapper.removeFluorescence(data, 15);
            if (isSmooth)
            {
                // Smoothing writes into a separate array of the same length.
                double[] filtered = new double[data.Length];
                try
                {
                    WaveletSmooth.smooth(data, filtered, data.Length);
                }
                catch (Exception)
                {
                    // If smoothing throws, the data stay unsmoothed.
                    filtered = data;
                }
                data = filtered;
            }
            return data;
        }
        public override void setYBinning(int binValue)
        {
        }
        public override double[] getResetSpectrum()
        {
            // Re-sends the cached integration time through the variant without logging before
            // taking a spectrum.
            setIntegrationTimeNoSleep(integrationTime);
            return getSpectrum();
        }


        //------------ 设置FA点参数 ---------

        public override bool setFirmwareVersion(String FirmwareVersion)
        {
            // Uses the 18-byte text frame with subcommand 17, the subcommand getFirmwareVersion
            // queries.
            int i = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 17;
            byte[] txt = new byte[16];
            int count = FirmwareVersion.Length;
            txt = System.Text.Encoding.ASCII.GetBytes(FirmwareVersion);
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
            {
                // Only the text is cached. firmwareVersions is parsed only in the constructor, so
                // the laser-power and power-calibration formats do not change until the device
                // object is rebuilt.
                firmwareVersion = FirmwareVersion;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 波段1原始校准系数
        /// </summary>
        /// <returns></returns>
        public override double[] getWavelengthCalicoeff()
        {
            // Read as four ASCII replies for subcommands 1 to 4, parsed with the invariant
            // culture, and cached only when all four parse. Any failed write or parse error
            // returns null and leaves the cache empty, so the next call retries.
            if (WavelengthCalicoeff != null)
                return WavelengthCalicoeff;
            String[] strC = new String[4];
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 0x01;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[0] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x02;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[1] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x03;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[2] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x04;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[3] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            try
            {
                Utils.log("WavelengthCalicoeff=" + String.Join(",", strC));
                double[] values = new double[strC.Length];
                for (int i = 0; i < strC.Length; i++)
                {
                    if (strC[i] == null)
                        return null;
                    values[i] = Convert.ToDouble(strC[i], CultureInfo.InvariantCulture);
                }
                WavelengthCalicoeff = values;
                return WavelengthCalicoeff;
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// 获得YJ-1相对拉曼偏移
        /// </summary>
        /// <returns></returns>
        public override double[] getYJCalicoeff()
        {
            if (YJCalicoeff != null)
                return YJCalicoeff;
            // Five coefficients come from subcommands 0x1B to 0x1F, in order.
            int length = 5;
            String[] strC = new String[length];
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 0x1B;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[0] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x1C;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[1] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x1D;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[2] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x1E;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[3] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x1F;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[4] = Encoding.ASCII.GetString(cmd.EP1Read(true));

            try
            {
                Utils.log("YJCalicoeff=" + String.Join(",", strC));
                double[] values = new double[length];
                // Counts every zero value wherever it sits, and more than one zero rejects the
                // whole set. So 1, 2, 0, 0, 0 returns null, while 1, 2, 3, 4, 0 is accepted and
                // cached.
                int lastZeroCount = 0;
                for (int i = 0; i < strC.Length; i++)
                {
                    if (strC[i] == null)
                        return null;
                    values[i] = Convert.ToDouble(strC[i], CultureInfo.InvariantCulture);
                    if (values[i] == 0)
                        lastZeroCount++;
                }
                if (lastZeroCount > 1)
                    return null;
                YJCalicoeff = values;
                return YJCalicoeff;
            }
            catch (Exception)
            {

            }
            return null;
        }
        /// <summary>
        /// 荧光曲线计算系数
        /// </summary>
        /// <returns></returns>
        public override double[] getNonLinearCalicoeff()
        {
            // A cached set is returned and logged on every call.
            if (NonlinearCoeff != null)
            {
                Utils.log("NonLinearCalicoeff=" + String.Join(",", NonlinearCoeff));
                return NonlinearCoeff;
            }
            // Eight coefficients come from subcommands 6 to 13, in order; the same caching and
            // retry rules apply as for the wavelength coefficients.
            String[] strC = new String[8];
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 0x06;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[0] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x07;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[1] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x08;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[2] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x09;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[3] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 10;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[4] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 11;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[5] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 12;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[6] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 13;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[7] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            try
            {
                Utils.log("NonLinearCalicoeff=" + String.Join(",", strC));
                double[] values = new double[8];
                for (int i = 0; i < strC.Length; i++)
                {
                    if (strC[i] == null)
                        return null;
                    values[i] = double.Parse(strC[i], CultureInfo.InvariantCulture);
                }
                NonlinearCoeff = values;
                return NonlinearCoeff;
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override double[] getYCaliCoeff()
        {
            if (YCalicoeff != null)
                return YCalicoeff;
            // Six coefficients come from subcommands 0x15 to 0x1A, in order.
            String[] strC = new String[6];
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 0x15;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[0] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x16;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[1] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x17;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[2] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x18;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[3] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 0x19;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[4] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            b[0] = 5;
            b[1] = 26;
            if (!cmd.EP1Write(b, true))
                return null;
            strC[5] = Encoding.ASCII.GetString(cmd.EP1Read(true));
            try
            {
                Utils.log("YCalicoeff==" + String.Join(",", strC));
                double[] values = new double[6];
                for (int i = 0; i < strC.Length; i++)
                {
                    if (strC[i] == null)
                        return null;
                    values[i] = double.Parse(strC[i], CultureInfo.InvariantCulture);
                }
                YCalicoeff = values;
                return YCalicoeff;
            }
            catch (Exception)
            {

            }
            return null;
        }
        public override bool setSlit(string slit)
        {
            // Uses the text frame with subcommand 16, the one getSlit reads; the cached slit
            // changes only on success.
            int i = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 16;
            byte[] txt = new byte[16];
            int count = slit.Length;
            txt = System.Text.Encoding.ASCII.GetBytes(slit);
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
            {
                this.slit = slit;
                return true;
            }
            return false;
        }
        public override bool setLaserWavelength(string Laserwavelength)
        {
            // A null value, or one containing '*', is refused before sending; the coefficient
            // setters skip '*' entries by the same rule.
            if (Laserwavelength == null || Laserwavelength.Contains('*'))
                return false;
            int i = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 5;
            byte[] txt = new byte[16];
            txt = System.Text.Encoding.ASCII.GetBytes(Laserwavelength);
            int count = Laserwavelength.Length;
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
            {
                // The text is stored as an integer only after the write succeeds.
                this.excitedWaveLength = Convert.ToInt32(Laserwavelength);
                return true;
            }
            return false;
        }

        public override int getLaserWavelength()
        {
            // The reply may hold several comma-separated fields; only the first is parsed, so
            // "785,1" gives 785.
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 5;
            if (!cmd.EP1Write(b, true))
                return excitedWaveLength;

            string ms = Encoding.ASCII.GetString(cmd.EP1Read(true));
            // Starts from the current value, so a reply that does not parse leaves both the field
            // and the result unchanged.
            int lw = excitedWaveLength;
            try
            {
                if (ms.Contains(','))
                    lw = int.Parse(ms.Split(',')[0]);
                else
                    lw = int.Parse(ms);
                excitedWaveLength = lw;
            }
            catch { }
            return lw;
        }

        /// <summary>
        /// 非线性系数（只能荧光方案）
        /// </summary>
        /// <param name="NonLinearCalicoeff"></param>
        /// <returns></returns>
        public override bool setNonLinearCalicoeff(string[] NonLinearCalicoeff)
        {
            // Counts accepted writes. The cache is replaced only when every entry was written, so
            // one skipped or failed entry returns false and keeps the old cache, even though the
            // other entries reached the device.
            int i = 0;
            byte[] b = new byte[18];
            byte[] txt = new byte[16];
            b[0] = 6;
            b[1] = 0x06;
            // Coefficients go to consecutive device slots starting at the first subcommand; a
            // skipped entry keeps its slot.
            for (int j = 0; j < NonLinearCalicoeff.Length; j++, b[1]++)
            {
                // Each entry goes out as its own 18-byte text frame, reusing b with the tail
                // zero-filled after the text.
                if (NonLinearCalicoeff[j] == null || NonLinearCalicoeff[j].Length == 0 || NonLinearCalicoeff[j].Contains('*'))
                    continue;
                int k = 0;
                txt = System.Text.Encoding.ASCII.GetBytes(NonLinearCalicoeff[j]);
                int count = txt.Length;
                for (k = 0; k < count; k++)
                    b[k + 2] = txt[k];
                k += 2;
                for (; k < 18; k++)
                    b[k] = 0;
                if (cmd.EP1Write(b, true))
                    ++i;
            }
            if (i == NonLinearCalicoeff.Length)
            {
                // The cache is parsed from the strings as given, with the invariant culture.
                NonlinearCoeff = new double[i];
                for (int n = 0; n < i; n++)
                    NonlinearCoeff[n] = double.Parse(NonLinearCalicoeff[n], CultureInfo.InvariantCulture);

                return true;
            }
            return false;
        }
        public override bool setYCaliCoeff(string[] YCaliCoeff)
        {
            int i = 0;
            byte[] b = new byte[18];
            byte[] txt = new byte[16];
            // Values pass through Utils.formatLength before encoding, but the cache below parses
            // the strings as given.
            Utils.log("YCalicoeff===" + String.Join(",", YCaliCoeff));
            b[0] = 6;
            b[1] = 0x15;
            // Subcommands count up from 0x15, the six slots getYCaliCoeff reads.
            for (int j = 0; j < YCaliCoeff.Length; j++, b[1]++)
            {
                if (YCaliCoeff[j] == null || YCaliCoeff[j].Length == 0 || YCaliCoeff[j].Contains('*'))
                    continue;
                int k = 0;
                txt = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(YCaliCoeff[j]));
                int count = txt.Length;
                for (k = 0; k < count; k++)
                    b[k + 2] = txt[k];
                k += 2;
                for (; k < 18; k++)
                    b[k] = 0;
                if (cmd.EP1Write(b, true))
                    ++i;
                Utils.log("YCalicoeff=order==" + b[1]);
            }
            if (i == YCaliCoeff.Length)
            {
                YCalicoeff = new double[i];
                for (int n = 0; n < i; n++)
                    YCalicoeff[n] = double.Parse(YCaliCoeff[n], CultureInfo.InvariantCulture);
                Utils.log("YCalicoeff===" + String.Join(",", YCalicoeff));
                return true;
            }
            return false;
        }
        public override bool setWavelengthCalicoeff(string[] WavelengthCalicoeff)
        {
            int i = 0;
            byte[] b = new byte[18];
            byte[] txt = new byte[16];
            b[0] = 6;
            b[1] = 0x01;
            // Subcommands count up from 1, matching the four slots getWavelengthCalicoeff reads.
            for (int j = 0; j < WavelengthCalicoeff.Length; j++, b[1]++)
            {
                if (WavelengthCalicoeff[j] == null || WavelengthCalicoeff[j].Length == 0 || WavelengthCalicoeff[j].Contains('*'))
                    continue;
                int k = 0;
                txt = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(WavelengthCalicoeff[j]));
                int count = txt.Length;
                for (k = 0; k < count; k++)
                    b[k + 2] = txt[k];
                k += 2;
                for (; k < 18; k++)
                    b[k] = 0;
                if (cmd.EP1Write(b, true))
                    ++i;
            }
            if (i == WavelengthCalicoeff.Length)
            {
                this.WavelengthCalicoeff = new double[i];
                for (int n = 0; n < i; n++)
                    this.WavelengthCalicoeff[n] = double.Parse(WavelengthCalicoeff[n], CultureInfo.InvariantCulture);
                // Both derived arrays are cleared and recomputed at once, so they reflect the new
                // coefficients.
                waveLength = null;
                waveNumber = null;
                getWavelengths();
                getWavenumbers();
                return true;
            }
            return false;
        }

        public override bool setYJCalicoeff(string[] yjCoeff)
        {
            int i = 0;
            byte[] b = new byte[18];
            byte[] txt = new byte[16];
            b[0] = 6;
            b[1] = 0x1B;
            Utils.log("setYJCalicoeff = " + String.Join(",", yjCoeff));
            // Subcommands count up from 0x1B, the five slots getYJCalicoeff reads.
            for (int j = 0; j < yjCoeff.Length; j++, b[1]++)
            {
                if (yjCoeff[j] == null || yjCoeff[j].Length == 0 || yjCoeff[j].Contains('*'))
                    continue;
                int k = 0;
                txt = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(yjCoeff[j]));
                int count = txt.Length;
                for (k = 0; k < count; k++)
                    b[k + 2] = txt[k];
                k += 2;
                for (; k < 18; k++)
                    b[k] = 0;
                if (cmd.EP1Write(b, true))
                    ++i;
            }
            Utils.log("setYJCalicoeff = " + i);
            if (i == yjCoeff.Length)
            {
                // The cache is always five long; with fewer inputs the remaining slots stay 0.
                this.YJCalicoeff = new double[5];
                for (int n = 0; n < i; n++)
                    this.YJCalicoeff[n] = double.Parse(yjCoeff[n], CultureInfo.InvariantCulture);
                waveLength = null;
                waveNumber = null;
                getWavelengths();
                getWavenumbers();
                return true;
            }
            return false;
        }
        /// <summary>
        /// 设置用以计算坐标的非线性多项式阶数
        /// </summary>
        /// <param name="NonlinearOrder"></param>
        /// <returns></returns>
        public override bool setNonlinearOrder(string NonlinearOrder)
        {
            // The order is sent as formatted text under subcommand 0x0E, the one getNonlinearOrder
            // reads; nothing is cached.
            int i = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 0x0E;
            byte[] txt = new byte[16];
            txt = System.Text.Encoding.ASCII.GetBytes(Utils.formatLength(NonlinearOrder));
            int count = txt.Length;
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }

        /// <summary>
        /// 坏点信息
        /// </summary>
        /// <param name="BadPoint"></param>
        /// <returns></returns>
        public override bool setBadPoint(string BadPoint)
        {
            // "0" is widened to "0000", which getBadPoint turns into a single 0.
            if ("0".Equals(BadPoint))
                BadPoint = "0000";

            int i = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 0x12;
            byte[] txt = new byte[16];
            txt = System.Text.Encoding.ASCII.GetBytes(BadPoint);
            int count = txt.Length;
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
            {
                // After a successful write the text is split into four-digit groups, as in
                // getBadPoint, and replaces the cache; "01230456" gives 123 and 456. Unlike
                // getBadPoint, this does not strip non-digit characters.
                int numberS = (int)Math.Ceiling((BadPoint.Length / 4.0));
                int[] bad = new int[numberS];
                for (i = 0; i < numberS; i++)
                {
                    String tp = "";
                    if (BadPoint.Length < i * 4 + 4)
                    {
                        tp = BadPoint.Substring(i * 4, BadPoint.Length % 4);
                    }
                    else
                    {
                        tp = BadPoint.Substring(i * 4, 4);
                    }
                    bad[i] = int.Parse(tp);
                }
                Badpoint = bad;
                return true;
            }
            return false;
        }

        public override bool setPowerCalicoeff(string PowerCalicoeff)
        {
            int i = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 0x0F;
            byte[] txt = new byte[16];
            // isNew selects the same two string formats that getPowerCalicoeff parses, so a value
            // written here reads back the same way.
            bool isNew = (firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156);
            // "0" becomes an all-zero value in the format that isNew selects.
            if (PowerCalicoeff.Equals("0"))
            {
                if (isNew)
                    PowerCalicoeff = "0000000000000000";
                else
                    PowerCalicoeff = "A000000000";
            }
            // Sent in the text frame under subcommand 0x0F, the one getPowerCalicoeff reads.
            txt = System.Text.Encoding.ASCII.GetBytes(PowerCalicoeff);
            int count = txt.Length;
            for (i = 0; i < count; i++)
                b[i + 2] = txt[i];
            i += 2;
            for (; i < 18; i++)
                b[i] = 0;
            if (cmd.EP1Write(b, true))
            {
                // The cache is updated only when the text matches the expected format and length.
                // Otherwise the method still returns true after the write, but the previous cached
                // values remain.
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
                else
                {
                    if (PowerCalicoeff.StartsWith("A0") && PowerCalicoeff.Length >= 10)
                    {
                        this.PowerCalicoeff = new double[4];
                        this.PowerCalicoeff[0] = int.Parse(PowerCalicoeff.Substring(2, 2));
                        this.PowerCalicoeff[1] = int.Parse(PowerCalicoeff.Substring(4, 2));
                        this.PowerCalicoeff[2] = int.Parse(PowerCalicoeff.Substring(6, 2));
                        this.PowerCalicoeff[3] = int.Parse(PowerCalicoeff.Substring(8, 2));
                    }
                }
                return true;
            }
            return false;
        }

        //***************DOOT命令**********************//
        /// <summary>
        ///  设置LD恒流源驱动
        /// </summary>
        /// <returns></returns>
        public override bool setLDOn()
        {
            // Like the other switch commands, this sends a 3-0-x frame whose last byte selects the
            // action; the paired off command differs only in that byte.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x31;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }
        /// <summary>
        ///  设置LD恒流源驱动
        /// </summary>
        /// <returns></returns>
        public override bool setLDOff()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x30;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }

        /// <summary>
        /// 激光器发射开关
        /// </summary>
        /// <returns></returns>
        public override bool setLaserPowerOn()
        {
            // Same 3-0-x frame with its own action byte; the result is only whether the write
            // succeeded.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x21;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }
        /// <summary>
        /// 激光器发射开关
        /// </summary>
        /// <returns></returns>
        public override bool setLaserPowerOff()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x20;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }

        //**************DOOT下命令****************//
        /// <summary>
        /// 设置半导体制冷
        /// </summary>
        /// <returns></returns>
        public override bool setTECOn()
        {
            // Same 3-0-x switch frame, with the paired off command differing in the last byte.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x41;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }

        /// <summary>
        /// 设置半导体制冷
        /// </summary>
        /// <returns></returns>
        public override bool setTECOff()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x40;
            if (cmd.EP1Write(b, true))
                return true;
            return false;
        }

        //***********读取数据带数据长度返回**********//
        /// <summary>
        /// 获取激光器状态
        /// </summary>
        /// <returns></returns>
        public override byte[] readLaserState()
        {
            // Returns the raw reply to the subcommand 19 query, or null when the write fails.
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 19;
            if (!cmd.EP1Write(b, true))
                return null;
            return cmd.EP1Read(true);
        }

        //**************命令****************//
        /// <summary>
        /// 设置半导体制冷温度
        /// </summary>
        /// <param name="Temperature"></param>
        /// <returns></returns>
        public override bool setTECTemperature(int Temperature)
        {
            // The temperature is clamped to -20..60 and sent as a sign byte (1 for negative)
            // followed by the magnitude, so -15 gives 4, 4, 1, 15.
            if (Temperature < -20)
                Temperature = -20;
            else if (Temperature > 60)
                Temperature = 60;
            byte[] b = new byte[4];
            b[0] = 4;
            b[1] = 4;
            b[2] = 0;
            if (Temperature < 0)
                b[2] = 1;
            b[3] = Convert.ToByte(Math.Abs(Temperature));
            return cmd.EP1Write(b, true);
        }

        /// <summary>
        /// CCD制冷温度
        /// </summary>
        /// <returns></returns>
        public override float getCCDTECTemperature()
        {
            // The state reply is read as a sign byte, whole degrees, and a fraction byte.
            byte[] st = getCCDTECState();
            // -273 marks a reading that could not be taken.
            if (st == null || st.Length < 3)
                return -273f;
            // Raising -1 to byte 0 gives the sign, so an odd sign byte negates byte 1. Byte 2 is
            // appended as decimal digits after the point: for 1, 12, 5 the text is "-12.5", and a
            // fraction byte of 25 would give ".25".
            String intS = (Math.Pow(-1.0, Convert.ToInt32(st[0])) * Convert.ToInt32(st[1])).ToString();
            String dot = ".";
            int m = Convert.ToInt32(st[2]);
            String temp = intS + dot + m;
            try
            {
                return float.Parse(temp, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                Utils.log("error: getCCDTECTemperature temp = " + temp);
                return -273f;
            }
        }
        /// <summary>
        /// CCD温度是否达到目标温度 低于1度时
        /// </summary>
        /// <returns></returns>
        public override bool isCCDTECSuccess()
        {
            // A failed reading (-273) lies outside the reachable setpoints of -30 to 60, so it
            // never counts as reached.
            float currentTemp = getCCDTECTemperature();
            // Compares against the last setpoint sent with setCCDTECTemperature; the field starts
            // at -10.
            return Math.Abs(this.targetTemperature - currentTemp) < 1;
        }

        /// <summary>
        /// 设置触发方式
        /// </summary>
        /// <param name="TriggerMode"></param>
        /// <returns></returns>
        public override bool setTriggerMode(int TriggerMode)
        {
            // Sent as a single byte after the command 10 header; values over 255 make
            // Convert.ToByte throw OverflowException.
            Utils.log("setTriggerMode = " + TriggerMode);
            byte[] b = new byte[3];
            b[0] = 10;
            b[1] = 0;
            b[2] = Convert.ToByte(TriggerMode);
            return cmd.EP1Write(b, true);
        }
        /// <summary>
        /// 设置光谱检测打开 (EF.0>0,  D1.4=AA )
        /// </summary>
        /// <returns></returns>
        public override bool setMBOn()
        {
            // Returns false without sending anything when neither the device reply nor the
            // firmware fallback reports board control.
            if (isSupportedBoarderControl())
            {

                byte[] resp = new byte[16];
                if (checkReadyD1(resp))    //如果已经开启直接返回成功
                {
                    Utils.log("setMBOn is on");
                    // MBStatus is set on both success paths and left unchanged on every failure
                    // path.
                    return MBStatus = true;
                }
                Utils.log("setMBOn is off");

                byte[] b = new byte[3];
                b[0] = 3;
                b[1] = 0;
                b[2] = 0x12;
                if (cmd.EP1Write(b, true))
                {
                    // Waits 500 ms, then polls every 100 ms; after 100 polls (10 s on top of the
                    // first wait) it gives up with false.
                    Thread.Sleep(500);
                    int timeC = 0;
                    while (!checkReadyD1(resp))
                    {
                        try
                        {
                            Thread.Sleep(100);
                            timeC += 100;
                            if (timeC >= 10000)//超过10s开机设备无响应
                            {
                                Utils.log("setMBOn timeout");
                                return false;
                            }
                        }
                        catch (Exception)
                        {
                            Utils.log("setMBOn error");
                            return false;
                        }
                    }
                    Utils.log("setMBOn OK");
                    //采集数据清空缓冲区
                    int timeD = 0;
                    // Frames left in the device are read and discarded while the 0xEF count is
                    // above zero, at most 7 reads (timeD 0 through 6), with a 100 ms pause after
                    // each read except the last.
                    while (checkReadyEF())
                    {
                        Utils.log("EF > 0");
                        getSingleSpectrumRaw(4096);
                        if (timeD > 5)
                        {
                            break;
                        }
                        timeD++;
                        Thread.Sleep(100);
                    }
                    return MBStatus = true;
                }
            }
            return false;
        }

        private bool checkReadyEF()
        {
            // Vendor control-IN request 0xEF; true when the first reply byte is above zero, false
            // when the request fails.
            UsbSetupPacket setupPack = new UsbSetupPacket();
            setupPack.RequestType = 0xC0;
            setupPack.Request = 0xEF;
            setupPack.Length = 2;
            setupPack.Index = 0;
            setupPack.Value = 0;
            int length = 16;
            byte[] ep0Read = cmd.GetEP0Data(setupPack, length);
            if (ep0Read != null)
                return ep0Read[0] > 0;
            return false;
        }


        private bool checkReadyD1(byte[] response)
        {
            // Vendor control-IN request 0xD1; MB counts as on when reply byte 4 is 0xAA.
            UsbSetupPacket setupPack = new UsbSetupPacket();
            setupPack.RequestType = 0xC0;
            setupPack.Request = 0xD1;
            setupPack.Length = 2;
            setupPack.Index = 0;
            setupPack.Value = 0;
            int length = 10;
            // A failed request counts as not ready; the response argument is not filled.
            byte[] reply = cmd.GetEP0Data(setupPack, length);
            return reply != null && reply[4] == 0xAA;
        }
        /// <summary>
        /// 设置光谱检测关闭
        /// </summary>
        /// <returns></returns>
        public override bool setMBOff()
        {
            // MBStatus is cleared only after the device accepts the command, so a failed write
            // leaves it unchanged.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x10;
            if (!cmd.EP1Write(b, true)) return false;
            MBStatus = false;
            return true;
        }
        public override bool setIsSupportedBoarderControl(bool flag)
        {
            // Writes 160 followed by 17 or 0 under subcommand 20; isSupportedBoarderControl reads
            // the same pair back.
            byte[] b = new byte[4];
            b[0] = 6;
            b[1] = 20;
            b[2] = 160;
            b[3] = flag ? (byte)17 : (byte)0;
            return cmd.EP1Write(b, true);
        }
        public override bool isSupportedBoarderControl()
        {
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 20;
            if (!cmd.EP1Write(b, true))
                return false;
            // An explicit 160/17 or 160/0 reply decides the answer directly; any other reply falls
            // back to the firmware version.
            byte[] reply = cmd.EP1Read(true);
            if (reply != null && reply[0] == 160 && reply[1] == 17)
                return true;
            if (reply != null && reply[0] == 160 && reply[1] == 00)
                return false;
            // For the fallback, the first three characters of the version are read as a number.
            // For example, "2.5" gives 2.5 and passes, while unreadable text leaves 0 and fails.
            double firm = 0;
            if (firmwareVersion != null)
            {
                try
                {
                    firm = double.Parse(firmwareVersion.Substring(0, 3), CultureInfo.InvariantCulture);
                }
                catch { }
            }
            return firm >= 2.4;
        }
        //********* CCD 制冷控制 *************//

        /// <summary>
        /// CCD制冷控制
        /// </summary>
        /// <returns></returns>
        public override bool setCCDTECPowerOn()
        {
            // The four CCD cooling switches share the 3-0-x frame and differ only in the action
            // byte.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x51;
            return cmd.EP1Write(b, true);
        }


        public override bool setCCDTECPowerOff()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x50;
            return cmd.EP1Write(b, true);
        }

        public override bool setCCDTECEnable()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x61;
            return cmd.EP1Write(b, true);
        }


        public override bool setCCDTECUnable()
        {
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x60;
            return cmd.EP1Write(b, true);
        }

        public override bool setCCDTECTemperature(int Temperature)
        {
            // The temperature is clamped to -30..60 and stored as the target for isCCDTECSuccess
            // before sending, so the target changes even when the write fails. For example, -25
            // goes out as 3, 0, 0x62, 1, 25.
            if (Temperature < -30)
                Temperature = -30;
            else if (Temperature > 60)
                Temperature = 60;
            targetTemperature = Temperature;
            byte[] b = new byte[5];
            b[0] = 3;
            b[1] = 0;
            b[2] = 0x62;
            b[3] = 0;
            if (Temperature < 0)
                b[3] = 1;
            b[4] = Convert.ToByte(Math.Abs(Temperature));
            return cmd.EP1Write(b, true);
        }

        public override byte[] getCCDTECState()
        {
            // Queries with action byte 99 and returns the raw reply, which getCCDTECTemperature
            // decodes; null on a failed write.
            byte[] b = new byte[3];
            b[0] = 3;
            b[1] = 0;
            b[2] = 99;
            if (!cmd.EP1Write(b, true))
                return null;
            return cmd.EP1Read(true);
        }
        /// <summary>
        /// 通用数据读取
        /// </summary>
        /// <returns></returns>
        public override byte[] universalDataRead()
        {
            // Reads 512 bytes as 32 blocks of 16, one query per block, with the subcommand
            // counting from 0xE0 up to 0xFF. Each block lands at offset i * 16. A failed write
            // returns null and discards the blocks already read.
            byte[] data = new byte[512];
            byte[] b = new byte[2];
            b[0] = 5;
            b[1] = 0xE0;
            for (int i = 0; i < 32; i++)
            {
                if (cmd.EP1Write(b, true))
                {
                    // A 3 ms pause separates each query from its read.
                    Thread.Sleep(3);
                    byte[] temp = cmd.EP1Read(true);
                    Array.Copy(temp, 0, data, i * 16, 16);
                    ++b[1];
                }
                else
                {
                    return null;
                }
            }
            return data;
        }
        public override bool universalDataWrite(byte[] data)
        {
            // Only a buffer of exactly 512 bytes is accepted.
            if (data == null || data.Length != 512)
            {
                return false;
            }
            byte[][] dataBlocks = new byte[32][];
            int i = 0;
            // With the length fixed at 512, this always yields 32 blocks of 16 bytes.
            for (; i < data.Length && i < 32; i++)
            {
                byte[] dataBlock = new byte[16];
                Array.Copy(data, i * 16, dataBlock, 0, 16);
                dataBlocks[i] = dataBlock;
            }

            int validFlag = 0;
            byte[] b = new byte[18];
            b[0] = 6;
            b[1] = 0xE0;
            // Every block is sent even after a failure, with the subcommand rising from 0xE0 and a
            // 3 ms pause after each. The result is true only when all 32 writes succeeded.
            for (i = 0; i < 32; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    b[j + 2] = dataBlocks[i][j];
                }
                if (cmd.EP1Write(b, true))
                    ++validFlag;
                ++b[1];
                Thread.Sleep(3);
            }
            Utils.log("validflag = " + validFlag);
            if (validFlag == dataBlocks.GetLength(0))
                return true;
            else
                return false;
        }


        public override bool setTriggerDelayEnable(bool enable)
        {
            byte[] b = new byte[2];
            // Command 8 with 1 or 0 as the second byte.
            b[0] = 8;
            b[1] = enable ? (byte)1 : (byte)0;
            if (cmd.EP1Write(b, true))
                return true;
            else
                return false;
        }

        public override bool setTriggerDelayTime(double delayTime)
        {
            //delayTime单位ms
            if (delayTime <= 0)
                return false;
            // Zero or negative delays are refused. The ms value is scaled by 48, rounded and sent
            // as four big-endian bytes, so 2.5 ms gives 120, sent as 0, 0, 0, 120.
            int timeFlag = Convert.ToInt32(delayTime * 48);
            byte[] b = new byte[6];
            b[0] = 8;
            b[1] = 2;
            b[2] = Convert.ToByte(timeFlag / 0x10000 / 0x100 % 0x100);
            b[3] = Convert.ToByte(timeFlag / 0x10000 % 0x100);
            b[4] = Convert.ToByte(timeFlag / 0x100 % 0x100);
            b[5] = Convert.ToByte(timeFlag % 0x100);

            return cmd.EP1Write(b, true);
        }

        public override double getTriggerDelayTime()
        {
            byte[] b = new byte[2];
            b[0] = 8;
            b[1] = 0x52;
            if (!cmd.EP1Write(b, true))
                return 0;
            // Reply bytes 2 to 5 hold a big-endian count that is divided by 48 to give ms, the
            // inverse of the setter's scaling; a count of 120 gives 2.5.
            byte[] reply = cmd.EP1Read(true).Take(6).Skip(2).ToArray();
            int trigger = Utils.bytesToIntBigEndian(reply);
            return trigger * 1.0 / 48;
        }

        public override bool setLampEnable(bool enable)
        {
            // Command 7 with 1 or 0 as the second byte.
            byte[] b = new byte[2];
            b[0] = 7;
            b[1] = enable ? (byte)1 : (byte)0;
            if (cmd.EP1Write(b, true))
                return true;
            else
                return false;
        }

        public override bool setLampDelayTime(double delayTime)
        {
            //delayTime单位ms
            if (delayTime <= 0)
                return false;
            // Same scaling by 48 and four-byte big-endian layout as setTriggerDelayTime, under
            // command 7 subcommand 2.
            int timeFlag = Convert.ToInt32(delayTime * 48);
            byte[] b = new byte[6];
            b[0] = 7;
            b[1] = 2;
            b[2] = Convert.ToByte(timeFlag / 0x10000 / 0x100 % 0x100);
            b[3] = Convert.ToByte(timeFlag / 0x10000 % 0x100);
            b[4] = Convert.ToByte(timeFlag / 0x100 % 0x100);
            b[5] = Convert.ToByte(timeFlag % 0x100);
            return cmd.EP1Write(b, true);
        }

        public override bool setLampWidth(double width)
        {
            //width单位ms
            if (width <= 0)
                return false;
            // Command 7 subcommand 3, with the same encoding.
            int timeFlag = Convert.ToInt32(width * 48);
            byte[] b = new byte[6];
            b[0] = 7;
            b[1] = 3;
            b[2] = Convert.ToByte(timeFlag / 0x10000 / 0x100 % 0x100);
            b[3] = Convert.ToByte(timeFlag / 0x10000 % 0x100);
            b[4] = Convert.ToByte(timeFlag / 0x100 % 0x100);
            b[5] = Convert.ToByte(timeFlag % 0x100);
            return cmd.EP1Write(b, true);
        }

        public override bool setLampInterval(double interval)
        {
            //interval单位ms
            if (interval <= 0)
                return false;
            // Command 7 subcommand 4, with the same encoding.
            int timeFlag = Convert.ToInt32(interval * 48);
            byte[] b = new byte[6];
            b[0] = 7;
            b[1] = 4;
            b[2] = Convert.ToByte(timeFlag / 0x10000 / 0x100 % 0x100);
            b[3] = Convert.ToByte(timeFlag / 0x10000 % 0x100);
            b[4] = Convert.ToByte(timeFlag / 0x100 % 0x100);
            b[5] = Convert.ToByte(timeFlag % 0x100);
            return cmd.EP1Write(b, true);
        }


        public override double getLampDelayTime()
        {
            // Decoded like getTriggerDelayTime: reply bytes 2 to 5, big-endian, divided by 48.
            byte[] b = new byte[2];
            b[0] = 8;
            b[1] = 0x52;
            if (!cmd.EP1Write(b, true))
                return 0;
            byte[] reply = cmd.EP1Read(true).Take(6).Skip(2).ToArray();
            int trigger = Utils.bytesToIntBigEndian(reply);
            return trigger * 1.0 / 48;

        }


        public override double getLampWidth()
        {
            // Query 8/0x53, decoded the same way.
            byte[] b = new byte[2];
            b[0] = 8;
            b[1] = 0x53;
            if (!cmd.EP1Write(b, true))
                return 0;
            byte[] reply = cmd.EP1Read(true).Take(6).Skip(2).ToArray();
            int trigger = Utils.bytesToIntBigEndian(reply);
            return trigger * 1.0 / 48;
        }


        public override double getLampInterval()
        {
            // Query 8/0x54, decoded the same way.
            byte[] b = new byte[2];
            b[0] = 8;
            b[1] = 0x54;
            if (!cmd.EP1Write(b, true))
                return 0;
            byte[] reply = cmd.EP1Read(true).Take(6).Skip(2).ToArray();
            int trigger = Utils.bytesToIntBigEndian(reply);
            return trigger * 1.0 / 48;
        }




        public override bool isMBOn()
        {
            // Reflects the last successful setMBOn or setMBOff, not a fresh device query.
            return this.MBStatus;
        }
        public override void close()
        {
            // MB is switched off first, because setMBOff itself sends through cmd, which is closed
            // next.
            if (isMBOn())
                setMBOff();
            cmd.close();
        }

        public override bool isUsbConnected()
        {
            // Set to true at the end of the constructor; no code here clears it.
            return this.isConnected;
        }

        public override bool isSaturatedForCurrentSpectrum()
        {
            // Reflects the most recent getSpectrum that got past its null checks.
            return this.isSaturated;
        }

        public override bool isSpectrumValid()
        {
            // False after a getSpectrum call that returned null or an all-zero spectrum.
            return this.spectrumvalid_flag;
        }
    }
}
