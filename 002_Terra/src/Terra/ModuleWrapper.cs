/*
 * Drives one spectrometer through Device to produce Raman spectra. Each public get method sets
 * mode flags and starts a private pipeline that runs in this order: a laser-off dark frame,
 * optional Rayleigh-peak drift detection, a laser-on sample frame, dark subtraction, nonlinearity
 * correction, interpolation with the drift, subtraction of a caller's background, and then y-axis
 * correction, smoothing and fluorescence removal as configured. The result is left in
 * accumulatedSpectrum, which the caller returns; it stays null when acquisition ends early. A
 * saturated frame lowers the exposure and restarts the pipeline recursively. detectPrepare must
 * set the exposure, averaging and options that the pipeline reads and restores.
 */
using System.Linq;
using Terra.utils;
using wrench;

namespace Terra
{
    public class ModuleWrapper
    {
        private Device device;

        /// <summary>
        /// Exposure that detectPrepare sets and the pipeline lowers on saturation. A lowered value
        /// persists into later calls until detectPrepare runs again.
        /// </summary>
        private double integrationTime;
        private bool isSmooth;
        private bool isFlu;
        /// <summary>
        /// First index checked for saturation, derived from the wavenumber table in the
        /// constructor.
        /// </summary>
        private int evaluationStartIndex;

        private bool isRayleighSupport;
        private bool isHR;
        private bool isRayleigh;

        /// <summary>
        /// Latest laser-off dark frame, subtracted from the raw sample only when no caller
        /// background is given.
        /// </summary>
        private double[] backgroundSpectrum;
        private double[] accumulatedSpectrum;

        private double[] yjCoeffs;
        private double[] wavelengthCalicoeffs;

        /// <summary>
        /// Drift passed to every interpolation. It keeps its last value when a detection fails and
        /// is forced to 0 when its magnitude exceeds 10.
        /// </summary>
        private double rayleighGap;
        private double rayleighPeak;
        private double[] waveNumbers;

        private bool is1064;

        /// <summary>
        /// Caller's background, subtracted after interpolation when its length matches; null
        /// selects the dark-frame path.
        /// </summary>
        private double[] bgSpectrum;

        /// <summary>
        /// FAILED marks a missing peak or exposure in getRayleigh's result; the two limits bound
        /// the counts accepted for a Rayleigh peak.
        /// </summary>
        private static int FAILED = -1111;
        private static int LOWER_LIMIT = 8000;
        private static int UPPER_LIMIT = 55000;

        private double[] nonLinearCalicoeff;
        private double[] yAxisCalicoeff;
        private double[] yAxisRatioData;

        /// <summary>
        /// Counts drift attempts so the mutual recursion of the getDrift overloads ends.
        /// </summary>
        private int rayleigCount;
        private int scansToAverage = 1;

        /// <summary>
        /// Cleared for one call only, by getRamanSpectrumNoYCorrect.
        /// </summary>
        private bool isYCorrect = true;

        /// <summary>
        /// Loads calibration once. The wavelength coefficients are fetched only when the YJ
        /// coefficients are missing or fail the check, because getWavenumberAtIndex uses them only
        /// then. is1064 is set from a substring of the serial number and passed to every
        /// interpolation.
        /// </summary>
        public ModuleWrapper(Device device)
        {
            this.device = device;

            yjCoeffs = device.getYJCalicoeff();
            waveNumbers = device.getWavenumbers();
            evaluationStartIndex = Utils.baseIndex(waveNumbers);

            if (yjCoeffs == null || !Utils.checkCoeffs(yjCoeffs))
                wavelengthCalicoeffs = device.getWavelengthCalicoeff();

            is1064 = device.serialNumber.Contains("BAAP");

            nonLinearCalicoeff = device.getNonLinearCalicoeff();
            yAxisCalicoeff = device.getYCaliCoeff();
        }

