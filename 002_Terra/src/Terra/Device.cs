/*
 * Abstract base for a spectrometer-style device: limits, calibration coefficients and status flags
 * live in fields with defaults, the hardware operations are abstract, and a few concrete helpers
 * build on them. getWavenumberAtIndex turns a pixel index into a wavenumber from a calibration
 * polynomial, loading the wavelength coefficients through the abstract getter on first use.
 * isSupportCCDTEC matches the serialNumber field against DeviceConfig.ccdDevices. The virtual
 * frame-buffer members fall back to one getSpectrum call per configured frame, for subclasses
 * without a hardware buffer.
 */
using System;
using System.Collections.Generic;

namespace Terra
{
    public abstract class Device
    {
        public int numberOfPixels = 2048;
        public int Pid, Vid;

        public string serialNumber;
        public string deviceManufacture = "";
        public string deviceSerial = "";
        public string deviceProductType = "";

        public int type;
        public string firmwareVersion;
        /// <summary>
        /// These limits are plain public defaults that the getters below return unchanged, so a
        /// value written by a subclass or a caller is exactly what getMaxIntegrationTime and the
        /// others report.
        /// </summary>
        public double integrationRatio = 250;
        public float minIntegrationTime = 1;
        public float maxIntegrationTime = 1200000;
        public float minReadDataTime = 1;
        public int maxIntensity = 65535;

        public int maxLaserPower = 100;
        public int excitedWaveLength = 785;
        public bool isNonlinear = true;

        protected int BoxcarWidth;
        public bool isConnected = true;

        public int index;
        protected string slit;
        protected double integrationTime = 500;
        protected int scansToAverage = 1;

        /// <summary>
        /// Calibration arrays stay null until a subclass fills them; getWavenumberAtIndex reads
        /// indices 0 to 3 of whichever polynomial it uses, so a set array needs at least four
        /// entries or it throws IndexOutOfRangeException.
        /// </summary>
        protected double[] waveLength;
        protected double[] waveNumber;
        protected double[] NonlinearCoeff;
        protected double[] WavelengthCalicoeff;
        protected double[] YCalicoeff;
        protected double[] YJCalicoeff;
        protected int[] Badpoint;
        protected double[] PowerCalicoeff;

        protected bool stopSpectrumFlag = false;
        protected bool MBStatus = false;
        protected bool isFreeRunForTriggerMode = true, isRemoveBaseLine = false;
        protected bool spectrumvalid_flag = true;

        protected bool reverseSpectrum = false;
        protected bool isSaturated = false;
        /// <summary>
        /// Private, so subclasses change it only through setFrameBufferNumber; it defaults to one
        /// frame and sizes the result of getSpectraFromFrameBuffer.
        /// </summary>
        private int frameBufferNumber = 1;

        protected List<DeviceWrapper.ListenSpectrum> listenSpectrums = new List<DeviceWrapper.ListenSpectrum>();
        public List<int> listenSpectrumsLabView = new List<int>();

        public Device() { }

        public int getNumberOfPixels() {
            return numberOfPixels;
        }

        public void stopSpectrum() {
            // Only raises the flag; nothing in this class reads or clears it, so stopping an
            // acquisition depends on the subclass checking and resetting stopSpectrumFlag.
            stopSpectrumFlag = true;
        }

        public float getMaxIntegrationTime() {
            return this.maxIntegrationTime;
        }

        public float getMinIntegrationTime() {
            return minIntegrationTime;
        }

        public int getmaxIntensity() {
            return maxIntensity;
        }

        public float getMinReadDataTime() {
            return minReadDataTime;
        }

        public double getIntegrationRatio() {
            return integrationRatio;
        }

