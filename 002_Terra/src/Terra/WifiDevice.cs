using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Terra.utils;
using System.Net;
using System.Net.Sockets;
using System.Globalization;

namespace Terra
{
    /// <summary>
    /// Device implementation whose state lives in inherited fields plus one UDP socket; all reads
    /// and writes share that socket, so replies are matched to requests only by order and timing.
    /// </summary>
    class WifiDevice : Device
    {
        
        /// <summary>
        /// Opens no socket; connect must be called before any method that talks to the device.
        /// </summary>
        public WifiDevice()
        {
     
        }
        
        /// <summary>
        /// Needs serialNumber from connect. Returns false when no table row matches, leaving the
        /// device parameters untouched; on a match it fills them from that row, reads firmware
        /// version and calibration, and returns true even if those reads fail.
        /// </summary>
        public bool init(int deviceIndex)
        {
            index = deviceIndex;
            string[] detectDevice = null;
            // The first row whose serial-number fragment occurs in serialNumber wins, so a shorter
            // fragment listed earlier shadows a longer one listed later.
            for (int i = 0; i < DeviceConfig.spectrometers.GetLength(0); i++)
            {
                if (serialNumber.Contains(DeviceConfig.spectrometers[i, 0]))
                {
                    // Layout: 0 type, 1 index, 2 serial, 3 to 8 the row's six parameter columns,
                    // and 9 and 10 fixed at "0", so Vid and Pid end up 0.
                    detectDevice = new string[11] { DeviceConfig.type_spectrometer.ToString(),index.ToString(),serialNumber, DeviceConfig.spectrometers[i, 1],
                        DeviceConfig.spectrometers[i, 2], DeviceConfig.spectrometers[i, 3], DeviceConfig.spectrometers[i, 4],
                        DeviceConfig.spectrometers[i, 5], DeviceConfig.spectrometers[i, 6],"0","0"};
                    break;
                }
            }
            if (detectDevice == null)
                return false;
            maxIntensity = 920000;
            deviceManufacture = "";
            deviceSerial = "";
            deviceProductType = "";
            type = DeviceConfig.type_spectrometer;
            index = Convert.ToInt32(detectDevice[1]);
            serialNumber = detectDevice[2];
            excitedWaveLength = 785;
            numberOfPixels = Convert.ToInt32(detectDevice[3]);
            // Invariant culture makes '.' the decimal separator whatever the machine's locale,
            // matching the text in the table.
            integrationRatio = double.Parse(detectDevice[4], CultureInfo.InvariantCulture);
            minIntegrationTime = float.Parse(detectDevice[5], CultureInfo.InvariantCulture);
            maxIntegrationTime = float.Parse(detectDevice[6], CultureInfo.InvariantCulture);
            minReadDataTime = float.Parse(detectDevice[7], CultureInfo.InvariantCulture);
            maxIntensity = Convert.ToInt32(detectDevice[8]);
            Vid = Convert.ToInt32(detectDevice[9]);
            Pid = Convert.ToInt32(detectDevice[10]);
            // getFirmwareVersion also sets isOldLaserParamModel, but only for replies longer than
            // 11 characters; the check below also covers a reply of exactly 11.
            firmwareVersion = getFirmwareVersion();
            isConnected = true;

            if (firmwareVersion.Length >= 11)
            {
                try
                {
                    // Example: "2.5.251-154" loses its dots to give "25251-154", which splits into
                    // 25251 and 154; both meet their limits, so the newer power-coefficient format
                    // is chosen.
                    string ver = firmwareVersion.Substring(0, 11).Replace(".", "");
                    if (ver.Contains("-"))
                    {
                        string[] splits = ver.Split('-');
                        // A non-numeric part makes Convert.ToInt32 throw; the catch logs it and
                        // the flag keeps its previous value.
                        if (splits.Length == 2 && Convert.ToInt32(splits[0]) >= 251 && Convert.ToInt32(splits[1]) >= 154)
                            isOldLaserParamModel = false;
                    }
                }
                catch (Exception ex)
                {
                    Utils.logToTxt("Spectrometer init error firmwareVersion =" + firmwareVersion);
                }
               
            }

            // A throw from any of these steps skips the ones after it, so for example setMBOn may
            // not be sent and MBStatus keeps its old value.
            try
            {
                getNonLinearCalicoeff();
                getWavelengthCalicoeff();
                getBadPoint();
                MBStatus = setMBOn();
            }
            catch (Exception ex)
            {
                Utils.logToTxt("setMBOn-error ========== " + ex.Message);
            }
            Utils.log("sn =" + serialNumber + ", setMBOn = "+ MBStatus +", maxIntensity=" +maxIntensity);
            // Serials containing "GODP" get the buffered frame count resent and the device frame
            // buffer emptied before the first acquisition.
            if(serialNumber.Contains("GODP"))
            {
                setFrameBufferNumber(frameBufferNumber);
                clearFrameBuffer();
            }
            return true;
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        public bool connect()
        {
            // The device is addressed at 192.168.1.10 unless TERRA_WIFI_ADDRESS names another, on
            // port 5001, and replies are received on local port 8625, which must be free.
            IPAddress devippAddress = IPAddress.Parse(Environment.GetEnvironmentVariable("TERRA_WIFI_ADDRESS") ?? "192.168.1.10");
            // Receive overwrites serverEndPoint with each sender's address, so after the first
            // reply it no longer holds IPAddress.Any.
            remoteEndPoint = new IPEndPoint(devippAddress, 5001);
            serverEndPoint = new IPEndPoint(IPAddress.Any, 8625);
            // A second connect releases the port that the first one bound.
            if (udpClient != null)
                udpClient.Close();
            udpClient = new UdpClient(serverEndPoint);
            
            // This is the first exchange with the device; readText gives an empty string on
            // timeout, which is treated as no device and frees the port again.
            serialNumber = getSerialNumber();
            Console.WriteLine("connect serialNumber = " + serialNumber);
            if (string.IsNullOrEmpty(serialNumber))
            {
                udpClient.Close();
                return false;
            }
            // Pushes the current frameBufferNumber, 1 unless changed, so the device buffer matches
            // this object from the start.
            setFrameBufferNumber(frameBufferNumber);
            isConnected = true;
            return true;
        }

        /// <summary>
        /// Created by connect and bound to local port 8625; every send and receive in this class
        /// uses it, and close disposes it.
        /// </summary>
        private UdpClient udpClient;
        private IPEndPoint remoteEndPoint;
        private IPEndPoint serverEndPoint;
        /// <summary>
        /// True only while getSpectrum is running; cleared on each of its null or normal returns
        /// after it is set.
        /// </summary>
        private bool isDetecting = false;
        private bool checkReady;
        /// <summary>
        /// When true, each decoded frame is reversed end to end before averaging.
        /// </summary>
        protected bool isReversedSpectrum;
        /// <summary>
        /// Cleared by close; getSpectrum returns null while it is false.
        /// </summary>
        public bool isConnected = false;

        /// <summary>
        /// Sends 11,3 and reads one reply. Byte 2 of the reply goes into status[0] and bytes 3 and
        /// 4 into status[1]; no reply or one shorter than 5 bytes leaves both at 0.
        /// </summary>
        public override int[] checkFrameBuffer()
        {
            int[] status = new int[2] { 0, 0 };
            int count = 0;
            byte[] bytes = new byte[2] { 11, 3 };

            if (SendCommand(bytes))
            {
                byte[] rets = readBytes();
                if (rets != null && rets.Length >= 5)
                {
                    count = Utils.bytesToIntBigEndian(rets.Skip(3).Take(2).ToArray());
                    status[0] = Utils.bytesToIntBigEndian(new byte[1] { rets[2] });
                    status[1] = count;
                }
            }
            return status;
        }
        /// <summary>
        /// SendCommand pads the packet to 18 bytes, so this is the same 11,3 query as
        /// checkFrameBuffer. BitConverter.ToString gives hyphen-separated hex pairs, so "11" can
        /// only match a byte 0x11: a reply of 0B,03,11 gives "0B-03-11" and counts as ready, while
        /// 01,10 gives "01-10" and does not.
        /// </summary>
        public override bool checkReadyForSpectrum()
        {
            byte[] buffer = new byte[4];
            buffer[0] = 11;
            buffer[1] = 3;
            SendCommand(buffer);
            byte[] rets = readBytes();
            return rets != null && BitConverter.ToString(rets).Contains("11");
        }

        /// <summary>
        /// 清除图谱
        /// </summary>
        public override void clearFrameBuffer()
        {
            // No reply is read here; readByEP1 drains any stray datagram before its own request.
            byte[] buffer = new byte[] { 11, 1 };
            SendCommand(buffer);
        }

        #region 公共方法
        /// <summary>
        /// 关闭设备
        /// </summary>
        public override void close()
        {
            // Cleared first so getSpectrum stops returning data even if closing fails. If connect
            // was never called udpClient is null, and the resulting exception is only printed.
            isConnected = false;
            try
            {
                udpClient.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// 1 or less takes a single frame per spectrum; above 1, getSpectraFromFrameBuffer reads
        /// more frames and averages them.
        /// </summary>
        protected int Averagetimes = 1;
        /// <summary>
        /// Frame count requested through setFrameBufferNumber; it is also the number of averaged
        /// frames getSpectraFromFrameBuffer returns when Averagetimes is above 1.
        /// </summary>
        private int frameBufferNumber = 1;
        private bool isOldLaserParamModel = true;  // FirmwareVersion: 2.5.251-154 2.5 是分界点
        /// <summary>
        /// Last target from setCCDTECTemperature after clamping; isCCDTECSuccess compares the
        /// measured temperature with it.
        /// </summary>
        private float targetTemperature = -10f;

        /// <summary>
        /// Reads the text at address 18 and keeps only the characters Utils.IsNumber accepts, then
        /// cuts them into 4-character groups. If "00120345" remains, that gives 12 and 345; with
        /// "001234" the second group holds only the 2-character remainder "34", giving 12 and 34.
        /// The result is cached in Badpoint.
        /// </summary>
        public override int[] getBadPoint()
        {
            if (Badpoint != null) return Badpoint;
            byte[] buffer = new byte[2] { 5, 18 };
            string badPoint = readByEP1(buffer);
            string tmpPoint = "";
            foreach (char c in badPoint)
            {
                if (Utils.IsNumber(c.ToString()))
                    tmpPoint += c.ToString();
            }
            int pointCount = (int)Math.Ceiling(tmpPoint.Length / 4.0);
            // This {0} result is not cached here, so the next call queries the device again.
            if (pointCount == 0)
                return new int[1] { 0 };
            Badpoint = new int[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                string temp = "";
                if (tmpPoint.Length < i * 4 + 4)
                    temp = tmpPoint.Substring(i * 4, tmpPoint.Length % 4);
                else
                    temp = tmpPoint.Substring(i * 4, 4);
                if (!"0000".Equals(temp))
                    Badpoint[i] = int.Parse(temp);
                else
                    Badpoint[i] = 0;
            }

            return Badpoint;
        }

        /// <summary>
        /// Sends 3,0,0x63 and returns the raw reply, or null if none arrives within 500 ms.
        /// </summary>
        public override byte[] getCCDTECState()
        {
            byte[] buffer = new byte[3] { 3, 0, 0x63 };
            SendCommand(buffer);
            return readBytes();
        }

        /// <summary>
        /// Frame count last sent to the device for acquisitions; getSpectraFromFrameBuffer resends
        /// the count only when its computed value differs from this.
        /// </summary>
        private int detectFrameCount = 1;
        public override float getCCDTECTemperature()
        {
            try
            {
                // Sign byte, whole degrees and tenth, as on the USB devices; e.g. 1, 10, 5 give -10.5.
                byte[] states = getCCDTECState();
                return Single.Parse(Math.Pow(-1, states[0]) * states[1] + "." + states[2], CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // -273 marks a state that could not be read.
                return -273;
            }
        }


        /// <summary>
        /// Reads the text at address 0x11. A null reply or one of 11 characters or fewer comes back
        /// unchanged without touching isOldLaserParamModel; nothing in this class sets that flag
        /// back to true.
        /// </summary>
        public override string getFirmwareVersion()
        {
            byte[] com = new byte[2] { 5, 0x11 };
            string FirmwareVersion = readByEP1(com);
            
            if (FirmwareVersion == null || FirmwareVersion.Length <= 11)
                return FirmwareVersion;
            
            string ver = FirmwareVersion.Substring(0, 11).Replace(".", "");
            
            if (ver.Contains("-"))
            {
                string[] splits = ver.Split('-');
                if (splits.Length == 2 && Convert.ToInt32(splits[0]) >= 251 && Convert.ToInt32(splits[1]) >= 154)
                    isOldLaserParamModel = false;
            }
            return FirmwareVersion;
        }

        public override string getFpgaVersion()
        {
            return "";
        }

        public override int getIndex()
        {
            return index;
        }

        public override double getIntegrationTime()
        {
            return integrationTime;
        }

        public override double getLampDelayTime()
        {
            return 0;
        }

        public override double getLampInterval()
        {
            return 0;
        }

        public override double getLampWidth()
        {
            return 0;
        }

        /// <summary>
        /// Reads the text at address 5 and takes the number before the first comma, so "785,..."
        /// gives 785. A positive result also updates excitedWaveLength; a parse failure, such as an
        /// empty reply, returns the previously stored wavelength.
        /// </summary>
        public override int getLaserWavelength()
        {
            byte[] buffer = new byte[2] { 5, 5 };
            string wavelenthStr = readByEP1(buffer);
            int waveLength = excitedWaveLength;
            try
            {
                if (wavelenthStr.Contains(','))
                    waveLength = int.Parse(wavelenthStr.Split(',')[0]);
                else
                    waveLength = int.Parse(wavelenthStr);

                if (waveLength > 0)
                    excitedWaveLength = waveLength;
            }
            catch { }
            return waveLength;
        }

        public override int getMaxThresholdOfPixels()
        {
            return maxIntensity;
        }

        /// <summary>
        /// Reads eight text values from addresses 6 to 13 into a cached array. An empty reply or
        /// any unparseable value makes the method return null and leaves the cache empty, so the
        /// next call reads all eight again.
        /// </summary>
        public override double[] getNonLinearCalicoeff()
        {
            if (NonlinearCoeff != null)
                return NonlinearCoeff;
            int count = 8;
            string[] param = new string[count];
            byte[] buffer = new byte[2] { 5, 6 };
            for (int i = 6; i < 6 + count; i++)
            {
                buffer[1] = (byte)i;
                param[i - 6] = readByEP1(buffer);
                Console.WriteLine(i + " - " + param[i - 6]);
            }
            for (int i = 0; i < count; i++)
            {
                if (param[i] == null)
                    return null;
            }
            try
            {
                Console.WriteLine("NonLinearCalicoeff=" + string.Join(",", param));
                double[] NonLinearCalicoeff = new double[8];
                for (int i = 0; i < param.Length; i++)
                {
                    NonLinearCalicoeff[i] = double.Parse(param[i], CultureInfo.InvariantCulture);
                }
                NonlinearCoeff = NonLinearCalicoeff;
            }
            catch
            {
                return null;
            }
            return NonlinearCoeff;
        }

        /// <summary>
        /// An unparseable reply returns 0 instead of throwing.
        /// </summary>
        public override int getNonlinearOrder()
        {
            byte[] buffer = new byte[2] { 5, 14 };
            try
            {
                string nonlinearOrder = readByEP1(buffer);
                return Convert.ToInt32(nonlinearOrder);
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the text at address 15. A reply starting with "0000" and longer than 4 characters
        /// gives null. The older format is "A0" followed by four 2-digit fields, so "A028436689"
        /// gives 28, 43, 66, 89; the newer format is four 4-digit fields, so "0028004300660089"
        /// gives the same values.
        /// </summary>
        public override double[] getPowerCalicoeff()
        {
            byte[] buffer = new byte[] { 5, 15 };
            string powerCoeffStr = readByEP1(buffer);

            Console.WriteLine("getPowerCalicoeff = " + powerCoeffStr);
            
            try
            {
                if (powerCoeffStr.Length > 4 && powerCoeffStr.Substring(0, 4).Equals("0000"))
                    return null;

                if (isOldLaserParamModel)
                {
                    if (powerCoeffStr.StartsWith("A0"))
                    {
                        return new double[4]{Convert.ToInt32(powerCoeffStr.Substring(2, 2)), Convert.ToInt32(powerCoeffStr.Substring(4, 2)),
                        Convert.ToInt32(powerCoeffStr.Substring(6, 2)),Convert.ToInt32(powerCoeffStr.Substring(8, 2))};
                    }
                }
                else
                {
                    return new double[4]{Convert.ToInt32(powerCoeffStr.Substring(0, 4)), Convert.ToInt32(powerCoeffStr.Substring(4, 4)),
                        Convert.ToInt32(powerCoeffStr.Substring(8, 4)),Convert.ToInt32(powerCoeffStr.Substring(12, 4))};
                }
            }
            catch { }
            
            // Reached on a parse error, on an old-format reply without the "A0" prefix, or on a
            // short reply, which makes Substring throw.
            return new double[4] { 28, 43, 66, 89 };
        }
        /// <summary>
        /// Resends the stored integration time before acquiring, so the device and this object
        /// agree on it.
        /// </summary>
        public override double[] getResetSpectrum()
        {
            setIntegrationTime(integrationTime);
            return getSpectrum();
        }

        /// <summary>
        /// Text at address 0; an empty string means no reply arrived within 500 ms.
        /// </summary>
        public override string getSerialNumber()
        {
            byte[] com = new byte[2] { 5, 0 };
            return readByEP1(com);
        }

        public override string getSlit()
        {
            byte[] buffer = new byte[2] { 5, 16 };
            return readByEP1(buffer);
        }

        /// <summary>
        /// Returns one array of pixel values per frame, or null when the frame read comes up short.
        /// With Averagetimes above 1 it returns frameBufferNumber arrays, each an average over
        /// Averagetimes consecutive frames.
        /// </summary>
        public override double[][] getSpectraFromFrameBuffer(bool autoCheck)
        {
            int backgroundData = 2048;
            int iterationSize = 10;
            int countList = 1;
            // Frames to capture. Averagetimes 3 with frameBufferNumber 2 needs 4 frames, one more
            // than Averagetimes; Averagetimes 2 with frameBufferNumber 5 needs 5, because the
            // averaging windows wrap around.
            if (Averagetimes <= 1)
                countList = frameBufferNumber;
            else if (frameBufferNumber == 1)
                countList = Averagetimes;
            else
                countList = Averagetimes >= frameBufferNumber ? Averagetimes + 1 : frameBufferNumber;
            if (countList != detectFrameCount)
            {
                detectFrameCount = countList;
                // The inner setter leaves frameBufferNumber alone, so the requested output count
                // survives while the device buffers more frames.
                setFrameBufferNumberInner(detectFrameCount);
            }

            if (autoCheck)
            {
                backgroundData = 2048;
                // For fewer than 10 frames the modulo leaves the count unchanged, so this is the
                // smaller of the frame count and 10, the most frames one readSpectrumRaw call asks
                // for.
                iterationSize = detectFrameCount >= 10 ? 10 : detectFrameCount % 10;
                int inXlen = udpClient.Available;
                int sleepCount = 0;
                // A backlog of exactly one full read is left waiting; anything else is stale, is
                // received and discarded, and the method waits for fresh frames.
                if (inXlen != iterationSize * backgroundData)
                {
                    readDataItem(inXlen);
                    // Waits as long as capturing all frames should take with integrationTime taken
                    // as milliseconds; for example 4 frames at 100 sleep 400 ms.
                    Thread.Sleep((int)Math.Ceiling(detectFrameCount * integrationTime));
                    while (!checkReadyForSpectrum())
                    {
                        try
                        {
                            Thread.Sleep(2);
                            sleepCount += 2;
                            // The limit is twice the capture time, 800 ms in the 4-frame example.
                            // It counts only these 2 ms sleeps, not the up to 500 ms each failed
                            // readiness query can wait, so the real wait can be much longer.
                            if (sleepCount > detectFrameCount * integrationTime * 2)
                            {
                                break;
                            }
                        }
                        catch { break; }
                    }
                }

            }
            //先收数据
            byte[][] listData = readSpectrum();
            //读取完，清除frame buffer
            clearFrameBuffer();
            // readSpectrum always returns detectFrameCount slots; a short read leaves the last
            // ones null and fails the read.
            if (listData.Length == 0 || listData[listData.Length - 1] == null) return null;
            double[][] listCurValueLine = new double[listData.Length][];
            for (int k = 0; k < listData.Length; k++)
            {
                byte[] curListData = listData[k];
                // Two values come from each 8-byte group, so a 2048-byte frame gives 512 values.
                double[] CurValueLine = new double[curListData.Length / 4];
                int CurValueLineIndex = 0;
                // The bound skips an incomplete trailing group.
                for (int i = 0; i + 7 < curListData.Length; i += 8)
                {
                    // Each value has 20 bits in little-endian order: byte 0 is bits 0 to 7, byte 1
                    // bits 8 to 15 and the low 4 bits of byte 2 bits 16 to 19, so 10,27,00 in hex
                    // gives 0x2710, or 10000. Bytes 3 and 7 are not used.
                    int SignaltoICCD = ((curListData[i + 2] & 0xf) << 16) | ((curListData[i + 1]) << 8) | curListData[i];
                    int BacktoICCD = ((curListData[i + 6] & 0xf) << 16) | ((curListData[i + 5]) << 8) | curListData[i + 4];
                    // The value from bytes 4 to 6 is stored ahead of the one from bytes 0 to 2.
                    CurValueLine[CurValueLineIndex] = BacktoICCD;
                    CurValueLineIndex++;
                    CurValueLine[CurValueLineIndex] = SignaltoICCD;
                    CurValueLineIndex++;
                }
                if(isReversedSpectrum)
                {
                    double[] tempArr = new double[CurValueLine.Length];
                    for (int i = CurValueLine.Length - 1, j= 0; i >= 0; i--, j++)
                    {
                        tempArr[j] = CurValueLine[i];
                    }
                    CurValueLine = tempArr;
                }
                listCurValueLine[k] = CurValueLine;
            }
            //二次平均
            if (Averagetimes > 1)
            {
                // Output frame m averages frames m to m+Averagetimes-1, wrapping past the end:
                // with 4 frames, Averagetimes 3 and frameBufferNumber 2, frame 0 averages frames
                // 0, 1, 2 and frame 1 averages 1, 2, 3. Every frame must hold at least
                // numberOfPixels values.
                double[][] averageFrameList = new double[frameBufferNumber][];
                for (int m = 0; m < frameBufferNumber; m++)
                {
                    double[][] arr = new double[Averagetimes][];
                    int nextPageIndex = 0;
                    for (int n = 0; n < Averagetimes; n++)
                    {
                        nextPageIndex = (m + n) < listCurValueLine.Length ? (m + n) : (m + n - listCurValueLine.Length);
                        arr[n] = listCurValueLine[nextPageIndex];
                    }
                    double[] tempColumns = new double[numberOfPixels];
                    double sum = 0;
                    for (int i = 0; i < numberOfPixels; i++)
                    {
                        for (int j = 0; j < arr.Length; j++)
                            sum += arr[j][i];
                        tempColumns[i] = sum / arr.Length;
                        sum = 0;
                    }
                    averageFrameList[m] = tempColumns;
                }
                listCurValueLine = averageFrameList;
            }
            return listCurValueLine;
        }

        /// <summary>
        /// Fetches detectFrameCount frames in requests of at most 10 frames and returns one slot
        /// per frame; slots that no data reached stay null.
        /// </summary>
        private byte[][] readSpectrum()
        {
            List<byte> bs = new List<byte>();
            if (detectFrameCount <= 10)
            {
                bs = readSpectrumRaw(0, detectFrameCount);
            }
            else
            {
                int index = 0;
                while (index < detectFrameCount)
                {
                    // For 23 frames this requests frames 0 to 9 and 10 to 19, then the remainder
                    // of 3 starting at 20.
                    if ((detectFrameCount - index) / 10 >= 1)
                    {
                        bs.AddRange(readSpectrumRaw(index, 10));
                        index += 10;
                    }
                    else
                    {
                        bs.AddRange(readSpectrumRaw(index, detectFrameCount % 10));
                        index += detectFrameCount % 10;
                    }
                }
            }
            // Cuts the stream into 2048-byte frames; see GetGroupLists for how a partial tail is
            // handled.
            List<List<byte>> byteList = GetGroupLists(bs, 2048);
            byte[][] spectraList = new byte[detectFrameCount][];
            for (int i = 0; i < byteList.Count && i < detectFrameCount; i++)
            {
                spectraList[i] = byteList[i].ToArray();
            }
            return spectraList;
        }

        /// <summary>
        /// Asks for frameCount frames starting at startIndex and returns their bytes, or fewer
        /// bytes, possibly none, if no complete reply arrived in time.
        /// </summary>
        private List<byte> readSpectrumRaw(int startIndex, int frameCount)
        {
            int backgroundData = 2048;
            int BeiYinCount = frameCount * backgroundData;
            // Command 9 followed by the start index and frame count, each as two big-endian bytes,
            // so start 10 with 10 frames is 9,0,10,0,10. It is sent directly as 5 bytes, not
            // padded by SendCommand.
            byte[] com = new byte[] { 9, Convert.ToByte(startIndex / 256 % 256), Convert.ToByte(startIndex % 256), Convert.ToByte(frameCount / 256 % 256), Convert.ToByte(frameCount % 256) };
            List<byte> spectraList = new List<byte>();
            // Resends the request until a whole reply arrives, for 500 ms at most, as a receive
            // waits; only a socket backlog exactly equal to the expected byte count is kept,
            // anything else is drained and discarded.
            DateTime end = DateTime.Now.AddMilliseconds(500);
            while (spectraList.Count < BeiYinCount && DateTime.Now < end)
            {
                udpClient.Send(com, com.Length, remoteEndPoint);
                Thread.Sleep(1);
                int listCount = udpClient.Available;
                if (listCount > 0)
                {
                    if (listCount == BeiYinCount)
                    {
                        List<byte> items = readDataItem(listCount);

                        // readDataItem works in whole datagrams and can collect more than
                        // requested, so only an exact match is accepted.
                        if (items.Count == BeiYinCount)
                            spectraList.AddRange(items);
                    }
                    else
                        readDataItem(listCount);
                }

                Thread.Sleep(1);
            }

            return spectraList;
        }

        /// <summary>
        /// Receives whole datagrams until at least length bytes have come in, so the result can be
        /// longer than length. A length of 0 receives nothing; if too few bytes arrive, Receive
        /// blocks, up to any timeout readText has set on the socket.
        /// </summary>
        private List<byte> readDataItem(int length)
        {
            List<byte> items = new List<byte>();
            byte[] recvBytes;
            for (int i = 0; i < length; i += recvBytes.Length)
            {
                recvBytes = udpClient.Receive(ref serverEndPoint);
                items.AddRange(recvBytes);
            }

            return items;
        }

        public override List<Dictionary<string, string>> getSpectraInfoFromFrameBuffer(bool autoCheck)
        {
            return null;
        }

        /// <summary>
        /// Processing order: bad points are removed, saturation is judged on the uncorrected data,
        /// then nonlinear correction, baseline removal and boxcar smoothing run if enabled, and the
        /// values are rounded to integers. spectrumvalid_flag ends up false for a failed read, a
        /// saturated spectrum or one that is all zero.
        /// </summary>
        public override double[] getSpectrum()
        {
            spectrumvalid_flag = true;
            if (!isConnected)
            {
                spectrumvalid_flag = false;
                return null;
            }
            isDetecting = true;
            int length = getNumberOfPixels();
            double[] buffer;
            if (Averagetimes <= 1)
            {
                buffer = getSingleSpectrum();
            }
            else
            {
                // With Averagetimes above 1 the returned frames are already averages, and they are
                // averaged again here over all frames and rounded to 4 decimals.
                double[][] spectra = getSpectraFromFrameBuffer(true);
                double[] columnArr = spectra == null ? null : new double[length];
                for (int i = 0; spectra != null && i < length; i++)
                {
                    for (int j = 0; j < spectra.Length; j++)
                        columnArr[i] += spectra[j][i] / spectra.Length;
                    columnArr[i] = Math.Round(columnArr[i], 4);
                }
                buffer = columnArr;
            }

            if (buffer == null)
            {
                spectrumvalid_flag = false;
                isDetecting = false;
                return null;
            }
   
            // The assignment also stores the uncached {0} from an empty bad-point reply, so later
            // calls do not query the device again.
            if (Badpoint == null)
                Badpoint = getBadPoint();

            Utils.removeBadPoint(buffer, Badpoint);
            isSaturated = Utils.isSaturated(buffer, maxIntensity);
            if (isSaturated)
                spectrumvalid_flag = false;
            

            if (NonlinearCoeff != null && isNonlinear)
                wrench.MathWrapper.iNLCorrect(buffer, NonlinearCoeff);

            if (isRemoveBaseLine)
                buffer = Utils.removeBaseline(buffer);

            if (BoxcarWidth != 0)
            {
                buffer = Utils.smoothWithBoxer(buffer, BoxcarWidth);
            }

            bool isAllZero = true;
            for (int i = 0; i < buffer.Length; i++)
            {
                // Convert.ToInt32 rounds halves to the even neighbour, so 2.5 becomes 2 and 3.5
                // becomes 4.
                buffer[i] = Convert.ToInt32(buffer[i]);
                if (isAllZero && buffer[i] != 0)
                    isAllZero = false;
            }
            if (isAllZero)
                spectrumvalid_flag = false;
            isDetecting = false;
            return buffer;
        }

        private double[] getSingleSpectrum()
        {
            stopSpectrumFlag = false;
            // Index 0 of the result is used; a failed read gives null.
            double[][] spectra = getSpectraFromFrameBuffer(true);
            return spectra == null ? null : spectra[0];
        }


        /// <summary>
        /// Fluorescence removal runs before smoothing, and both run on the fully processed spectrum
        /// from getSpectrum.
        /// </summary>
        public override double[] getSpectrum(bool isFlu, bool isSmooth)
        {
            double[] spt = getSpectrum();
            if (isFlu)
                spt = wrench.MathWrapper.removeFluorescence(spt, 15);
            if (isSmooth)
                spt = wrench.MathWrapper.waveletSmooth(spt);
            return spt;
        }

        public override double getTriggerDelayTime()
        {
            byte[] buffer = new byte[2] { 0x08, 0x52 };
            // No reply within the receive timeout gives 0.
            string reply = readByEP1(buffer);
            return reply.Length == 0 ? 0 : Convert.ToDouble(reply, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads four values from addresses 1 to 4 into a cached array; an empty or unparseable
        /// reply returns null without caching, so the next call reads again.
        /// </summary>
        public override double[] getWavelengthCalicoeff()
        {
            if (WavelengthCalicoeff != null)
                return WavelengthCalicoeff;
            string[] param = new string[4];
            byte[] buffer = new byte[2] { 5,1 };
            for (int i = 1; i < 5; i++)
            {
                buffer[1] = (byte)i;
                param[i - 1] = readByEP1(buffer);
            }
            for (int i = 0; i < 4; i++)
            {
                if (param[i] == null)
                    return null;
            }
            try
            {
                Console.WriteLine(serialNumber + ": WavelengthCalicoeff=" + string.Join(",", param));
                double[] WavelengthCalicoeff = new double[param.Length];
                for (int i = 0; i < param.Length; i++)
                {
                    WavelengthCalicoeff[i] = Convert.ToDouble(param[i], CultureInfo.InvariantCulture);
                }
                this.WavelengthCalicoeff = WavelengthCalicoeff;
            }
            catch
            {
                return null;
            }
            return this.WavelengthCalicoeff;
        }

        /// <summary>
        /// Cached after the first success; returns null while the wavelength coefficients cannot be
        /// read, computing each pixel's wavelength from its index with those coefficients.
        /// </summary>
        public override double[] getWavelengths()
        {
            if (waveLength != null && waveLength.Length != 0) return waveLength;
            double[] caliCoeff = getWavelengthCalicoeff();
            Console.WriteLine("1111111");
            if (caliCoeff == null)
                return null;
            Console.WriteLine("222222222");
            int pixels = getNumberOfPixels();
            double[] buffer = new double[pixels];
            for (int i = 0; i < pixels; i++)
                buffer[i] = Utils.getWavelengthFromWavelengthCaliCoeff(i, caliCoeff);
            waveLength = buffer;
            return buffer;
        }

        /// <summary>
        /// Raman shift in cm⁻¹ from wavelengths in nm, rounded to two decimals: with 785 nm
        /// excitation and a pixel at 850 nm, 12738.85 minus 11764.71 gives 974.15. When YJCalicoeff
        /// is loaded, the pixel index goes through it instead.
        /// </summary>
        public double getWavenumber(int pixel)
        {
            if (YJCalicoeff != null)
                return Math.Round(Utils.getWavelengthFromWavelengthCaliCoeff(pixel, YJCalicoeff) * 100) / 100;
            double[] waveLengths = getWavelengths();
            return Math.Round(((1e7 / excitedWaveLength) - (1e7 / waveLengths[pixel])) * 100) / 100;
        }

        /// <summary>
        /// Cached after the first build. YJCalicoeff is used only if already loaded, for instance
        /// by setYJCalicoeff; this method does not read it from the device.
        /// </summary>
        public override double[] getWavenumbers()
        {
            if (waveNumber != null)
                return waveNumber;
            if (YJCalicoeff != null)
            {
                int pixels = getNumberOfPixels();
                double[] buffer = new double[pixels];
                for (int i = 0; i < pixels; i++)
                    buffer[i] = Math.Round(Utils.getWavelengthFromWavelengthCaliCoeff(i, YJCalicoeff) * 100) / 100;
                waveNumber = buffer;
                return buffer;
            }
            else
            {
                double[] waveLengths = getWavelengths();
                if (waveLengths == null)
                    return null;
                double[] waveNumber = new double[waveLengths.Length];
                for (int i = 0; i < waveLengths.Length; i++)
                    waveNumber[i] = waveLengths[i] == 0 ? 0 : Math.Round(((1e7 / excitedWaveLength) - (1e7 / waveLengths[i])) * 100) / 100;
                this.waveNumber = waveNumber;
                return waveNumber;
            }
        }

        /// <summary>
        /// Six values from addresses 0x15 to 0x1A, cached like the wavelength coefficients; an
        /// empty or bad reply returns null.
        /// </summary>
        public override double[] getYCaliCoeff()
        {
            if (YCalicoeff != null)
                return YCalicoeff;
            int count = 6;
            string[] param = new string[count];
            byte[] buffer = new byte[2] { 5, 1 };
            for (int i = 0x15; i < 0x15 + count; i++)
            {
                buffer[1] = (byte)i;
                param[i - 0x15] = readByEP1(buffer);
            }
            for (int i = 0; i < 6; i++)
            {
                if (param[i] == null)
                    return null;
            }
            try
            {
                Console.WriteLine(serialNumber + ": YCalicoeff=" + string.Join(",", param));
                double[] YCalicoeff = new double[6];
                for (int i = 0; i < param.Length; i++)
                {
                    YCalicoeff[i] = double.Parse(param[i], CultureInfo.InvariantCulture);
                }
                this.YCalicoeff = YCalicoeff;
            }
            catch
            {
                return null;
            }
            return this.YCalicoeff;
        }

        /// <summary>
        /// Five values from addresses 0x1B to 0x1F, cached; an empty or bad reply returns null.
        /// </summary>
        public override double[] getYJCalicoeff()
        {
            if (YJCalicoeff != null)
                return YJCalicoeff;
            int count = 5;
            string[] param = new string[count];
            byte[] buffer = new byte[2] { 5, 1 };
            for (int i = 0x1b; i < 0x1b + count; i++)
            {
                buffer[1] = (byte)i;
                param[i - 0x1b] = readByEP1(buffer);
            }
            for (int i = 0; i < count; i++)
            {
                if (param[i] == null)
                    return null;
            }
            try
            {
                Console.WriteLine(serialNumber + ": YJCalicoeff=" + string.Join(",", param));
                double[] YJCalicoeff = new double[count];
                for (int i = 0; i < param.Length; i++)
                {
                    YJCalicoeff[i] = Convert.ToDouble(param[i], CultureInfo.InvariantCulture);
                }
                this.YJCalicoeff = YJCalicoeff;
            }
            catch
            {
                return null;
            }

            return this.YJCalicoeff;
        }

        /// <summary>
        /// True when the measured temperature is within 1 degree of the last target. The -273 given
        /// on a read failure is outside that range for every target between -30 and 60, so a failed
        /// read returns false.
        /// </summary>
        public override bool isCCDTECSuccess()
        {
            float currentTemp = getCCDTECTemperature();
            return Math.Abs(targetTemperature - currentTemp) < 1;
        }

        public override bool isMBOn()
        {
            return MBStatus;
        }

        public override bool isUsbConnected()
        {
            return isConnected;
        }

        public override bool isSaturatedForCurrentSpectrum()
        {
            return isSaturated;
        }

        public override bool isSpectrumValid()
        {
            return spectrumvalid_flag;
        }

        /// <summary>
        /// A reply to address 20 starting A0,11 means supported, the pair
        /// setIsSupportedBoarderControl writes. With no reply or a 1-byte reply, the first three
        /// characters of the firmware version decide instead: "2.5" parses as 2.5 and passes the
        /// 2.4 limit, while a shorter or non-numeric version counts as 0.
        /// </summary>
        public override bool isSupportedBoarderControl()
        {
            byte[] buffer = new byte[2] { 5, 20 };
            SendCommand(buffer);
            byte[] bytes = readBytes();
            if (bytes != null && bytes.Length > 1)
            {
                if (bytes[0] == 0xA0 && bytes[1] == 0x11)
                    return true;
                return false;
            }
            else
            {
                string version = getFirmwareVersion();
                double version_tmp = 0;
                if (version != null)
                {
                    try
                    {
                        version_tmp = double.Parse(version.Substring(0, 3), CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
                return version_tmp >= 2.4;
            }
        }

        /// <summary>
        /// Null when the send fails or no reply arrives within 500 ms.
        /// </summary>
        public override byte[] readLaserState()
        {
            byte[] buffer = new byte[2] { 5, 19 };
            if (!SendCommand(buffer)) return null;
            return readBytes();
        }

        public override bool setBadPoint(string badPoint)
        {
            // "0" is widened to the 4-digit group getBadPoint expects. At most 16 characters are
            // written, which is four 4-digit points.
            if ("0".Equals(badPoint))
                badPoint = "0000";
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            buffer[1] = 18;
            byte[] point = Encoding.ASCII.GetBytes(badPoint);
            for (int i = 0; i < point.Length && i < 16; i++)
                buffer[i + 2] = point[i];
            return SendCommand(buffer);
        }

        public override void setBKCorrection(bool flag)
        {
            isRemoveBaseLine = flag;
        }

        public override void setBoxcarWidth(int width)
        {
            BoxcarWidth = width;
        }

        public override bool setCCDTECEnable()
        {
            byte[] buffer = new byte[3] { 3, 0, 0x61 };
            return SendCommand(buffer);
        }

        public override bool setCCDTECPowerOff()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x50 };
            return SendCommand(buffer);
        }

        public override bool setCCDTECPowerOn()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x51 };
            return SendCommand(buffer);
        }

        /// <summary>
        /// Clamped to -30 to 60 and sent as a sign byte plus magnitude, so -10 becomes
        /// 3,0,0x62,1,10, the same encoding getCCDTECTemperature decodes.
        /// </summary>
        public override bool setCCDTECTemperature(int Temperature)
        {
            if (Temperature < -30)
                Temperature = -30;
            else if (Temperature > 60)
                Temperature = 60;
            targetTemperature = Temperature;
            byte[] buffer = new byte[5] { 3, 0, 0x62, 0, 0 };
            if (Temperature < 0)
                buffer[3] = 1;
            buffer[4] = Convert.ToByte(Math.Abs(Temperature));
            return SendCommand(buffer);
        }

        public override bool setCCDTECUnable()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x60 };
            return SendCommand(buffer);
        }

        public override bool setExcitedWaveLength(int excitedWaveLength)
        {
            this.excitedWaveLength = excitedWaveLength;
            // Stored as text, the form getLaserWavelength reads back.
            return setLaserWavelength(excitedWaveLength.ToString());
        }

        /// <summary>
        /// Writes address 0x11, the field getFirmwareVersion reads; characters past 16 are dropped.
        /// </summary>
        public override bool setFirmwareVersion(string FirmwareVersion)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            buffer[1] = 0x11;
            byte[] sns = Encoding.ASCII.GetBytes(FirmwareVersion);
            for (int i = 0; i < sns.Length && i < 16; i++)
                buffer[i + 2] = sns[i];
            return SendCommand(buffer);
        }
        
        /// <summary>
        /// Stores the count and sends it as four big-endian bytes, so 300 goes out as 0,0,1,44. A
        /// negative number makes Convert.ToByte throw, because the remainders stay negative.
        /// </summary>
        public override bool setFrameBufferNumber(int number)
        {
            frameBufferNumber = number;
            byte[] buffer = new byte[6];
            buffer[0] = 11;
            buffer[1] = 2;
            buffer[2] = Convert.ToByte(number / 256 / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(number / 256 / 256 % 256);
            buffer[4] = Convert.ToByte(number / 256 % 256);
            buffer[5] = Convert.ToByte(number % 256);
            return SendCommand(buffer);
        }
        /// <summary>
        /// Same packet as setFrameBufferNumber without storing the count; see its use in
        /// getSpectraFromFrameBuffer.
        /// </summary>
        private bool setFrameBufferNumberInner(int number)
        {
            byte[] buffer = new byte[6];
            buffer[0] = 11;
            buffer[1] = 2;
            buffer[2] = Convert.ToByte(number / 256 / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(number / 256 / 256 % 256);
            buffer[4] = Convert.ToByte(number / 256 % 256);
            buffer[5] = Convert.ToByte(number % 256);
            return SendCommand(buffer);
        }

        /// <summary>
        /// Raised to minIntegrationTime if lower, scaled by integrationRatio and sent as four
        /// big-endian bytes: 100 with a ratio of 1000 gives 100000, sent as 0x00,0x01,0x86,0xA0.
        /// </summary>
        public override bool setIntegrationTime(double intTime)
        {
            if (intTime < minIntegrationTime)
                intTime = minIntegrationTime;
            integrationTime = intTime;
            int inTime = Convert.ToInt32(intTime * integrationRatio);
            Console.WriteLine("setIntegrationTime = " + intTime + ", integrationRatio = " + integrationRatio);
            byte[] buffer = new byte[5];
            buffer[0] = 2;
            buffer[1] = Convert.ToByte(inTime / 256 / 256 / 256 % 256);
            buffer[2] = Convert.ToByte(inTime / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(inTime / 256 % 256);
            buffer[4] = Convert.ToByte(inTime % 256);
            return SendCommand(buffer);
        }

        public override bool setIsSupportedBoarderControl(bool isSupported)
        {
            // 17 is 0x11, so enabling writes the A0,11 pair that isSupportedBoarderControl checks
            // for.
            byte[] buffer = new byte[4] { 6, 20, 0xA0, (byte)(isSupported ? 17 : 0) };
            return SendCommand(buffer);
        }

        /// <summary>
        /// Zero or negative values are rejected without sending; the value is scaled by 48 and sent
        /// as four big-endian bytes, so 10 gives 480, sent as 0,0,1,0xE0. The lamp interval and
        /// width setters below use the same encoding.
        /// </summary>
        public override bool setLampDelayTime(double delayTime)
        {
            if (delayTime <= 0)
                return false;
            int inTime = Convert.ToInt32(delayTime * 48);
            byte[] buffer = new byte[6];
            buffer[0] = 0x07;
            buffer[1] = 0x02;
            buffer[2] = Convert.ToByte(inTime / 256 / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(inTime / 256 / 256 % 256);
            buffer[4] = Convert.ToByte(inTime / 256 % 256);
            buffer[5] = Convert.ToByte(inTime % 256);
            return SendCommand(buffer);
        }

        public override bool setLampEnable(bool enable)
        {
            byte[] buffer = new byte[2];
            buffer[0] = 0x07;
            if (enable)
                buffer[1] = 1;
            else
                buffer[1] = 0;
            return SendCommand(buffer);
        }

        public override bool setLampInterval(double interval)
        {
            if (interval <= 0)
                return false;
            int inTime = Convert.ToInt32(interval * 48);
            byte[] buffer = new byte[6];
            buffer[0] = 0x07;
            buffer[1] = 0x04;
            buffer[2] = Convert.ToByte(inTime / 256 / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(inTime / 256 / 256 % 256);
            buffer[4] = Convert.ToByte(inTime / 256 % 256);
            buffer[5] = Convert.ToByte(inTime % 256);
            return SendCommand(buffer);
        }

        public override bool setLampWidth(double width)
        {
            if (width <= 0)
                return false;
            int inTime = Convert.ToInt32(width * 48);
            byte[] buffer = new byte[6];
            buffer[0] = 0x07;
            buffer[1] = 0x03;
            buffer[2] = Convert.ToByte(inTime / 256 / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(inTime / 256 / 256 % 256);
            buffer[4] = Convert.ToByte(inTime / 256 % 256);
            buffer[5] = Convert.ToByte(inTime % 256);
            return SendCommand(buffer);
        }

        public override bool setLaserAllOff()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x00 };
            return SendCommand(buffer);
        }

        public override bool setLaserAllOn()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x11 };
            return SendCommand(buffer);
        }

        /// <summary>
        /// Clamped to 0 to 1200 and sent as high then low byte, so 1000 is 3,232. The period and
        /// both PWM setters follow this pattern with their own limits.
        /// </summary>
        public override bool setLaserCurrent(int current)
        {
            if (current < 0)
                current = 0;
            else if (current > 1200)
                current = 1200;
            byte[] buffer = new byte[4] { 0x04, 0x02, 0, 0 };
            buffer[2] = Convert.ToByte(current / 256);
            buffer[3] = Convert.ToByte(current % 256);
            return SendCommand(buffer);
        }

        public override bool setLaserPeriod(int rate)
        {
            if (rate < 0)
                rate = 0;
            else if (rate > 10000)
                rate = 10000;
            byte[] buffer = new byte[4] { 0x04, 0x03, 0, 0 };
            buffer[2] = Convert.ToByte(rate / 256);
            buffer[3] = Convert.ToByte(rate % 256);
            return SendCommand(buffer);
        }

        public override bool setLaserPower(int power)
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x51 };
            return SendCommand(buffer);
        }

        public override bool setLaserPowerOff()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x50 };
            return SendCommand(buffer);
        }

        public override bool setLaserPowerOn()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x51 };
            return SendCommand(buffer);
        }