        /**
         * 检测前配置
         * @param laserPower
         * @param integrationTime
         * @param averagetimes
         * @param isSmooth
         */
        public void detectPrepare(int laserPower, double integrationTime, int averagetimes, bool isSmooth, bool isFlu)
        {
            device.setLaserPower(laserPower);
            device.setIntegrationTime(integrationTime);
            device.setScansToAverage(averagetimes);

            // scansToAverage is kept so that getDrift can restore it after its single-scan frames.
            scansToAverage = averagetimes;
            this.integrationTime = integrationTime;
            this.isSmooth = isSmooth;
            this.isFlu = isFlu;
        }

        /// <summary>
        /// Uses the caller's drift as rayleighGap and skips Rayleigh detection. Because a
        /// background is given, no dark frame is taken, so the raw sample is not dark-subtracted;
        /// bgSpectrum is subtracted after interpolation instead.
        /// </summary>
        public double[] getRamanSpectrumHR(double[] bgSpectrum, double drift)
        {
            isHR = true;
            isRayleighSupport = false;

            this.bgSpectrum = bgSpectrum;
            rayleighGap = drift;
            requestSampleSpectrum();
            return accumulatedSpectrum;
        }

        /// <summary>
        /// Like the overload above, but measures the drift first; the raw sample is still not
        /// dark-subtracted.
        /// </summary>
        public double[] getRamanSpectrumHR(double[] bgSpectrum)
        {
            isHR = true;
            isRayleighSupport = true;

            this.bgSpectrum = bgSpectrum;

            requestSampleSpectrum();
            return accumulatedSpectrum;
        }

        /// <summary>
        /// Full HR path: dark frame, drift detection and sample, with the dark frame subtracted and
        /// no caller background.
        /// </summary>
        public double[] getRamanSpectrumHR()
        {
            isHR = true;
            isRayleighSupport = true;
            bgSpectrum = null;
            requestBgSpectrum();
            return accumulatedSpectrum;
        }

        /// <summary>
        /// Same as the argument-less HR call, but uses the non-HR interpolation and the Constance
        /// grid for y correction.
        /// </summary>
        public double[] getRamanSpectrum()
        {
            isHR = false;
            isRayleighSupport = true;
            bgSpectrum = null;
            requestBgSpectrum();
            return accumulatedSpectrum;
        }

        public double[] getRamanSpectrumNoYCorrect()
        {
            isHR = false;
            isYCorrect = false;
            isRayleighSupport = true;
            bgSpectrum = null;
            requestBgSpectrum();
            // requestSampleSpectrum also sets this back to true. This reset covers the paths that
            // return before reaching that point.
            isYCorrect = true;
            return accumulatedSpectrum;
        }

        /// <summary>
        /// Takes one laser-off frame and interpolates it with the current rayleighGap. It picks HR
        /// or not from the isHR flag left by the last spectrum request. The frame gets no dark or
        /// nonlinearity correction.
        /// </summary>
        public double[] getRamanBackgroundSpectrum()
        {
            device.setLDOff();
            double[] spectrum = device.getSpectrum();
            if (isHR) return MathWrapper.interpolatorSpectrumSingle(spectrum, waveNumbers, rayleighGap, is1064);

            return MathWrapper.interpolatorSpectrum(spectrum, waveNumbers, rayleighGap, is1064);
        }