        /// <summary>
        /// Returns the wavenumber for a pixel position, which may be fractional, rounded to two
        /// decimals with Math.Round's default round-half-to-even.
        /// </summary>
        public double getWavenumberAtIndex(double index) {

            double value = 0;

            // YJCalicoeff gives the wavenumber directly as a cubic in the index and ignores
            // excitedWaveLength; only the field is checked, so getYJCalicoeff is never called here
            // and a null field sends the call to the wavelength path.
            if (YJCalicoeff != null)
                value = YJCalicoeff[0] + YJCalicoeff[1] * index + YJCalicoeff[2] * index * index + YJCalicoeff[3] * index * index * index;
            else {
                // Loaded once through the subclass getter and cached in the field, so later calls
                // skip that read; if the getter returns null the indexing below throws
                // NullReferenceException.
                if (WavelengthCalicoeff == null) {
                    WavelengthCalicoeff = this.getWavelengthCalicoeff();
                }
                value = WavelengthCalicoeff[0] + WavelengthCalicoeff[1] * index + WavelengthCalicoeff[2] * index * index + WavelengthCalicoeff[3] * index * index * index;
                // Converts the polynomial's wavelength into a Raman shift, 1e7/excitation minus
                // 1e7/wavelength: with excitedWaveLength 785 and a polynomial value of 850 this
                // gives 12738.85 − 11764.71 = 974.15 after rounding. Both divisions are in double,
                // so a value of 0 yields negative infinity rather than an exception.
                value = 10000000.0 / excitedWaveLength - 10000000 / value;
            }
            return Math.Round(value * 100) / 100;
        }

        public void setReverseSpectrum() {
            // A toggle, not a setter: two calls restore the previous state, so a caller must know
            // the current state; nothing in this class reads the flag.
            reverseSpectrum = !reverseSpectrum;
        }

