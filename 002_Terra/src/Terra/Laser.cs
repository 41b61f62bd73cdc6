/*
 * Drives a laser unit over USB by building short byte frames and sending them through the
 * CommandControl held in cmd. Replies come back either as EP1 reads or as EP0 vendor control
 * transfers, and are parsed as ASCII text or big-endian integers. The constructor fills identity
 * fields from a split record and from the command object, then asks the device for its firmware
 * version and laser wavelength. The two numbers parsed from that firmware string then decide which
 * frame layout setLaserPower, getPowerCalicoeff and setPowerCalicoeff use. Several getters cache
 * device replies in inherited fields, and the setters refresh those caches only after a successful
 * write. The spectrum methods return null, false or empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using LibUsbDotNet;
using LibUsbDotNet.Main;
using Terra.utils;
using System.Globalization;

namespace Terra
{
    /// <summary>
    /// Device implementation in which every hardware action is a cmd.EP1Write, sometimes followed
    /// by cmd.EP1Read or cmd.GetEP0Data. In each frame, byte 0 selects a command group and byte 1
    /// usually a sub-command.
    /// </summary>
    class Laser : Device
    {

        /// <summary>
        /// The USB command channel shared by every method. close() shuts it, and after that no
        /// write can succeed.
        /// </summary>
        CommandControl cmd;
        /// <summary>
        /// Major and minor firmware numbers parsed in the constructor. They stay {0, 0} when the
        /// version string is shorter than 11 characters, has no '-', or splits into anything other
        /// than two parts, and in that case the oldest power-frame layout is chosen.
        /// </summary>
        int[] firmwareVersions = new int[2] { 0, 0};
        /// <summary>
        /// Reads filed[1] to filed[6] as index, serial, excitation wavelength, VID, PID and maximum
        /// laser power; filed[0] is not read. A non-numeric entry at any numeric position makes
        /// Convert.ToInt32 throw, and construction fails.
        /// </summary>
        public Laser(CommandControl Cmd, String[] filed)
        {

            this.cmd = Cmd;
            this.deviceManufacture = Cmd.deviceManufacture;
            this.deviceSerial = Cmd.deviceSerial;
            this.deviceProductType = Cmd.deviceProductType;

            this.type = DeviceConfig.type_laser;
            this.index = Convert.ToInt32(filed[1]);
            this.serialNumber = filed[2];
            this.excitedWaveLength = Convert.ToInt32(filed[3]);
            // The pixel count is fixed at 2048 whatever the record says.
            this.numberOfPixels = 2048;
            this.Vid = Convert.ToInt32(filed[4]);
            this.Pid = Convert.ToInt32(filed[5]);

            this.maxLaserPower = Convert.ToInt32(filed[6]);
            // This must run before getLaserWavelength and before any power call, because
            // firmwareVersions is derived from it. getFirmwareVersion only queries the device when
            // the field holds no value yet.
            firmwareVersion = getFirmwareVersion();
            if (firmwareVersion != null && firmwareVersion.Length > 10)
            {
                // Keeps the first 11 characters and drops the dots. Example: "02.51-01.56" becomes
                // "0251-0156", which splits into 251 and 156. A part that is not a plain integer
                // makes Convert.ToInt32 throw out of the constructor.
                string fv = firmwareVersion.Substring(0, 11).Replace(".","");
                if (fv.Contains("-"))
                {
                    string[] fvs = fv.Split('-');
                    if (fvs.Length == 2) {
                        firmwareVersions[0] = Convert.ToInt32(fvs[0]);
                        firmwareVersions[1] = Convert.ToInt32(fvs[1]);
                    }
                }
            }

            // Replaces excitedWaveLength with the device's stored value when the reply parses;
            // otherwise the value from the record stays.
            getLaserWavelength();
            // Set here whether or not the queries above succeeded.
            isConnected = true;

        }

        public override int getIndex()
        {
            return this.index;
        }

        public override void setYBinning(int binValue) { }

        public override void setBKCorrection(bool flag)
        {
            this.isRemoveBaseLine = flag;
        }

        /// <summary>
        /// Asks the command object, not the serialNumber field, so a value cached by
        /// setSerialNumber is not what this returns.
        /// </summary>
        public override string getSerialNumber()
        {
            return cmd.ForSerialNumber();
        }
        /// <summary>
        /// Sends 0x06 0x00 followed by the ASCII serial, zero-padded to 16 bytes. A serial longer
        /// than 16 characters overruns the 18-byte frame and throws before anything is sent.
        /// </summary>
        public override bool setSerialNumber(string sn)
        {
            if (sn == null || "".Equals(sn)) return false;
            int index = 0;
            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x00;
            byte[] data_temp = new byte[16];
            int count = sn.Length;
            data_temp = Encoding.ASCII.GetBytes(sn);
            for (index = 0; index < count; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            // The local serialNumber field is updated only after the device accepts the write.
            if (cmd.EP1Write(data, true))
            {
                this.serialNumber = sn;
                return true;
            }
            return false;
        }


        public override void setBoxcarWidth(int numberOfPixel)
        {
            this.BoxcarWidth = numberOfPixel;
        }
        public override void setScansToAverage(int averagetimes)
        {
            this.scansToAverage = averagetimes;
        }

        /// <summary>
        /// Clamps to 0 to 1200 and sends the value as two big-endian bytes. For example, 1000 is
        /// sent as 0x03 0xE8.
        /// </summary>
        public override bool setLaserCurrent(int current)
        {
            if (current < 0)
                current = 0;
            else if (current > 1200)
                current = 1200;

            byte[] data = new byte[4];
            data[0] = 0x04;
            data[1] = 0x02;

            data[2] = Convert.ToByte(current / 256);
            data[3] = Convert.ToByte(current % 256);
            return cmd.EP1Write(data, true);
        }




        /// <summary>
        /// Cached after the first non-empty reply. The reply text is reduced to the characters
        /// Utils.IsNumber accepts and then cut into 4-digit groups, each parsed as one pixel index.
        /// </summary>
        public override int[] getBadPoint()
        {
            if (this.Badpoint != null)
            {
                return this.Badpoint;
            }
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x12;
            if (!cmd.EP1Write(data, true)) return null;
            // Trim removes only surrounding whitespace; the digit filter below strips everything
            // else that is not numeric.
            String sDataStream = Encoding.ASCII.GetString(cmd.EP1Read(true)).Trim();
            String dataStream = "";
            foreach (char item in sDataStream)
            {
                if (Utils.IsNumber(item.ToString()))
                {
                    dataStream = dataStream + item;
                }
            }
            Utils.log(dataStream);
            // Rounds up so that a short tail becomes its own group. For example, 10 digits give 3
            // groups.
            int badCounts = (int)Math.Ceiling((float)(dataStream.Length) / 4);

            // An empty reply yields a one-element array holding 0. It is not cached, so the next
            // call queries the device again.
            if (badCounts == 0) return new int[1];
            this.Badpoint = new int[badCounts];
            for (int index = 0; index < badCounts; index++)
            {
                string tempString = "";
                // Only the last group can be short. Example: for "012345", the groups are "0123"
                // and then Substring(4, 6 % 4 = 2) = "45", giving [123, 45].
                if (dataStream.Length < (index * 4 + 4))
                {
                    tempString = dataStream.Substring(index * 4, dataStream.Length % 4);
                }
                else
                {
                    tempString = dataStream.Substring(index * 4, 4);
                }
                // "0000" maps to 0, which is the same value int.Parse would give.
                if (!"0000".Equals(tempString))
                {
                    Badpoint[index] = int.Parse(tempString);
                }
                else
                {
                    Badpoint[index] = 0;
                }
            }
            return this.Badpoint;
        }
        /// <summary>
        /// Returns the cached string when present; otherwise it sends 0x05 0x11 and returns the raw
        /// ASCII reply without storing it. The constructor does the storing.
        /// </summary>
        public override string getFirmwareVersion()
        {
            if (firmwareVersion != null) return firmwareVersion;
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x11;
            if (!cmd.EP1Write(data, true)) return null;
            return Encoding.ASCII.GetString(cmd.EP1Read(true));
        }

        /// <summary>
        /// bmRequestType 0xC0 is a vendor-specific device-to-host request. A null reply turns into
        /// an empty string instead of null.
        /// </summary>
        public override string getFpgaVersion()
        {
            UsbSetupPacket setp = new UsbSetupPacket();
            setp.RequestType = 0xC0;
            setp.Request = 0xD2;
            setp.Length = 2;
            setp.Index = 0x0;
            setp.Value = 0x0;
            int readLength = 10;
            byte[] response = cmd.GetEP0Data(setp, readLength);

            if (response != null)
            {
                return Encoding.ASCII.GetString(response);
            }
            return "";
        }


        /// <summary>
        /// Sends 0x06 0x05 with the wavelength as two big-endian binary bytes. For example, 785 is
        /// sent as 0x03 0x11. Values above 65535 make Convert.ToByte throw before sending.
        /// </summary>
        public override bool setExcitedWaveLength(int excitedWaveLength)
        {
            byte[] data = new byte[4];
            data[0] = 0x06;
            data[1] = 0x05;
            data[2] = Convert.ToByte(excitedWaveLength / 256);
            data[3] = Convert.ToByte(excitedWaveLength % 256);

            if (cmd.EP1Write(data, true))
            {
                this.excitedWaveLength = excitedWaveLength;
                return true;
            }
            return false;
        }
        public override int getMaxThresholdOfPixels() { return this.maxIntensity; }
        /// <summary>
        /// Returns -1 both when the write fails and when the reply is not a plain integer in ASCII.
        /// </summary>
        public override int getNonlinearOrder()
        {
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x0e;
            if (!cmd.EP1Write(data, true)) return -1;
            try
            {
                return Convert.ToInt32(Encoding.ASCII.GetString(cmd.EP1Read(true)));
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Cached only when one of the two reply layouts parses. A reply starting with "0000" gives
        /// four zeros, and a failed write, unparsable text or unknown layout gives the defaults
        /// {28, 43, 66, 89}; none of these is cached, so later calls ask again.
        /// </summary>
        public override double[] getPowerCalicoeff()
        {
            if (this.PowerCalicoeff != null)
            {
                return this.PowerCalicoeff;
            }
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x0F;
            if (cmd.EP1Write(data, true))
            {
                try
                {
                    string result = Encoding.ASCII.GetString(cmd.EP1Read(true));
                    // The Length > 4 guard means a bare "0000" reply does not take this shortcut
                    // and is parsed by the layouts below instead.
                    if (result.Length > 4 && result.Substring(0, 4).Equals("0000")) return new double[4];

                    // Newer layout: four 4-digit decimal groups, for example "0028004300660089"
                    // becomes 28, 43, 66, 89. With firmware 260-100 the minor check fails and the
                    // major is below 270, so the "A0" layout is used instead.
                    if ((firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156) || firmwareVersions[0] >= 270)
                    {
                        this.PowerCalicoeff = new double[4];
                        this.PowerCalicoeff[0] = int.Parse(result.Substring(0, 4));
                        this.PowerCalicoeff[1] = int.Parse(result.Substring(4, 4));
                        this.PowerCalicoeff[2] = int.Parse(result.Substring(8, 4));
                        this.PowerCalicoeff[3] = int.Parse(result.Substring(12, 4));
                        return this.PowerCalicoeff;
                    }
                    else if (result.StartsWith("A0"))
                    {
                        this.PowerCalicoeff = new double[4];
                        this.PowerCalicoeff[0] = int.Parse(result.Substring(2, 2));
                        this.PowerCalicoeff[1] = int.Parse(result.Substring(4, 2));
                        this.PowerCalicoeff[2] = int.Parse(result.Substring(6, 2));
                        this.PowerCalicoeff[3] = int.Parse(result.Substring(8, 2));
                        return this.PowerCalicoeff;
                    }
                }
                catch
                {
                }
            }
            return new double[] { 28, 43, 66, 89 };
        }
        /// <summary>
        /// Sends a 3-byte query whose last byte is zero. A failed write returns "SLIT25" without
        /// caching it, so the device is asked again next time.
        /// </summary>
        public override string getSlit()
        {
            if (this.slit != null)
            {
                return this.slit;
            }

            byte[] data = new byte[3];
            data[0] = 0x05;
            data[1] = 0x10;
            if (!cmd.EP1Write(data, true)) return "SLIT25";
            this.slit = Encoding.ASCII.GetString(cmd.EP1Read(true));
            return this.slit;
        }


        /// <summary>
        /// One of the 0x03 0x00 switch frames; only the third byte differs between them.
        /// </summary>
        public override bool setLaserAllOff()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x00;
            return cmd.EP1Write(data, true);
        }



        public override bool setLaserAllOn()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x11;
            return cmd.EP1Write(data, true);
        }


        /// <summary>
        /// Negative power is raised to 0. The major firmware number picks one of three encodings: a
        /// calibrated level at 270 and above, the raw power at 251 to 269, and a 12-bit calibrated
        /// level below 251.
        /// </summary>
        public override bool setLaserPower(int power)
        {
            if (power < 0) power = 0;
            Utils.log("firmVersion="+firmwareVersion + ", "+firmwareVersions[0]+"-"+ firmwareVersions[1]);
            byte[] data = new byte[4];
            data[0] = 0x04;

            // Firmware 270 and above converts power to a level with the calibration coefficients
            // and the record's maximum power. The level is then sent as two big-endian bytes on
            // sub-command 0x06, the same sub-command setLaserPWM uses, but without its 4800 cap.
            if (firmwareVersions[0] >= 270) {

                var coeff = getPowerCalicoeff();
                var level = Utils.calculateLevelByElectricity(coeff, power, this.maxLaserPower);
                Utils.log("setLaserPower-coeff=" + String.Join(",", coeff) + ", power=" + level.ToString() + ", power=" + level.ToString() + ", maxLaserPower=" + this.maxLaserPower.ToString());
                // On "TB" serials whose characters 4 and 5 read 23 or lower, the level is sent as
                // current instead. The serial must be at least 6 characters and numeric at 4..5,
                // or this throws.
                if (serialNumber.Contains("TB") && Convert.ToInt32(serialNumber.Substring(4, 2)) <= 23)
                {
                    return setLaserCurrent(level);
                }else{
                    data[1] = 0x06;
                    data[2] = Convert.ToByte(level / 256);
                    data[3] = Convert.ToByte(level % 256);
                }

            } else if (firmwareVersions[0] >= 251)
            {
                data[1] = 0x0001;
                data[2] = Convert.ToByte(power / 256);
                data[3] = Convert.ToByte(power % 256);
            }
            else
            {
                // Older firmware packs a 12-bit level across two bytes, with its low nibble in the
                // high half of byte 2. Example: level 0x2AB is sent as 0x2A 0xB0. Bits above 12
                // are lost to the byte casts.
                var level = Utils.calculateLevelByElectricity(this.getPowerCalicoeff(), power, this.maxLaserPower);
                data[1] = (byte)(level >> 4);
                data[2] = (byte)(level << 4);
            }

            return cmd.EP1Write(data, true);
        }


        /// <summary>
        /// Clamps to 0 to 4800 and sends the value big-endian on 0x04 0x06. setLaserPWMCorrect
        /// below does the same on 0x04 0x05.
        /// </summary>
        public override bool setLaserPWM(int number)
        {
            if (number < 0)
            {
                number = 0;
            }
            else if (number > 4800)
            {
                number = 4800;
            }

            byte[] data = new byte[4];
            data[0] = 0x04;
            data[1] = 0x06;
            data[2] = Convert.ToByte(number / 256);
            data[3] = Convert.ToByte(number % 256);
            return cmd.EP1Write(data, true);
        }

        public override bool setLaserPWMCorrect(int number)
        {
            if (number < 0)
            {
                number = 0;
            }
            else if (number > 4800)
            {
                number = 4800;
            }

            byte[] data = new byte[4];
            data[0] = 0x04;
            data[1] = 0x05;
            data[2] = Convert.ToByte(number / 256);
            data[3] = Convert.ToByte(number % 256);
            return cmd.EP1Write(data, true);
        }


        /// <summary>
        /// Clamps to 0 to 10000. For example, 10000 is sent as 0x27 0x10.
        /// </summary>
        public override bool setLaserPeriod(int Period)
        {
            if (Period < 0)
            {
                Period = 0;
            }
            else if (Period > 10000)
            {
                Period = 10000;
            }

            byte[] data = new byte[4];
            data[0] = 0x04;
            data[1] = 0x03;
            data[2] = Convert.ToByte(Period / 256);
            data[3] = Convert.ToByte(Period % 256);
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// Only the lower bound is enforced. The field is updated before the write, so it holds the
        /// new time even when the device rejects it.
        /// </summary>
        public override bool setIntegrationTime(double time)
        {
            if (time < minIntegrationTime) time = minIntegrationTime;
            this.integrationTime = time;
            Utils.log("time ="+ time.ToString() + ", integrationRatio="+integrationRatio.ToString());
            // Scales by integrationRatio, rounds, and sends the result as four big-endian bytes.
            // Example: a product of 100000 (0x000186A0) goes out as 00 01 86 A0.
            int intTime = Convert.ToInt32(time * integrationRatio);
            byte[] data = new byte[5];
            data[0] = 0x02;
            data[1] = Convert.ToByte(intTime / 256 / 256 / 256 % 256);
            data[2] = Convert.ToByte(intTime / 256 / 256 % 256);
            data[3] = Convert.ToByte(intTime / 256 % 256);
            data[4] = Convert.ToByte(intTime % 256);
            return cmd.EP1Write(data, true);
        }
        /// <summary>
        /// Reads bytes 0 to 3 of the EP0 0xD3 reply as a big-endian integer and divides by
        /// integrationRatio, which reverses setIntegrationTime's scaling. A null reply returns -1
        /// and leaves the field unchanged.
        /// </summary>
        public override double getIntegrationTime()
        {
            UsbSetupPacket setp = new UsbSetupPacket();
            setp.RequestType = 0xC0;
            setp.Request = 0xD3;
            setp.Length = 2;
            setp.Index = 0x0;
            setp.Value = 0x0;
            int readLength = 10;
            byte[] response = cmd.GetEP0Data(setp, readLength);

            if (response != null)
            {

                int longTime = ((response[0] & 0xff) << 24) |
                               ((response[1] & 0xff) << 16) |
                               ((response[2] & 0xff) << 8) |
                               ((response[3] & 0xff) << 0);
                this.integrationTime = longTime / integrationRatio;
                return this.integrationTime;
            }
            return -1;
        }

        /// <summary>
        /// Returns the cached array when it has elements; an empty array counts as not cached and
        /// is rebuilt. Each pixel index is turned into a wavelength by Utils from the coefficients
        /// that getWavelengthCalicoeff returns.
        /// </summary>
        public override double[] getWavelengths()
        {
            if (waveLength != null && waveLength.Length > 0)
            {
                return waveLength;
            }

            double[] WavelengthCalicoeff = getWavelengthCalicoeff();
            if (WavelengthCalicoeff == null)
            {
                return null;
            }

            // This local shadows the field; the count comes from getNumberOfPixels.
            int numberOfPixels = getNumberOfPixels();
            double[] wavelengths = new double[numberOfPixels];

            for (int i = 0; i < numberOfPixels; i++)
            {
                wavelengths[i] = Utils.getWavelengthFromWavelengthCaliCoeff(i, WavelengthCalicoeff);
            }

            this.waveLength = wavelengths;
            return wavelengths;
        }
        public override double[] getWavenumbers()
        {
            return null;
        }

        public override bool checkReadyForSpectrum() {
            return false;
        }

        bool SpectrumReadyToReadCheck()
        {
            

            return false;
        }

        public override void startListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            listenSpectrums.Add(ls);
        }
        public override void stopListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            listenSpectrums.Remove(ls);
        }

        public override double[] getSpectrum()
        {
            return null;

        }

        public override double[] getSpectrum(bool isFlu, bool isSmooth)
        {
            return null;
        }

        public override double[] getResetSpectrum() {
            return null;
        }


        /// <summary>
        /// Writes up to 16 ASCII characters on 0x06 0x11 and caches the string on success.
        /// firmwareVersions is not re-parsed, so the power-frame choice stays as it was set at
        /// construction.
        /// </summary>
        public override bool setFirmwareVersion(string FirmwareVersion)
        {
            int index = 0;
            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x11;
            byte[] data_temp = new byte[16];
            int count = FirmwareVersion.Length;
            data_temp = Encoding.ASCII.GetBytes(FirmwareVersion);
            for (index = 0; index < count; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            if (cmd.EP1Write(data, true))
            {
                this.firmwareVersion = FirmwareVersion;
                return true;
            }
            return false;

        }
        /// <summary>
        /// These four getters return empty arrays, never null, so callers can test Length instead
        /// of checking for null.
        /// </summary>
        public override double[] getWavelengthCalicoeff()
        {
            return new double[0];
        }
        public override double[] getYJCalicoeff()
        {
            return new double[0];
        }

        public override double[] getNonLinearCalicoeff() {
            return new double[0];
        }
        public override double[] getYCaliCoeff() {
            return new double[0];
        }

        /// <summary>
        /// Same 18-byte text frame as setSerialNumber, on sub-command 0x10. The slit cache is
        /// replaced only after a successful write. A null slit throws at Length.
        /// </summary>
        public override bool setSlit(string slit)
        {
            int index = 0;
            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x10;
            byte[] data_temp = new byte[16];
            int count = slit.Length;
            data_temp = Encoding.ASCII.GetBytes(slit);
            for (index = 0; index < count; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            if (cmd.EP1Write(data, true))
            {
                this.slit = slit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same sub-command as setExcitedWaveLength, but sends the value as ASCII text. A
        /// value containing '*' is refused before anything is sent.
        /// </summary>
        public override bool setLaserWavelength(string Laserwavelength)
        {
            if (Laserwavelength == null ||  Laserwavelength.Contains('*')) return false;

            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x05;

            // More than 16 encoded bytes overrun the frame and throw.
            byte[] data_temp = Encoding.ASCII.GetBytes(Laserwavelength);
            int index = 0;
            for (index = 0; index < data_temp.Length; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            Utils.log(Laserwavelength+" - " + index.ToString());
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            if (cmd.EP1Write(data, true))
            {
                // Parsing happens after the write. Text such as "785.5" is therefore sent and then
                // throws here, leaving excitedWaveLength unchanged.
                this.excitedWaveLength = Convert.ToInt32(Laserwavelength);
                return true;
            }
            return false;

        }
        /// <summary>
        /// Returns the cached excitedWaveLength when the query cannot be sent. Otherwise it takes
        /// the text before the first comma, so "785,xyz" gives 785. Any parse failure is swallowed
        /// and the current value is returned.
        /// </summary>
        public override int getLaserWavelength()
        {
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x05;
            if (!cmd.EP1Write(data, true)) return this.excitedWaveLength;
            string wave = Encoding.ASCII.GetString(cmd.EP1Read(true));
            Utils.log("Laserwavelength - "+wave);
            int laserWavelength = this.excitedWaveLength;
            try
            {
                if (wave.Contains(','))
                    laserWavelength = int.Parse(wave.Split(',')[0]);
                else
                    laserWavelength = int.Parse(wave);
                this.excitedWaveLength = laserWavelength;
            }
            catch { }
            return laserWavelength;
        }

        /// <summary>
        /// Each coefficient goes out in its own frame, and the sub-command goes up by one per entry
        /// (0x06, 0x07, ...); a skipped entry keeps its slot.
        /// </summary>
        public override bool setNonLinearCalicoeff(string[] NonLinearCalicoeff)
        {
            int index = 0;
            int succeed = 0;
            byte[] data = new byte[18];
            byte[] data_temp = new byte[16];
            data[0] = 0x06;
            data[1] = 0x06;

            for (int i = 0; i < NonLinearCalicoeff.Length; i++, data[1]++)
            {
                // Null, empty or '*' entries are not sent, but their sub-command number is still
                // used up.
                if (NonLinearCalicoeff[i] == null ||
                    NonLinearCalicoeff[i].Length == 0 || NonLinearCalicoeff[i].Contains('*')) continue;

                index = 0;
                // No formatLength here, unlike the other coefficient setters, so an entry over 16
                // bytes throws.
                data_temp = Encoding.ASCII.GetBytes(NonLinearCalicoeff[i]);
                int count = data_temp.Length;
                for (index = 0; index < count; index++)
                {
                    data[index + 2] = data_temp[index];
                }
                index = index + 2;
                for (; index < 18; index++)
                {
                    data[index] = 0;
                }
                if (cmd.EP1Write(data, true))
                {
                    succeed++;
                }
            }
            // Success needs every entry to be written. Example: {"1.0", "*", "2.0"} sends two
            // frames (0x06 and 0x08), counts 2 of 3, returns false and leaves NonlinearCoeff as it
            // was.
            if (succeed == NonLinearCalicoeff.Length)
            {
                this.NonlinearCoeff = new double[succeed];
                for (int i = 0; i < succeed; i++)
                {
                    // Invariant-culture parsing reads "1.5" the same in every locale. A
                    // non-numeric entry throws after all the frames have been sent.
                    NonlinearCoeff[i] = double.Parse(NonLinearCalicoeff[i], CultureInfo.InvariantCulture);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same scheme as setNonLinearCalicoeff, with sub-commands starting at 0x15. Each entry
        /// passes through Utils.formatLength before encoding, while the cache is parsed from the
        /// unformatted strings.
        /// </summary>
        public override bool setYCaliCoeff(string[] YCaliCoeff)
        {
            int index = 0;
            int succeed = 0;
            byte[] data = new byte[18];
            byte[] data_temp = new byte[16];
            Utils.log("YCalicoeff==="+String.Join(",", YCaliCoeff));

            data[0] = 0x06;
            data[1] = 0x15;
            for (int i = 0; i < YCaliCoeff.Length; i++, data[1]++)
            {
                if (YCaliCoeff[i] == null ||
                    YCaliCoeff[i].Length == 0 || YCaliCoeff[i].Contains('*')) continue;

                index = 0;
                data_temp = Encoding.ASCII.GetBytes(Utils.formatLength(YCaliCoeff[i]));
                int count = data_temp.Length;
                for (index = 0; index < count; index++)
                {
                    data[index + 2] = data_temp[index];
                }
                index = index + 2;
                for (; index < 18; index++)
                {
                    data[index] = 0;
                }
                if (cmd.EP1Write(data, true))
                {
                    succeed++;
                }
                Utils.log("YCalicoeff=order=="+data[1]);
            }
            if (succeed == YCaliCoeff.Length)
            {
                this.YCalicoeff = new double[succeed];
                for (int i = 0; i < succeed; i++)
                {
                    YCalicoeff[i] = double.Parse(YCaliCoeff[i], CultureInfo.InvariantCulture);
                }
                Utils.log("YCalicoeff==="+String.Join(",", YCalicoeff));
                return true;
            }
            return false;
        }


        /// <summary>
        /// Sub-commands start at 0x01 and rise by one per entry. All entries must be written before
        /// the cache is updated.
        /// </summary>
        public override bool setWavelengthCalicoeff(string[] WavelengthCalicoeff)
        {
            int index = 0;
            int succeed = 0;
            byte[] data = new byte[18];
            byte[] data_temp = new byte[16];
            data[0] = 0x06;
            data[1] = 0x01;
            for (int i = 0; i < WavelengthCalicoeff.Length; i++, data[1]++)
            {
                if (WavelengthCalicoeff[i] == null ||
                    WavelengthCalicoeff[i].Length == 0 || WavelengthCalicoeff[i].Contains('*')) continue;

                index = 0;
                data_temp = Encoding.ASCII.GetBytes(Utils.formatLength(WavelengthCalicoeff[i]));
                int count = data_temp.Length;
                for (index = 0; index < count; index++)
                {
                    data[index + 2] = data_temp[index];
                }
                index = index + 2;
                for (; index < 18; index++)
                {
                    data[index] = 0;
                }
                if (cmd.EP1Write(data, true))
                {
                    succeed++;
                }
            }
            if (succeed == WavelengthCalicoeff.Length)
            {
                this.WavelengthCalicoeff = new double[succeed];
                for (int i = 0; i < succeed; i++)
                {
                    this.WavelengthCalicoeff[i] = double.Parse(WavelengthCalicoeff[i], CultureInfo.InvariantCulture);
                }
                // Both caches are cleared first so that getWavelengths rebuilds its array instead
                // of returning the old one.
                waveLength = null;
                waveNumber = null;
                getWavelengths();
                getWavenumbers();

                return true;
            }
            return false;
        }
        /// <summary>
        /// Sub-commands start at 0x1B and rise by one per entry, with the same skip and
        /// all-or-nothing rules as the other coefficient setters.
        /// </summary>
        public override bool setYJCalicoeff(string[] yjCoeff)
        {
            int index = 0;
            int succeed = 0;
            byte[] data = new byte[18];
            byte[] data_temp = new byte[16];
            data[0] = 0x06;
            data[1] = 0x1B;
            Utils.log("setYJCalicoeff = "+String.Join(",",yjCoeff));
            for (int i = 0; i < yjCoeff.Length; i++, data[1]++)
            {
                if (yjCoeff[i] == null ||
                    yjCoeff[i].Length == 0 || yjCoeff[i].Contains('*')) continue;

                index = 0;
                data_temp = Encoding.ASCII.GetBytes(Utils.formatLength(yjCoeff[i]));
                int count = data_temp.Length;
                for (index = 0; index < count; index++)
                {
                    data[index + 2] = data_temp[index];
                }
                index = index + 2;
                for (; index < 18; index++)
                {
                    data[index] = 0;
                }
                if (cmd.EP1Write(data, true))
                {
                    succeed++;
                }
            }
            Utils.log("setYJCalicoeff = "+succeed.ToString());
            if (succeed == yjCoeff.Length)
            {
                // The cache always has five slots. Three entries give [a, b, c, 0, 0]; six or more
                // throw here after the frames have already been sent.
                this.YJCalicoeff = new double[5];
                for (int i = 0; i < succeed; i++)
                {
                    this.YJCalicoeff[i] = double.Parse(yjCoeff[i], CultureInfo.InvariantCulture);
                }
                waveLength = null;
                waveNumber = null;
                getWavelengths();
                getWavenumbers();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the order as formatted text on 0x06 0x0e. Nothing is cached, and
        /// getNonlinearOrder always queries the device.
        /// </summary>
        public override bool setNonlinearOrder(string NonlinearOrder)
        {
            int index = 0;
            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x0e;
            byte[] data_temp = new byte[16];
            data_temp = Encoding.ASCII.GetBytes(Utils.formatLength(NonlinearOrder));
            int count = data_temp.Length;
            for (index = 0; index < count; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            if (cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// "0" is widened to "0000" before sending. On success, the text is cut into 4-character
        /// groups in the same way as in getBadPoint.
        /// </summary>
        public override bool setBadPoint(String BadPoint)
        {
            if ("0".Equals(BadPoint))
            {
                BadPoint = "0000";
            }
            int index = 0;
            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x12;
            byte[] data_temp = new byte[16];
            // Unlike getBadPoint, there is no digit filter. A non-digit character makes int.Parse
            // throw after the write, and text over 16 bytes throws before it.
            data_temp = Encoding.ASCII.GetBytes(BadPoint);
            int count = data_temp.Length;
            for (index = 0; index < count; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            if (cmd.EP1Write(data, true))
            {

                // Example: "12345" gives the groups "1234" and "5", so Badpoint becomes [1234, 5].
                int badCounts = (int)Math.Ceiling((float)(BadPoint.Length) / 4);
                int[] badPoints = new int[badCounts];
                for (index = 0; index < badCounts; index++)
                {
                    string tempString = "";
                    if (BadPoint.Length < (index * 4 + 4))
                    {
                        tempString = BadPoint.Substring(index * 4, BadPoint.Length % 4);
                    }
                    else
                    {
                        tempString = BadPoint.Substring(index * 4, 4);
                    }
                    badPoints[index] = int.Parse(tempString);
                }
                this.Badpoint = badPoints;
                return true;
            }
            return false;

        }
        public override bool setPowerCalicoeff(String PowerCalicoeff)
        {
            int index = 0;
            byte[] data = new byte[18];
            data[0] = 0x06;
            data[1] = 0x0f;
            byte[] data_temp = new byte[16];
            // The same test as getPowerCalicoeff's. "0" is widened to the all-zero form of the
            // chosen format.
            bool isNewAPI= (firmwareVersions[0] >= 251 && firmwareVersions[1] >= 156) || firmwareVersions[0] >= 270;
            if (PowerCalicoeff.Equals("0"))
            {
                PowerCalicoeff = isNewAPI?"0000000000000000":"A000000000";
            }
            // "0" becomes 16 zeros in the newer layout or "A000000000" in the older one, so
            // clearing caches [0, 0, 0, 0].
            data_temp = Encoding.ASCII.GetBytes(PowerCalicoeff);
            int count = data_temp.Length;
            for (index = 0; index < count; index++)
            {
                data[index + 2] = data_temp[index];
            }
            index = index + 2;
            for (; index < 18; index++)
            {
                data[index] = 0;
            }
            // The cache is replaced only when the sent text fits the chosen layout; otherwise the
            // write still counts as success and the previous cache stays.
            if (cmd.EP1Write(data, true))
            {
                if (isNewAPI)
                {
                    if (PowerCalicoeff.Length>= 16)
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
                    if(PowerCalicoeff.StartsWith("A0") && PowerCalicoeff.Length >= 10)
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

        /// <summary>
        /// These on/off switch methods send 0x03 0x00 and a target byte, and return whether the
        /// write went through; they change no fields.
        /// </summary>
        public override bool setLDOn()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x31;
            if (this.cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;
        }

        public override bool setLDOff()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x30;
            if (this.cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;
        }

        public override bool setLaserPowerOn()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x21;
            if (this.cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;
        }

        public override bool setLaserPowerOff()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x20;
            if (this.cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;
        }

        public override bool setTECOn()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x41;
            if (this.cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;
        }

        public override bool setTECOff()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x40;
            if (this.cmd.EP1Write(data, true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the raw EP1 reply to 0x05 0x13, or null when the query cannot be sent.
        /// </summary>
        public override byte[] readLaserState()
        {
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x13;
            if (!cmd.EP1Write(data, true)) return null;
            return cmd.EP1Read(true);
        }

        /// <summary>
        /// Clamps to -20 to 60 and sends the value as sign and magnitude. Example: -5 is sent as 04
        /// 04 01 05.
        /// </summary>
        public override bool setTECTemperature(int Temperature)
        {
            if (Temperature < -20)
                Temperature = -20;
            else if (Temperature > 60)
                Temperature = 60;

            byte[] data = new byte[4];
            data[0] = 0x04;
            data[1] = 0x04;

            data[2] = 0x00;
            if (Temperature < 0)
                data[2] = 0x01;

            data[3] = Convert.ToByte(Math.Abs(Temperature));
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// Fixed results; the device is not queried.
        /// </summary>
        public override float getCCDTECTemperature() { return 0; }
        public override bool isCCDTECSuccess() { return true; }

        /// <summary>
        /// The mode must fit in one byte, or Convert.ToByte throws before sending.
        /// </summary>
        public override bool setTriggerMode(int TriggerMode)
        {
            Utils.log("setTriggerMode = " + TriggerMode);
            byte[] data = new byte[3];
            data[0] = 0x0A;
            data[1] = 0x00;
            data[2] = Convert.ToByte(TriggerMode);
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// Only acts when border control is supported. It switches MB off first and waits 100 ms,
        /// then switches it on and waits 500 ms, then polls readiness every 100 ms for up to 10 s.
        /// </summary>
        public override bool setMBOn()
        {
            if (isSupportedBoarderControl())
            {
                // Switching off first also clears MBStatus. The 100 ms pause separates the off and
                // on frames.
                setMBOff();
                Thread.Sleep(100);

                byte[] data = new byte[3];
                data[0] = 0x03;
                data[1] = 0x00;
                data[2] = 0x12;
                if (cmd.EP1Write(data, true))
                {
                    Thread.Sleep(500);
                    int repeat = 0;
                    byte[] response = new byte[16];
                    // checkReadyD1 is called before each sleep. The loop gives up once 10000 ms of
                    // sleeps have built up, which is at most 100 polls after the first.
                    while (!checkReadyD1(response))
                    {
                        try
                        {
                            Thread.Sleep(100);
                            repeat = repeat + 100;
                            if (repeat >= 10000)
                            {
                                return false;
                            }
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    // The assignment sets MBStatus and returns true in one step. It is reached
                    // only after the device reports ready.
                    return MBStatus = true;
                }
            }
            return false;
        }
        /// <summary>
        /// Ready when byte 4 of the EP0 0xD1 reply is 0xAA; a failed request counts as not ready.
        /// </summary>
        private bool checkReadyD1( byte[] response)
        {
            UsbSetupPacket setp = new UsbSetupPacket();
            setp.RequestType = 0xC0;
            setp.Request = 0xD1;
            setp.Length = 2;
            setp.Index = 0x0;
            setp.Value = 0x0;
            int readLength = 10;
            byte[] result = cmd.GetEP0Data(setp, readLength);

            // A non-null reply shorter than 5 bytes throws here instead of counting as not ready.
            return result != null && result[4] == 0xAA;
        }

        /// <summary>
        /// MBStatus is cleared only when the device accepts the frame, so a failed write leaves
        /// isMBOn unchanged.
        /// </summary>
        public override bool setMBOff()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x10;
            if (!cmd.EP1Write(data, true)) return false;
            MBStatus = false;
            return true;
        }

        /// <summary>
        /// Writes 0xA0 then 0x11 or 0x00, the same byte pair that isSupportedBoarderControl looks
        /// for in its reply.
        /// </summary>
        public override bool setIsSupportedBoarderControl(bool flag)
        {
            byte[] data = new byte[4];
            data[0] = 0x06;
            data[1] = 0x14;
            data[2] = 0xA0;
            data[3] = flag ? (byte) 0x11: (byte) 0x00;
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// An explicit 0xA0 0x11 or 0xA0 0x00 reply decides the answer. A null or different reply
        /// falls back to the firmware version.
        /// </summary>
        public override bool isSupportedBoarderControl() {
            byte[] data = new byte[2];
            data[0] = 0x05;
            data[1] = 0x14;

            if (!cmd.EP1Write(data, true)) return false;
            var datas = cmd.EP1Read(true);
            if (datas != null && datas[0] == 0xA0 && datas[1] == 0x11) return true;
            if (datas != null && datas[0] == 0xA0 && datas[1] == 0x00) return false;

            // Stays 0, so the result is false, when there is no version string, it is shorter than
            // 3 characters, or its first three characters are not a number. Example: "2.51-..."
            // reads 2.5, which gives true.
            double fmVersion = 0;
            if (firmwareVersion != null)
            {
                try
                {
                    // Parsed with the invariant culture, so "2.4" reads the same in every locale.
                    fmVersion = Double.Parse(firmwareVersion.Substring(0, 3), CultureInfo.InvariantCulture);
                }
                catch { }
            }
            return fmVersion >= 2.4;
        }

        public override bool setCCDTECPowerOn()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x51;
            return cmd.EP1Write(data, true);
        }

        public override bool setCCDTECPowerOff()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x50;
            return cmd.EP1Write(data, true);
        }

        public override bool setCCDTECEnable()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x61;
            return cmd.EP1Write(data, true);
        }

        public override bool setCCDTECUnable()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x60;
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// Clamps to -30 to 60 and sends the value as sign and magnitude in bytes 3 and 4. Example:
        /// -10 is sent as 03 00 62 01 0A.
        /// </summary>
        public override bool setCCDTECTemperature(int Temperature)
        {
            if (Temperature < -30)
                Temperature = -30;
            else if (Temperature > 60)
                Temperature = 60;

            byte[] data = new byte[5];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x62;

            data[3] = 0x00;
            if (Temperature < 0)
                data[3] = 0x01;

            data[4] = Convert.ToByte(Math.Abs(Temperature));
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// Sends a 0x03 0x00 0x63 switch-style frame, then returns whatever EP1 reads back, or null
        /// if the write fails.
        /// </summary>
        public override byte[] getCCDTECState()
        {
            byte[] data = new byte[3];
            data[0] = 0x03;
            data[1] = 0x00;
            data[2] = 0x63;
            if (!cmd.EP1Write(data, true)) return null;
            return cmd.EP1Read(true);
        }

        /// <summary>
        /// Reads a 512-byte block as 32 chunks of 16 bytes. Each chunk is queried with 0x05 and a
        /// sub-command running from 224 to 255, so the byte never wraps.
        /// </summary>
        public override byte[] universalDataRead() {
            byte[] data = new byte[512];
            byte[] command_info = new byte[2];
            command_info[0] = 5;
            command_info[1] = 224;
            for (int i = 0; i < 32; i++)
            {
                // One failed write returns null and discards the chunks already read. Each reply
                // must hold at least 16 bytes or Array.Copy throws.
                if (cmd.EP1Write(command_info, true))
                {
                    Thread.Sleep(3);
                    Array.Copy(cmd.EP1Read(true), 0, data, i * 16, 16);
                    command_info[1]++;                   
                }
                else
                    return null;
            }
            return data;
        }
        /// <summary>
        /// Accepts exactly 512 bytes and sends them as 32 frames: 0x06, sub-command 0xE0 + i, then
        /// 16 data bytes. This mirrors universalDataRead's layout.
        /// </summary>
        public override bool universalDataWrite(byte[] data) {
            if (data == null || data.Length != 512) return false;
            byte[][] tempdata = new byte[32][];
            int index = 0;
            for (int i = 0; index < data.Length && i < 32; index += 16, i++)
            {
                byte[] temp = new byte[16];
                Array.Copy(data, index, temp, 0, 16);
                 tempdata[i] = temp;
            }

            int validflag = 0;
            byte[] command_info = new byte[18];
            command_info[0] = 6;
            command_info[1] = 0xE0;
            for (int i = 0; i < 32; i++)
            {
                for (index = 0; index < 16; index++)
                {
                    command_info[index + 2] = tempdata[i][index];
                }
                // A failed frame does not stop the remaining ones; it only keeps validflag below
                // 32, so the method returns false.
                if (cmd.EP1Write(command_info, true))
                    validflag++;
                command_info[1]++;
                Thread.Sleep(3);
            }
            Utils.log("validflag = " + validflag);
            if (validflag == tempdata.GetLength(0))
                return true;
            else
                return false;
        }

        public override bool setTriggerDelayEnable(bool enable)
        {
            byte[] data = new byte[2];
            data[0] = 0x08;
            data[1] = enable ? (byte)0x01 : (byte)0x00;
            if (cmd.EP1Write(data, true))
                return true;
            return false;

        }

        /// <summary>
        /// Non-positive times are refused. The time is multiplied by 48, rounded, and sent as four
        /// big-endian bytes. Example: 10 becomes 480, sent as 00 00 01 E0.
        /// </summary>
        public override bool setTriggerDelayTime(double delayTime)
        {
            if (delayTime <= 0) return false;
            int count = Convert.ToInt32(delayTime * 48);
            byte[] data = new byte[6];
            data[0] = 0x08;
            data[1] = 2;
            data[2] = Convert.ToByte(count / 256 / 256 / 256 % 256);
            data[3] = Convert.ToByte(count / 256 / 256 % 256);
            data[4] = Convert.ToByte(count / 256 % 256);
            data[5] = Convert.ToByte(count % 256);
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// Takes reply bytes 2 to 5 as a big-endian integer and divides by 48. Example: 00 00 01 E0
        /// gives 10. A failed write returns 0.
        /// </summary>
        public override double getTriggerDelayTime() {
            byte[] data = new byte[2];
            data[0] = 0x08;
            data[1] = 0x52;
            if (!cmd.EP1Write(data, true)) return 0;
            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48d;
        }

        /// <summary>
        /// The lamp methods below use group 0x07 for setting values. They share the trigger delay's
        /// rules: non-positive input is refused, values are scaled by 48 and sent as four
        /// big-endian bytes.
        /// </summary>
        public override bool setLampEnable(bool enable)
        {
            byte[] data = new byte[2];
            data[0] = 0x07;
            data[1] = enable ? (byte)0x01 : (byte)0x00;
            if (cmd.EP1Write(data, true))
                return true;
            return false;
        }

        public override bool setLampDelayTime(double delayTime)
        {
            if (delayTime <= 0) return false;
            int count = Convert.ToInt32(delayTime * 48);
            byte[] data = new byte[6];
            data[0] = 0x07;
            data[1] = 0x02;
            data[2] = Convert.ToByte(count / 256 / 256 / 256 % 256);
            data[3] = Convert.ToByte(count / 256 / 256 % 256);
            data[4] = Convert.ToByte(count / 256 % 256);
            data[5] = Convert.ToByte(count % 256);
            return cmd.EP1Write(data, true);
        }

        public override bool setLampWidth(double width)
        {
            if (width <= 0) return false;
            int count = Convert.ToInt32(width * 48);
            byte[] data = new byte[6];
            data[0] = 0x07;
            data[1] = 0x03;
            data[2] = Convert.ToByte(count / 256 / 256 / 256 % 256);
            data[3] = Convert.ToByte(count / 256 / 256 % 256);
            data[4] = Convert.ToByte(count / 256 % 256);
            data[5] = Convert.ToByte(count % 256);
            return cmd.EP1Write(data, true);
        }

        public override bool setLampInterval(double interval)
        {
            if (interval <= 0) return false;
            int count = Convert.ToInt32(interval * 48);
            byte[] data = new byte[6];
            data[0] = 0x07;
            data[1] = 0x04;
            data[2] = Convert.ToByte(count / 256 / 256 / 256 % 256);
            data[3] = Convert.ToByte(count / 256 / 256 % 256);
            data[4] = Convert.ToByte(count / 256 % 256);
            data[5] = Convert.ToByte(count % 256);
            return cmd.EP1Write(data, true);
        }

        /// <summary>
        /// The lamp getters send group 0x08 queries and decode bytes 2 to 5 of the reply divided by
        /// 48, the same way getTriggerDelayTime does.
        /// </summary>
        public override double getLampDelayTime() {
            byte[] data = new byte[2];
            data[0] = 0x08;
            data[1] = 0x52;
            if (!cmd.EP1Write(data, true)) return 0;
            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48d;
        }

        public override double getLampWidth() {
            byte[] data = new byte[2];
            data[0] = 0x08;
            data[1] = 0x53;
            if (!cmd.EP1Write(data, true)) return 0;
            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48d;
        }
        public override double getLampInterval() {
            byte[] data = new byte[2];
            data[0] = 0x08;
            data[1] = 0x54;
            if (!cmd.EP1Write(data, true)) return 0;
            return Utils.bytesToIntBigEndian(cmd.EP1Read(true).Take(6).Skip(2).ToArray()) / 48d;
        }


        /// <summary>
        /// Returns the locally tracked flag kept by setMBOn and setMBOff, without querying the
        /// device.
        /// </summary>
        public override bool isMBOn()
        {
            return this.MBStatus;

        }

        /// <summary>
        /// Switches MB off first while the channel is still open. That call's result is ignored, so
        /// the channel is always closed and isConnected is always cleared.
        /// </summary>
        public override void close() {
            if (isMBOn()) setMBOff();
            cmd.close();
            isConnected = false;
        }

        public override bool isUsbConnected()
        {
            return this.isConnected;
        }

        public override bool isSaturatedForCurrentSpectrum() {
            return this.isSaturated;
        }
        public override bool isSpectrumValid() {
            return this.spectrumvalid_flag;
        }
    }
}