        /// <summary>
        /// Recurses with halved exposure while the dark frame saturates, then hands off to
        /// requestSampleSpectrum. A null frame ends the acquisition and leaves accumulatedSpectrum
        /// null.
        /// </summary>
        private void requestBgSpectrum()
        {
            Utils.log("BgSpectrum");
            accumulatedSpectrum = null;
            device.setLDOff();
            backgroundSpectrum = device.getSpectrum();
            if (backgroundSpectrum == null) return;
            bool isSaturated = Utils.isSpectrumSaturated(evaluationStartIndex, backgroundSpectrum);
            Utils.log("getBackgroundSpectrum-integrationTime :" + integrationTime + ", evaluationStartIndex=" +
                      evaluationStartIndex);

            if (isSaturated)
            {
                dynamicalReduceIntegrationTime();
                // dynamicalReduceIntegrationTime turns anything at or below 10 into 1, so this
                // test ends the retries. For example, 40 becomes 20 and retries; 20 becomes 10,
                // then 1, and the recursion stops with accumulatedSpectrum still null.
                if (integrationTime > 1)
                {
                    device.setIntegrationTime(integrationTime);
                    requestBgSpectrum();
                }
                else Utils.log("硬件连接异常");
            }
            else requestSampleSpectrum();
        }

        /// <summary>
        /// Returns the input unchanged when the coefficients are missing, fail the check, or
        /// contain more than one zero; a single zero is allowed.
        /// </summary>
        public double[] nonlinearCorrect(double[] spectrum)
        {
            if (nonLinearCalicoeff == null || !Utils.checkCoeffs(nonLinearCalicoeff))
                return spectrum;

            int zerocount = 0;
            for (int i = 0; i < nonLinearCalicoeff.Length; i++)
                if (nonLinearCalicoeff[i] == 0) zerocount++;

            if (zerocount > 1) return spectrum;

            return Utils.NonlinearCorrect(spectrum, nonLinearCalicoeff);
        }

        /// <summary>
        /// Stricter than nonlinearCorrect: one zero coefficient already skips the correction. The
        /// waveNumbers parameter is the grid the spectrum was interpolated onto, which hides the
        /// field of the same name.
        /// </summary>
        public double[] yAxisCorrect(double[] spectrum, double[] waveNumbers)
        {
            if (yAxisCalicoeff == null || !Utils.checkCoeffs(yAxisCalicoeff))
                return spectrum;

            int zerocount = 0;
            for (int i = 0; i < yAxisCalicoeff.Length; i++)
                if (yAxisCalicoeff[i] == 0) zerocount++;

            if (zerocount > 0) return spectrum;

            // The ratio table is computed once for each grid length and cached.
            if (yAxisRatioData == null || yAxisRatioData.Length != waveNumbers.Length) yAxisRatioData = Utils.getRatioData(yAxisCalicoeff, waveNumbers);

            return Utils.YAxisCorrect(spectrum, yAxisRatioData);
        }

        /// <summary>
        /// rayleighGap keeps its previous value if every attempt fails.
        /// </summary>
        public double getDrift()
        {
            getDrift(25);
            return rayleighGap;
        }

        /// <summary>
        /// Returns {gap, peak index}; the peak also keeps its previous value when detection fails.
        /// </summary>
        public double[] getDriftPeak()
        {
            getDrift(25);
            Utils.log("rayleighGap = " + rayleighGap + "rayleighPeak = " + rayleighPeak);
            return new[] { rayleighGap, rayleighPeak };
        }

        /// <summary>
        /// Takes a single-scan, laser-on frame at intTime and searches it. -1 is what
        /// getRayleighIntTime returns when no other exposure can help, so the search stops.
        /// </summary>
        private void getDrift(double intTime)
        {
            if (intTime == -1) return;
            device.setScansToAverage(1);
            double[] spectrum = requestSampleSpectrumRaw(intTime);
            // The module's exposure and averaging are restored for the frames that follow.
            device.setIntegrationTime(integrationTime);
            device.setScansToAverage(scansToAverage);
            getDrift(spectrum, intTime);
        }