        //查看当前的设备是否是液氮制冷的CCD，目前识别的是串号
        public bool isSupportCCDTEC() {
            // Matching is a substring test on the serialNumber field itself, not
            // getSerialNumber(), so a code anywhere in the serial counts and the field must be
            // filled first; a null serial gives false. Example: a serial containing RAPN matches
            // the RAPN entry.
            bool result = false;
            if (serialNumber != null) {
                foreach (string index in DeviceConfig.ccdDevices) {
                    if (serialNumber.Contains(index)) {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Hardware-specific members follow, down to close(); the concrete helpers in this class
        /// call getWavelengthCalicoeff, checkReadyForSpectrum and getSpectrum from this set.
        /// </summary>
        public abstract int getIndex();
        public abstract void setBKCorrection(bool flag);
        public abstract bool isMBOn();
        public abstract void setBoxcarWidth(int numberOfPixel);
        public abstract void setScansToAverage(int averagetimes);
        public abstract bool isUsbConnected();
        public abstract bool setSerialNumber(string sn);
        public abstract int getMaxThresholdOfPixels();
        public abstract string getSlit();
        public abstract bool setSlit(string slit);
        public abstract string getFpgaVersion();
        public abstract string getSerialNumber();
        public abstract void setYBinning(int binValue);
        public abstract string getFirmwareVersion();
        public abstract bool setFirmwareVersion(string FirmwareVersion);
        public abstract int[] getBadPoint();
        public abstract bool setBadPoint(string badPoint);
        public abstract int getNonlinearOrder();
        public abstract bool setNonlinearOrder(string NonlinearOrder);
        public abstract bool isSupportedBoarderControl();
        public abstract bool setIsSupportedBoarderControl(bool isSupported);
        public abstract bool setMBOn();
        public abstract bool setMBOff();
        public abstract bool setLaserAllOn();
        public abstract bool setLaserAllOff();
        public abstract bool setLaserPower(int power);
        public abstract bool setLaserPWM(int number);
        public abstract bool setLaserPWMCorrect(int number);
        public abstract bool setLaserCurrent(int current);
        public abstract bool setLaserPeriod(int rate);
        public abstract bool setExcitedWaveLength(int excitedWaveLength);
        public abstract int getLaserWavelength();
        public abstract bool setLaserWavelength(string Laserwavelength);
        public abstract double[] getPowerCalicoeff();
        public abstract bool setPowerCalicoeff(string PowerCalicoeff);
        public abstract bool setLDOn();
        public abstract bool setLDOff();
        public abstract bool setLaserPowerOn();
        public abstract bool setLaserPowerOff();
        public abstract bool setTECOn();
        public abstract bool setTECOff();
        public abstract bool setTECTemperature(int Temperature);
        public abstract byte[] readLaserState();
        public abstract bool setTriggerMode(int TriggerMode);
        public abstract bool setTriggerDelayEnable(bool enable);
        public abstract bool setTriggerDelayTime(double delayTime);
        public abstract double getTriggerDelayTime();
        public abstract bool setLampEnable(bool enable);
        public abstract bool setLampDelayTime(double delayTime);
        public abstract bool setLampWidth(double width);
        public abstract bool setLampInterval(double interval);
        public abstract double getLampDelayTime();
        public abstract double getLampWidth();
        public abstract double getLampInterval();
        public abstract bool setIntegrationTime(double integrationTime);
        public abstract double getIntegrationTime();

        public abstract double[] getWavelengths();
        public abstract double[] getWavenumbers();
        public abstract void startListenSpectrum(DeviceWrapper.ListenSpectrum ls);
        public abstract void stopListenSpectrum(DeviceWrapper.ListenSpectrum ls);
        public abstract double[] getSpectrum();
        public abstract double[] getSpectrum(bool isFlu, bool isSmooth);

        public abstract double[] getResetSpectrum();

        public abstract bool isSaturatedForCurrentSpectrum();
        public abstract bool isSpectrumValid();
        public abstract bool checkReadyForSpectrum();
        public abstract double[] getWavelengthCalicoeff();
        public abstract double[] getYJCalicoeff();
        public abstract bool setYJCalicoeff(string[] yjCoeff);
        public abstract bool setWavelengthCalicoeff(string[] WavelengthCalicoeff);
        public abstract double[] getNonLinearCalicoeff();
        public abstract bool setNonLinearCalicoeff(string[] NonLinearCalicoeff);
        public abstract double[] getYCaliCoeff();
        public abstract bool setYCaliCoeff(string[] YCaliCoeff);
        public abstract bool setCCDTECPowerOn();
        public abstract bool setCCDTECPowerOff();
        //制冷器开关
        public abstract bool setCCDTECEnable();
        public abstract bool setCCDTECUnable();
        public abstract bool setCCDTECTemperature(int Temperature);
        public abstract byte[] getCCDTECState();
        public abstract float getCCDTECTemperature();
        public abstract bool isCCDTECSuccess();

        public abstract byte[] universalDataRead();
        public abstract bool universalDataWrite(byte[] data);

        /// <summary>
        /// A device without a hardware frame buffer only keeps the count, and a read takes that
        /// many spectra one after another; WifiDevice overrides these five members.
        /// </summary>
        public virtual bool setFrameBufferNumber(int number)
        {
            // The count is not checked: 0 makes getSpectraFromFrameBuffer return an empty array,
            // and a negative count makes its array allocation throw OverflowException.
            frameBufferNumber = number;
            return true;
        }

        public virtual void clearFrameBuffer() { }

        /// <summary>
        /// {status, count}, the status 0x11 when the device is ready, as WifiDevice reports it.
        /// </summary>
        public virtual int[] checkFrameBuffer()
        {
            // The count is the configured frame number, not spectra actually waiting: after
            // setFrameBufferNumber(3) a ready device reports {0x11, 3} and a busy one {0, 3}.
            return new int[] { checkReadyForSpectrum() ? 0x11 : 0, frameBufferNumber };
        }

        public virtual double[][] getSpectraFromFrameBuffer(bool autoCheck)
        {
            // autoCheck is not consulted and readiness is not checked; each row is the array
            // returned by its own getSpectrum call, taken in order.
            double[][] spectra = new double[frameBufferNumber][];
            for (int i = 0; i < spectra.Length; i++)
                spectra[i] = getSpectrum();
            return spectra;
        }

        public virtual List<Dictionary<string,string>> getSpectraInfoFromFrameBuffer(bool autoCheck)
        {
            // The base version has no per-frame information and returns null, so callers must
            // handle null.
            return null;
        }

        public abstract void close();

    }
}