        public override bool setLaserPWM(int power)
        {
            if (power < 0)
                power = 0;
            else if (power > 4800)
                power = 4800;
            byte[] buffer = new byte[4] { 0x04, 0x06, 0, 0 };
            buffer[2] = Convert.ToByte(power / 256);
            buffer[3] = Convert.ToByte(power % 256);
            return SendCommand(buffer);
        }

        public override bool setLaserPWMCorrect(int power)
        {
            if (power < 0)
                power = 0;
            else if (power > 4800)
                power = 4800;
            byte[] buffer = new byte[4] { 0x04, 0x05, 0, 0 };
            buffer[2] = Convert.ToByte(power / 256);
            buffer[3] = Convert.ToByte(power % 256);
            return SendCommand(buffer);
        }

        /// <summary>
        /// Writes address 5, the field getLaserWavelength reads; characters past 16 are dropped.
        /// </summary>
        public override bool setLaserWavelength(string Laserwavelength)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            buffer[1] = 5;
            byte[] sns = Encoding.ASCII.GetBytes(Laserwavelength);
            for (int i = 0; i < sns.Length && i < 16; i++)
                buffer[i + 2] = sns[i];
            return SendCommand(buffer);
        }

        public override bool setLDOff()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x30 };
            return SendCommand(buffer);
        }

        public override bool setLDOn()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x31 };
            return SendCommand(buffer);
        }

        public override bool setMBOff()
        {
            byte[] buffer = new byte[3] { 3, 0, 0x10 };
            // Cleared before sending, whatever the send's result.
            MBStatus = false;
            return SendCommand(buffer);
        }

        public override bool setMBOn()
        {
            byte[] buffer = new byte[3] { 3, 0, 0x12 };
            // True only means the datagram was handed to the socket; the device sends no
            // acknowledgement that is read here.
            return MBStatus = SendCommand(buffer);
        }

        /// <summary>
        /// Writes each value to address 6 plus its index, the addresses getNonLinearCalicoeff
        /// reads. A fresh buffer for every value keeps earlier bytes out of it. Send results are
        /// ignored and the method returns true.
        /// </summary>
        public override bool setNonLinearCalicoeff(string[] NonLinearCalicoeff)
        {
            
            int length = 18;
            for (int i = 0; i < NonLinearCalicoeff.Length; i++)
            {
                byte[] buffer = new byte[length];
                buffer[0] = 6;
                buffer[1] = (byte)(i + 6);
                byte[] bytes = Encoding.ASCII.GetBytes(Utils.formatLength(NonLinearCalicoeff[i]));
                for (int j = 0; j < bytes.Length; j++)
                    buffer[j + 2] = bytes[j];
                SendCommand(buffer);
            }
            // Spectra are corrected with the cached coefficients, so they are read back at once.
            NonlinearCoeff = null;
            getNonLinearCalicoeff();
            return true;
        }

        public override bool setNonlinearOrder(string NonlinearOrder)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            buffer[1] = 14;
            byte[] sns = Encoding.ASCII.GetBytes(NonlinearOrder);
            for (int i = 0; i < sns.Length && i < 16; i++)
                buffer[i + 2] = sns[i];
            return SendCommand(buffer);
        }

        public override bool setPowerCalicoeff(string PowerCalicoeff)
        {
            Console.WriteLine("setPowerCalicoeff = " + PowerCalicoeff);
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            buffer[1] = 15;
            byte[] sns = Encoding.ASCII.GetBytes(PowerCalicoeff);
            for (int i = 0; i < sns.Length && i < 16; i++)
                buffer[i + 2] = sns[i];

            return SendCommand(buffer);
        }

        public override void setScansToAverage(int averagetimes)
        {
            Averagetimes = averagetimes;
        }

        /// <summary>
        /// Byte 1 stays 0, so this writes address 0, the field getSerialNumber reads.
        /// </summary>
        public override bool setSerialNumber(string sn)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            byte[] sns = Encoding.ASCII.GetBytes(sn);
            for (int i = 0; i < sns.Length && i < 16; i++)
                buffer[i + 2] = sns[i];
            return SendCommand(buffer);
        }

        public override bool setSlit(string slit)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            buffer[1] = 16;
            byte[] sns = Encoding.ASCII.GetBytes(slit);
            for (int i = 0; i < sns.Length && i < 16; i++)
                buffer[i + 2] = sns[i];
            return SendCommand(buffer);
        }

        public override bool setTECOff()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x40 };
            return SendCommand(buffer);
        }

        public override bool setTECOn()
        {
            byte[] buffer = new byte[] { 0x03, 0x00, 0x41 };
            return SendCommand(buffer);
        }

        /// <summary>
        /// Clamped to -20 to 60 and sent as a sign byte plus magnitude, like setCCDTECTemperature.
        /// </summary>
        public override bool setTECTemperature(int Temperature)
        {
            if (Temperature < -20)
                Temperature = -20;
            else if (Temperature > 60)
                Temperature = 60;
            byte[] buffer = new byte[4] { 0x04, 0x04, 0, 0 };
            if (Temperature < 0)
                buffer[2] = 1;
            buffer[3] = Convert.ToByte(Math.Abs(Temperature));
            return SendCommand(buffer);
        }

        public override bool setTriggerDelayEnable(bool enable)
        {
            byte[] buffer = new byte[2];
            buffer[0] = 0x08;
            if (enable)
                buffer[1] = 1;
            else
                buffer[1] = 0;
            return SendCommand(buffer);
        }

        /// <summary>
        /// Zero or negative delays are rejected; the rest are scaled by 48 like the lamp times.
        /// </summary>
        public override bool setTriggerDelayTime(double delayTime)
        {
            if (delayTime <= 0)
                return false;
            int inTime = Convert.ToInt32(delayTime * 48);
            byte[] buffer = new byte[6];
            buffer[0] = 0x08;
            buffer[1] = 0x02;
            buffer[2] = Convert.ToByte(inTime / 256 / 256 / 256 % 256);
            buffer[3] = Convert.ToByte(inTime / 256 / 256 % 256);
            buffer[4] = Convert.ToByte(inTime / 256 % 256);
            buffer[5] = Convert.ToByte(inTime % 256);
            return SendCommand(buffer);
        }

        /// <summary>
        /// Convert.ToByte throws for modes outside 0 to 255.
        /// </summary>
        public override bool setTriggerMode(int TriggerMode)
        {
            byte[] buffer = new byte[3] { 0x0A, 0, 0 };
            buffer[2] = Convert.ToByte(TriggerMode);
            return SendCommand(buffer);
        }

        public override bool setWavelengthCalicoeff(string[] WavelengthCalicoeff)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            for (int i = 0; i < WavelengthCalicoeff.Length; i++)
            {
                buffer[1] = (byte)(i + 1);
                // The buffer is reused for every coefficient, so clearing it keeps a shorter value
                // from carrying the tail of the previous one.
                Array.Clear(buffer, 2, 16);
                byte[] bytes = Encoding.ASCII.GetBytes(Utils.formatLength(WavelengthCalicoeff[i]));
                for (int j = 0; j < bytes.Length; j++)
                    buffer[j + 2] = bytes[j];

                SendCommand(buffer);
            }
            // The caches are cleared before rebuilding, because the getters return cached arrays
            // when present; the coefficients are then read back from the device.
            this.WavelengthCalicoeff = null;
            waveLength = null;
            waveNumber = null;
            getWavelengths();
            getWavenumbers();
            return true;
        }

        /// <summary>
        /// Writes addresses 0x15 onward and only clears the cache; getYCaliCoeff reads the new
        /// values on its next call.
        /// </summary>
        public override bool setYCaliCoeff(string[] YCaliCoeff)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            for (int i = 0; i < YCaliCoeff.Length; i++)
            {
                buffer[1] = (byte)(i + 0x15);
                Array.Clear(buffer, 2, 16);
                byte[] bytes = Encoding.ASCII.GetBytes(Utils.formatLength(YCaliCoeff[i]));
                for (int j = 0; j < bytes.Length; j++)
                    buffer[j + 2] = bytes[j];
                SendCommand(buffer);
            }
            YCalicoeff = null;
            return true;
        }

        public override bool setYJCalicoeff(string[] yjCoeff)
        {
            byte[] buffer = new byte[18];
            buffer[0] = 6;
            for (int i = 0; i < yjCoeff.Length; i++)
            {
                buffer[1] = (byte)(i + 0x1b);
                Array.Clear(buffer, 2, 16);
                byte[] bytes = Encoding.ASCII.GetBytes(Utils.formatLength(yjCoeff[i]));
                for (int j = 0; j < bytes.Length; j++)
                    buffer[j + 2] = bytes[j];
                SendCommand(buffer);
            }
            // YJ coefficients are reloaded before the wavelength caches are rebuilt, so
            // getWavenumbers picks up the new values.
            YJCalicoeff = null;
            getYJCalicoeff();
            waveLength = null;
            waveNumber = null;
            getWavelengths();
            getWavenumbers();
            return true;
        }
        
        /// <summary>
        /// Adds the listener and resets the stop flag. A new thread is made only when none is
        /// alive, so a loop still finishing its last read after a stop request keeps running
        /// instead of a second one being started.
        /// </summary>
        public override void startListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            listenSpectrums.Add(ls);
            if (spectrumHandler == null || !spectrumHandler.IsAlive)
            {
                spectrumHandler = new Thread(Handler);
                spectrumHandler.IsBackground = true;
            }
            spectrumHandlerStop = false;
            if (!spectrumHandler.IsAlive)
                spectrumHandler.Start();
        }

        private Thread spectrumHandler;
        private bool spectrumHandlerStop = false;
        /// <summary>
        /// Each pass acquires one spectrum, possibly null, and hands it with the device index to
        /// every registered listener, until the stop flag is set.
        /// </summary>
        private void Handler()
        {
            while (!spectrumHandlerStop)
            {
                double[] spectrum = getSpectrum();
                foreach (DeviceWrapper.ListenSpectrum ls in listenSpectrums)
                {
                    ls.OnListenSpectrum(getIndex(), spectrum);
                }
            }
        }

        public override void stopListenSpectrum(DeviceWrapper.ListenSpectrum ls)
        {
            listenSpectrums.Remove(ls);
            if (listenSpectrums.Count == 0)
            {
                // The loop ends after its current read.
                spectrumHandlerStop = true;
            }
        }

        
        /// <summary>
        /// Reads 32 blocks of 16 bytes from addresses 0xE0 to 0xFF into one 512-byte array; a block
        /// with no reply stays zero, and a longer reply keeps only its first 16 bytes.
        /// </summary>
        public override byte[] universalDataRead()
        {
            byte[] buffer = new byte[512];
            byte[] com = new byte[2] { 5, 0xe0 };
            for (int i = 0; i < 32; i++)
            {
                SendCommand(com);
                Thread.Sleep(3);
                byte[] rets = readBytes();
                if (rets != null)
                    Array.Copy(rets, 0, buffer, i * 16, Math.Min(rets.Length, 16));
                com[1]++;
            }
            return buffer;
        }

        /// <summary>
        /// Only 512-byte input is accepted; block i is written to address 0xE0 plus i. all counts
        /// sends rather than their results, so any 512-byte input returns true.
        /// </summary>
        public override bool universalDataWrite(byte[] data)
        {
            if (data == null || data.Length != 512)
                return false;
            byte[][] buffer = new byte[32][];
            int j = 0;
            int i = 0;
            for (; j < data.Length && i < 32; j += 16, i++)
            {
                byte[] tmp = new byte[16];
                Array.Copy(data, j, tmp, 0, 16);
                buffer[i] = tmp;
            }
            int all = 0;
            byte[] com = new byte[18];
            com[0] = 6;
            com[1] = 0xe0;
            for (i = 0; i < 32; i++)
            {
                for (j = 0; j < 16; j++)
                    com[j + 2] = buffer[i][j];
                SendCommand(com);
                all++;
                com[1]++;
                Thread.Sleep(3);
            }
            if (all == buffer.GetLength(0))
                return true;
            return false;
        }

        private int bytes2IntForGODP(byte[] data)
        {
            int high = data[1] & 0x03;
            int middle = data[2] & 0xFF;
            int low = data[3] & 0xFF;
            return high << 16 | middle << 8 | low;
        }

        /// <summary>
        /// Cuts the list into consecutive GroupNum-byte chunks. A list shorter than GroupNum still
        /// gives one short chunk, but later partial chunks are dropped: 5000 bytes in groups of
        /// 2048 give two chunks, and the last 904 bytes are lost.
        /// </summary>
        private List<List<byte>> GetGroupLists(List<byte> myList, int GroupNum)
        {
            List<List<byte>> newList = new List<List<byte>>();
            int skipNum = GroupNum;

            for (int i = 0; i < myList.Count; i = i + GroupNum)
            {
                newList.Add(myList.Skip(skipNum - GroupNum).Take(GroupNum).ToList());
                skipNum = skipNum + GroupNum;
                if (skipNum > myList.Count)
                {
                    break;
                }
            }
            return newList;
        }
        /// <summary>
        /// Static, so sends from every WifiDevice instance are serialized, not just those of one
        /// device.
        /// </summary>
        static object locker = new object();
        /// <summary>
        /// Received datagrams are dropped first so the reply read after the 20 ms pause belongs to
        /// this command; the reply comes back as text, empty if none arrived.
        /// </summary>
        private string readByEP1(byte[] cmd)
        {
            while (udpClient.Available > 0)
                udpClient.Receive(ref serverEndPoint);
            SendCommand(cmd);
            Thread.Sleep(20);
            return readText(18);
        }

        /// <summary>
        /// Copies at most 18 bytes of cmd into a zero-filled 18-byte packet, so shorter commands
        /// are padded with zeros. Returns false only when sending throws.
        /// </summary>
        private bool SendCommand(byte[] cmd)
        {
            lock (locker)
            {
                try
                {
                    byte[] buffer = new byte[18];
                    for (int i = 0; i < cmd.Length && i < 18; i++)
                        buffer[i] = cmd[i];

                    udpClient.Send(buffer, 18, remoteEndPoint);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("SendCommand-error: " + ex.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decodes one whole datagram as UTF-8; an empty string comes back on timeout or error.
        /// </summary>
        private string readText(int lenght = 16)
        {
            string result = "";
            try
            {
                // The timeout set here stays on the socket, so later blocking receives elsewhere
                // also give up after 500 ms; the poll keeps that limit under Mono, whose blocking
                // receive restarts its timeout after each garbage collection.
                udpClient.Client.ReceiveTimeout = 500;
                if (!udpClient.Client.Poll(500000, SelectMode.SelectRead))
                    throw new SocketException((int)SocketError.TimedOut);
                byte[] rs = udpClient.Receive(ref serverEndPoint);
                Console.WriteLine(string.Join(",", rs));
                result = Encoding.UTF8.GetString(rs);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return result;
        }


        /// <summary>
        /// Waits up to 500 ms for one datagram and returns it whole, or null on timeout or error.
        /// </summary>
        private byte[] readBytes()
        {
            byte[] rs;
            try
            {
                if (!udpClient.Client.Poll(500000, SelectMode.SelectRead))
                    throw new SocketException((int)SocketError.TimedOut);
                rs = udpClient.Receive(ref serverEndPoint);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return null;
            }
            return rs;
        }

        public override void setYBinning(int binValue)
        {

        }
        #endregion
    }
}