        /// <summary>
        /// Each failure retries through getDrift(double) with the exposure getRayleigh suggests, so
        /// the two overloads recurse into each other until success, the -1 marker or the attempt
        /// cap.
        /// </summary>
        private void getDrift(double[] spectrum, double intTime)
        {
            if (spectrum == null)
                return;

            // Caps the search at five attempts; the counter is reset here and after a successful
            // attempt.
            if (rayleigCount > 4)
            {
                rayleigCount = 0;
                return;
            }
            rayleigCount++;
            
            // getRayleigh returns {peak, FAILED} on success or {FAILED, next exposure} on failure.
            double[] rayleighInfo = getRayleigh(spectrum, intTime);
            if (rayleighInfo[0] == FAILED)
            {
                getDrift(rayleighInfo[1]);
                return;
            }
            
            rayleigCount = 0;
            rayleighGap = getRayleighGap(rayleighInfo[0]);
            rayleighPeak = rayleighInfo[0];
            if (System.Math.Abs(rayleighGap) > 10)
                rayleighGap = 0;
        }

        /// <summary>
        /// A peak index of 0 is taken as no peak and gives 0. Otherwise the gap is the calibrated
        /// wavenumber at the fractional peak index.
        /// </summary>
        private double getRayleighGap(double rayleighPeak)
        {
            double rayleighGap = 0;
            if (rayleighPeak == 0)
                rayleighGap = 0;
            else
                rayleighGap = getWavenumberAtIndex(rayleighPeak);

            Utils.log("gap = " + rayleighGap + ", rayleighPeak = " + rayleighPeak);

            return rayleighGap;
        }

        /// <summary>
        /// Peaks are searched only when the frame maximum lies strictly between LOWER_LIMIT and
        /// UPPER_LIMIT. A peak found is accepted only if its own height also lies in that window.
        /// Otherwise the frame maximum, or the peak height, goes to getRayleighIntTime to choose
        /// the next exposure.
        /// </summary>
        private double[] getRayleigh(double[] spectrum, double intTime)
        {
            double[] rayleighData = {FAILED, FAILED};
            double[] rayleigh = null;
            double maxValue = Utils.max(spectrum);
            if (maxValue > LOWER_LIMIT && maxValue < UPPER_LIMIT)
                rayleigh = getRayleighPeak(spectrum);
            if (rayleigh != null)
            {
                Utils.log("rayleigh = " + string.Join(",", rayleigh) + ", maxValue = " + maxValue + ", intTime = " +
                          intTime);
                if (rayleigh[2] > LOWER_LIMIT && rayleigh[2] < UPPER_LIMIT)
                    rayleighData[0] = rayleigh[1];
                else rayleighData[1] = getRayleighIntTime(rayleigh[2], intTime);
            }
            else
                rayleighData[1] = getRayleighIntTime(maxValue, intTime);
            return rayleighData;
        }

        private void requestSampleSpectrum()
        {
            Utils.log("requestSampleSpectrum-isRayleighSupport = " + isRayleighSupport);
            // An acquisition that ends without a spectrum leaves null, not the previous result.
            accumulatedSpectrum = null;
            // Drift detection takes its frames at its own exposure with no averaging, then restores
            // the module's.
            if (isRayleighSupport)
                getDrift(25);
            Utils.log("requestSampleSpectrum-isRayleigh = " + isRayleigh + ", integrationTime=" + integrationTime);

            // Captured before any recursion. With no caller background the dark frame is
            // subtracted, and a saturated sample restarts from a new dark frame so that both
            // frames share one exposure.
            bool isNoBgSpectrum = bgSpectrum == null;

            double[] sampleSpectrumRaw = requestSampleSpectrumRaw(integrationTime);
            if (sampleSpectrumRaw == null)
            {
                Utils.log("sampleSpectrumRaw == null");
                return;
            }
            bool isSaturated = Utils.isSpectrumSaturated(evaluationStartIndex, sampleSpectrumRaw);
            Utils.log("requestSampleSpectrum- isSaturated:" + isSaturated + ", evaluationStartIndex=" +
                      evaluationStartIndex + ", integrationTime=" + integrationTime);

            if (isSaturated)
            {
                dynamicalReduceIntegrationTime();
                if (integrationTime > 1)
                {
                    device.setIntegrationTime(integrationTime);

                    if (isNoBgSpectrum)
                        requestBgSpectrum();
                    else
                        requestSampleSpectrum();
                }
                // Reached after the recursive call has filled accumulatedSpectrum, or left it null
                // once the exposure hit 1; nothing below runs for this frame.
                return;
            }

            // Dark subtraction is skipped when the lengths differ.
            if (isNoBgSpectrum && sampleSpectrumRaw.Length == backgroundSpectrum.Length)
            {
                for (int i = 0; i < sampleSpectrumRaw.Length && i < backgroundSpectrum.Length; i++)
                    sampleSpectrumRaw[i] = sampleSpectrumRaw[i] - backgroundSpectrum[i];
            }

            sampleSpectrumRaw = nonlinearCorrect(sampleSpectrumRaw);

            // HR uses interpolatorSpectrumSingle and the other mode uses interpolatorSpectrum;
            // both receive the current drift.
            if (isHR) accumulatedSpectrum = MathWrapper.interpolatorSpectrumSingle(sampleSpectrumRaw, waveNumbers, rayleighGap, is1064);
            else
                accumulatedSpectrum = MathWrapper.interpolatorSpectrum(sampleSpectrumRaw, waveNumbers, rayleighGap, is1064);

            if (!isNoBgSpectrum && accumulatedSpectrum.Length == bgSpectrum.Length)
            {
                for (int i = 0; i < accumulatedSpectrum.Length && i < bgSpectrum.Length; i++)
                    accumulatedSpectrum[i] = accumulatedSpectrum[i] - bgSpectrum[i];
            }

            if (isYCorrect)
                accumulatedSpectrum = yAxisCorrect(accumulatedSpectrum, getRamanWavenumbersByInterpolation(isHR));
            
            isYCorrect = true;

            if (isSmooth)
            {
                double[] smoothspectrum = new double[accumulatedSpectrum.Length];
                try
                {
                    WaveletSmooth.smooth(accumulatedSpectrum, smoothspectrum, accumulatedSpectrum.Length);
                }
                catch (System.Exception)
                {
                    // If smoothing throws, the spectrum stays unsmoothed.
                    smoothspectrum = accumulatedSpectrum;
                }
                accumulatedSpectrum = smoothspectrum;
            }

            // Fluorescence removal runs last, on the smoothed spectrum when smoothing is on.
            if (isFlu) accumulatedSpectrum = MathWrapper.removeFluorescence(accumulatedSpectrum, 10);
        }

        /// <summary>
        /// Evaluates the cubic YJ polynomial directly when it is valid. Otherwise a cubic gives a
        /// wavelength, and the shift is 1e7/excitation − 1e7/wavelength, which is in cm⁻¹ when both
        /// are in nm. The result is rounded to two decimals: 123.456 → 12345.6 → 12346 → 123.46.
        /// </summary>
        public double getWavenumberAtIndex(double index)
        {
            double wavenumber = 0;
            if (yjCoeffs != null && Utils.checkCoeffs(yjCoeffs))
            {
                wavenumber = yjCoeffs[0] + yjCoeffs[1] * index + yjCoeffs[2] * index * index +
                             yjCoeffs[3] * index * index * index;
            }
            else
            {
                if (wavelengthCalicoeffs == null)
                    wavelengthCalicoeffs = device.getWavelengthCalicoeff();

                double wavelength = wavelengthCalicoeffs[0] + wavelengthCalicoeffs[1] * index +
                                    wavelengthCalicoeffs[2] * index * index + wavelengthCalicoeffs[3] * index * index * index;
                wavenumber = 10000000.0 / device.excitedWaveLength - 10000000 / wavelength;
            }

            return System.Math.Round(wavenumber*100)/100;
        }

        /// <summary>
        /// Halves the exposure, but anything at or below 10, before or after halving, becomes 1.
        /// For example, 100 gives 50, and 15 gives 7.5 and then 1.
        /// </summary>
        private void dynamicalReduceIntegrationTime()
        {
            if (integrationTime <= 10)
            {
                integrationTime = 1;
                return;
            }

            integrationTime = integrationTime * 1.0 / 2;
            if (integrationTime <= 10)
                integrationTime = 1;
        }

        /// <summary>
        /// Leaves the device exposure at intTime; getDrift restores the module's exposure after
        /// calling with its own time.
        /// </summary>
        private double[] requestSampleSpectrumRaw(double intTime)
        {
            device.setLDOn();
            device.setIntegrationTime(intTime);
            double[] rawSpectrum = device.getResetSpectrum();
            device.setLDOff();
            return rawSpectrum;
        }

        /// <summary>
        /// Finds peaks in the normalized frame, refines them by spline around Constance.X_INDEX,
        /// and keeps the one with the highest raw count at its nearest pixel. Returns {rounded
        /// index, fractional index, raw count at the rounded index}, or null when no peak has a
        /// count above 0.
        /// </summary>
        private double[] getRayleighPeak(double[] rawSpectrum)
        {
            Utils.log("getRayleighPeak -libpeaks= "  );
            int[] libpeaks = MathWrapper.findPeaks(MathWrapper.normalizationSpectrum(rawSpectrum), 10, 0.1, 0.01);
            Utils.log("getRayleighPeak -libpeaks" );
            double[] rayleighpx = MathWrapper.splinePeak(libpeaks, Constance.X_INDEX, rawSpectrum);
            Utils.log("getRayleighPeak -libpeaks= " + string.Join(",", rayleighpx));
            double peakValue = -1;
            double maxValue = 0;
            foreach (double peak in rayleighpx)
            {
                int pixel = System.Convert.ToInt32(peak);
                if (rawSpectrum[pixel] > maxValue)
                {
                    peakValue = peak;
                    maxValue = rawSpectrum[pixel];
                }
            }

            Utils.log("getRayleighPeak -rayleighpx= " + peakValue);
            if (peakValue == -1)
            {
                return null;
            }
            return new double[] {System.Math.Round(peakValue), peakValue, rawSpectrum[(int)System.Math.Round(peakValue)]};
        }

        /// <summary>
        /// Suggests the next exposure from a count. If the count is too dim (below LOWER_LIMIT),
        /// the time is scaled toward 30000 counts and capped at 625: 6000 counts at 25 gives 125.
        /// If it is too bright (above UPPER_LIMIT), the largest step below intTime is used: 25
        /// gives 5. It returns -1 when dim at 625 or more, at full scale at 0.0225 or less, bright
        /// with no smaller step, or for a count within the limits.
        /// </summary>
        private double getRayleighIntTime(double value, double intTime)
        {
            double[] steps = {0.0225, 0.04, 0.2, 1, 5, 25, 125, 625};
            double newTime = -1;
            if ((value < LOWER_LIMIT && intTime >= steps[steps.Length - 1])
                || (value >= System.UInt16.MaxValue && intTime <= steps[0]))
                return -1;
            if (value < LOWER_LIMIT)
                newTime = System.Math.Min(625,
                    (30000 / value) * intTime);
            if (value > UPPER_LIMIT)
            {
                for (int i = steps.Length - 1; i >= 0; i--)
                    if (steps[i] < intTime)
                    {
                        newTime = steps[i];
                        break;
                    }
            }
            return newTime;
        }

        /// <summary>
        /// The HR grid has 3001 points, from 200 to 3200 in steps of 1.
        /// </summary>
        public double[] getRamanWavenumbersByInterpolation(bool isHR)
        {
            if (isHR)
            {
                double[] wavenumbers = new double[3001];
                for (int i = 0; i < 3001; i++)
                    wavenumbers[i] = i + 200;
                return wavenumbers;
            }

            return Constance.InterpolX;
        }
    }
}
