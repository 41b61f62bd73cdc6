/*
 * Static spectrum-processing helpers, grouped into six areas. The first three are repair and
 * reshaping (bad-pixel repair, forward differencing, boxcar and wavelet smoothing, min–max
 * normalization, fluorescence removal), resampling onto fixed axes that start at 200, and peak
 * detection with sub-sample refinement on an Interpolation spline. The others are match scoring
 * and fitting (HQI, least squares), axis and intensity correction polynomials, and single-peak
 * measures: peak, half-height centre and centroid wavelength, plus FWHM. Every public method runs
 * inside a lock on the one static locker object. Because C# locks are reentrant, a locked method
 * such as getCenterWavelength can call other locked helpers on the same thread. The private
 * helpers take no lock and are only reached from inside locked methods. The wavelength measures
 * share one pipeline: fluorescence removal, iterative smoothing, getMaxPeakIndex, getShift, then
 * splinePeakForWL and getPeakForWL.
 */
using pelvavia.math;
using System;
using System.Collections.Generic;
using System.Linq;
using wrench.utils;

namespace wrench
{
    public class MathWrapper
    {

        /// <summary>
        /// The one lock that every public helper takes.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// 根据坏点进行坏点处理
        /// </summary>
        public static double[] badPointHandle(double[] spectrum, int[] badPoints)
        {
            lock (locker)
            {
                // A null spectrum or null bad-point list returns the spectrum argument unchanged,
                // which may itself be null.
                if (badPoints == null || spectrum == null)
                {
                    return spectrum;
                }
                // Repairs the caller's array in place and returns that same array. Points are
                // handled in list order, so a repaired point feeds later neighbours. With
                // badPoints {3,4}, spectrum[3] becomes the mean of s[2] and s[4], and spectrum[4]
                // then averages the repaired s[3] with s[5]. Indices below 0 or past the end match
                // no branch and are ignored.
                foreach (int point in badPoints)
                {
                    if (point == 0)
                    {
                        // The first sample copies the second, so this branch needs at least two
                        // samples.
                        spectrum[0] = spectrum[1];
                    }
                    else if (point == spectrum.Length - 1)
                    {
                        spectrum[point] = spectrum[point - 1];
                    }
                    else if (0 < point && point < spectrum.Length - 1)
                    {
                        // An interior point becomes the mean of its two immediate neighbours.
                        spectrum[point] = (spectrum[point - 1] + spectrum[point + 1]) / 2;
                    }
                }
                return spectrum;
            }
        }

        /// <summary>
        /// 二阶差分为正，残差为负
        /// </summary>
        public static double[] derivation(double[] spectrum, int order)
        {
            lock (locker)
            {
                // Zero or negative orders are rejected with ArgumentException before any work is
                // done.
                if (order <= 0)
                {
                    throw new System.ArgumentException("Order must be > 0, was " + order);
                }

                // Differences are taken on a copy, so the caller's spectrum is left unchanged.
                double[] spectrumTemp = new double[spectrum.Length];
                Array.Copy(spectrum, 0, spectrumTemp, 0, spectrum.Length);
                int temp = order;
                // Each pass replaces element i with the forward difference temp[i+1] − temp[i].
                // The last element is never overwritten, and only the first Length − order entries
                // are kept. Example [1,4,9,16]: order 1 gives [3,5,7,16], trimmed to [3,5,7].
                // Order 2 continues to [2,2,9,16] and keeps [2,2].
                while (temp > 0)
                {
                    for (int i = 0; i < spectrum.Length - 1; i++)
                    {
                        spectrumTemp[i] = spectrumTemp[i + 1] - spectrumTemp[i];
                    }
                    temp--;
                }
                double[] spectrumResult = new double[spectrumTemp.Length - order];
                Array.Copy(spectrumTemp, 0, spectrumResult, 0, spectrum.Length - order);
                return spectrumResult;
            }
        }

        /// <summary>
		/// 背景信噪比
		/// </summary>
        public static double snr(int startIndex, double[] spectrum)
        {
            lock (locker)
            {
                // Slides an 80-sample window over 1000 start positions beginning at startIndex.
                // The highest index read is startIndex + 1078, so the spectrum must hold at least
                // startIndex + 1079 samples.
                int wipe = 80;
                int ranges = 1000;
                double[] temp = new double[wipe];
                double sii = 0.0;
                // siMin starts at 1000, so a window whose standard deviation is 1000 or more never
                // lowers it.
                double siMin = 1000.0;

                // For every window position, the loop finds the window's maximum and its
                // population standard deviation (dividing by wipe, not wipe − 1).
                for (int i = 0; i < ranges; i++)
                {
                    double max = 0.0;
                    double ssiTemp = 0.0;
                    double avTemp = 0.0;
                    for (int j = 0; j < wipe; j++)
                    {
                        temp[j] = spectrum[i + j + startIndex];
                        avTemp += temp[j];
                        if (max < temp[j])
                        {
                            max = temp[j];
                        }
                    }
                    avTemp /= wipe;
                    for (int j = 0; j < wipe; j++)
                    {
                        ssiTemp += (temp[j] - avTemp) * (temp[j] - avTemp);
                    }
                    ssiTemp = Math.Sqrt((ssiTemp / wipe));
                    // sii keeps the largest sample seen in any window and starts at 0, so an
                    // all-negative region leaves it at 0.
                    if (sii < max)
                    {
                        sii = max;
                    }
                    if (siMin > ssiTemp)
                    {
                        siMin = ssiTemp;
                    }
                }
                // The result divides the tallest sample by the noise of the quietest window. If
                // some window is perfectly flat, siMin is 0 and the double division yields
                // infinity or NaN.
                return sii / siMin;
            }
        }

        /// <summary>
        /// 求得基础波数索引
        /// </summary>
        public static int baseIndex(double[] waveNumber, double startWaveNumber)
        {
            lock (locker)
            {
                // Returns the first index whose value is strictly greater than startWaveNumber.
                // Example: [100,200,300] with start 200 gives 2. If no value exceeds it, the
                // result is 0, the same as when the first element already does.
                for (int ii = 0; ii < waveNumber.Length; ii++)
                {
                    if (waveNumber[ii] > startWaveNumber)
                    {
                        return ii;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// 差谱计算
        /// </summary>
        public static double[] diffSpectrum(double[] sample, double[] lib, double baselilne)
        {
            lock (locker)
            {
                // The output is sized to the sample, and DiffSpecJni.diff fills it given both
                // arrays, their lengths and the baseline.
                double[] diffSpec = new double[sample.Length];
                DiffSpecJni.diff(sample, sample.Length, lib, lib.Length, diffSpec, baselilne);
                return diffSpec;
            }
        }

        /// <summary>
        ///  数组间插值
        /// </summary>
        public double[] interpolatorForArray(double[] srcX, double[] srcY, double[] descX)
        {
            // The only instance method in the class, yet it still locks the shared static locker.
            // One LinearInterpolator is built over (srcX, srcY) and evaluated once per descX
            // value.
            lock (locker)
            {
                LinearInterpolator lInterpolator = new LinearInterpolator(srcX, srcY);
                int descLen = descX.Length;
                double[] descY = new double[descLen];
                for (int i = 0; i < descLen; i++)
                {
                    descY[i] = lInterpolator.getInterpolateValue(descX[i]);
                }
                return descY;
            }
        }

        /// <summary>
        /// 校准插值
        /// </summary>
        public static double[] interpolatorSpectrum(double[] spectrum, double[] waveNumber, double gap, bool is1064)
        {
            lock (locker)
            {
                // The output grid holds 1501 points at 200 + 2i, running from 200 to 3200 in steps
                // of 2.
                int POINTS = 1501;
                double startNum = 200;
                double[] temp = new double[waveNumber.Length];

                // Subtracts gap from every axis value before interpolating, which shifts the whole
                // spectrum along the axis by that amount.
                for (int i = 0; i < waveNumber.Length; i++)
                {
                    temp[i] = waveNumber[i] - gap;
                }

                LinearInterpolator lInterpolator = new LinearInterpolator(temp, spectrum);

                double[] flu = { 1060, 1080 };
                // The anchor values are taken at 2320 and 2360, which are exactly grid indices
                // 1060 and 1080 (200 + 2·1060 and 200 + 2·1080).
                double[] fluN = { lInterpolator.getInterpolateValue(startNum + 2120), lInterpolator.getInterpolateValue(startNum + 2160) };
                double[] interpoleValue = new double[POINTS];

                for (int i = 0; i < POINTS; i++)
                {
                    if (is1064)
                    {
                        // In 1064 mode, the first 1101 points (axis 200 to 2400) are rounded with
                        // Math.Round's default to-even rule. Every later point repeats point 1100,
                        // the value at 2400.
                        if (i < 1101)
                        {
                            interpoleValue[i] = Math.Round(lInterpolator.getInterpolateValue(startNum + i * 2));
                        }
                        else
                        {
                            interpoleValue[i] = interpoleValue[1100];
                        }
                    }
                    else
                    {
                        // Otherwise, indices 1061 to 1079 are not read from the data. Each comes
                        // from lInterpolator.interpolate, given index i and the anchor pairs at
                        // indices 1060 and 1080.
                        if (i > 1060 && i < 1080)
                        {
                            interpoleValue[i] = lInterpolator.interpolate(flu, fluN, i);
                        }
                        else
                        {
                            interpoleValue[i] = lInterpolator.getInterpolateValue(startNum + i * 2);
                        }
                    }
                }
                return interpoleValue;
            }
        }

        public static double[] interpolatorSpectrumSingle(double[] spectrum, double[] waveNumber, double gap, bool is1064)
        {
            lock (locker)
            {
                // Same scheme as interpolatorSpectrum, but on a 3001-point grid at 200 + i (200 to
                // 3200 in steps of 1). The anchors at 1260 and 1280 are again grid indices 1060
                // and 1080, and here they are rounded.
                int POINTS = 3001;
                double startNum = 200;

                double[] temp = new double[waveNumber.Length];

                for (int i = 0; i < waveNumber.Length; i++)
                {
                    temp[i] = waveNumber[i] - gap;
                }

                LinearInterpolator lInterpolator = new LinearInterpolator(temp, spectrum);

                double[] flu = { 1060, 1080 };
                double[] fluN = { Math.Round(lInterpolator.getInterpolateValue(startNum + 1060)), Math.Round(lInterpolator.getInterpolateValue(startNum + 1080)) };
                double[] interpoleValue = new double[POINTS];
                for (int i = 0; i < POINTS; i++)
                {
                    if (is1064)
                    {
                        // In 1064 mode only axis 200 to 1300 (indices 0 to 1100) is interpolated
                        // and rounded. The rest of the array repeats the value at 1300.
                        if (i < 1101)
                        {
                            interpoleValue[i] = Math.Round(lInterpolator.getInterpolateValue(startNum + i));
                        }
                        else
                        {
                            interpoleValue[i] = interpoleValue[1100];
                        }
                    }
                    else
                    {
                        if (i > 1060 && i < 1080)
                        {
                            interpoleValue[i] = lInterpolator.interpolate(flu, fluN, i);
                        }
                        else
                        {
                            interpoleValue[i] = lInterpolator.getInterpolateValue(startNum + i);
                        }
                    }
                }
                return interpoleValue;
            }
        }
        /// <summary>
        /// 归一化光谱数据,光谱数据normalization后，最低值为0，最高值为1
        /// </summary>
        public static double[] normalizationSpectrum(double[] spectrum)
        {
            lock (locker)
            {
                double[] result = new double[spectrum.Length];
                // Maximum starts at 0 and minimum at 1000000, so these act as bounds. An
                // all-negative spectrum is scaled against a maximum of 0.
                double maxValue = 0;
                double minValue = 1000000;
                foreach (double d in spectrum)
                {
                    if (maxValue < d)
                    {
                        maxValue = d;
                    }
                    if (minValue > d)
                    {
                        minValue = d;
                    }
                }
                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Scales to the range from minimum to maximum and rounds to six decimals.
                    // Example [2,4,6] becomes [0,0.5,1]. A flat spectrum gives 0/0, so every point
                    // becomes NaN.
                    result[i] = Math.Round((spectrum[i] - minValue) / (maxValue - minValue), 6);
                }
                return result;
            }
        }

        /// <summary>
        /// 峰值查找,波峰左右fwhm边界值均小于波峰，该点为波峰，返回波峰左右fwhm边界值均小于波峰波峰差大于等于purePeakHeight的点
        /// </summary>
        public static int[] findPeaks(double[] spectrum, int fwhm, double baseline, double purePeakHeight)
        {
            lock (locker)
            {
                List<int> peakResult = new List<int>();
                // A window half-width below 1 is raised to 1.
                if (fwhm < 1)
                {
                    fwhm = 1;
                }

                for (int i = 0; i < spectrum.Length; i++)
                {
                    // Skips samples below the baseline, the first and last samples, and NaN
                    // samples.
                    if (spectrum[i] < baseline || i == 0 || i == spectrum.Length - 1 || (double.IsNaN(spectrum[i])))
                    {
                        continue;
                    }

                    // The comparison window runs from i − fwhm to i + fwhm, clipped to the array
                    // ends.
                    int left = 0 - fwhm;
                    int right = fwhm;

                    if (i + left < 0)
                    {
                        left = 0 - i;
                    }

                    if (i + right >= spectrum.Length)
                    {
                        right = spectrum.Length - i - 1;
                    }
                    bool fwhmAllLessPeak = true;
                    // A candidate must be strictly higher than every other sample in its window.
                    // On a flat top of two equal samples, both are rejected.
                    for (int j = left; j <= right; j++)
                    {
                        if (j == 0)
                        {
                            continue;
                        }
                        if (spectrum[i + j] >= spectrum[i])
                        {
                            fwhmAllLessPeak = false;
                            break;
                        }
                    }

                    // From the candidate, the loop walks outward one step at a time. It records as
                    // a valley any sample lower than the next one further out, on either side, and
                    // keeps the lowest such value in min. It stops at the second valley hit, from
                    // either side, or when the walk reaches an array end, which adds that end
                    // sample to min.
                    if (fwhmAllLessPeak)
                    {
                        double min = 65536;
                        int temp = 1;
                        int downCount = 0;//用来标识左右两边均出现过波谷值，判断为波峰时，波谷值从左右各选取一个
                        while (true)
                        {
                            if (i - temp - 1 > 0 && spectrum[i - temp] < spectrum[i - temp - 1])
                            {
                                min = Math.Min(spectrum[i - temp], min);
                                downCount += 1;
                                if (downCount == 2)
                                {
                                    break;
                                }
                            }
                            if (i + temp + 1 < spectrum.Length && spectrum[i + temp] < spectrum[i + temp + 1])
                            {
                                min = Math.Min(spectrum[i + temp], min);
                                downCount += 1;
                                if (downCount == 2)
                                {
                                    break;
                                }
                            }
                            temp += 1;
                            if (i - temp - 1 == 0)
                            {
                                min = Math.Min(spectrum[0], min);
                                break;
                            }
                            if (i + temp + 1 == spectrum.Length)
                            {
                                min = Math.Min(spectrum[spectrum.Length - 1], min);
                                break;
                            }
                        }

                        // A zero or negative purePeakHeight keeps every candidate. Otherwise the
                        // peak must rise strictly more than purePeakHeight above the lowest valley
                        // found, with min starting at 65536.
                        if (purePeakHeight <= 0 || spectrum[i] - min > purePeakHeight)
                        {
                            peakResult.Add(i);
                        }
                    }

                }
                // Returns null rather than an empty array when nothing qualifies, and splinePeak
                // passes that null straight through.
                if (peakResult.Count == 0)
                {
                    return null;
                }
                return ArrayUtils.List2intArray(peakResult);
            }
        }

        /// <summary>
        /// 亚像素峰值查找
        /// </summary>
        public static double[] splinePeak(int[] peakIndex, double[] waveNumber, double[] sampleArr)
        {
            lock (locker)
            {
                // A null index list, such as findPeaks returns when it finds nothing, gives a null
                // result.
                if (peakIndex == null)
                {
                    return null;
                }
                double[] truePeak = new double[peakIndex.Length];
                // One spline over the full axis and intensities serves every peak. Only the
                // candidate x values change per peak.
                Interpolation spline = new Interpolation(waveNumber, sampleArr);
                List<double> x = new List<double>();
                for (int i = 0; i < peakIndex.Length; i++)
                {
                    int index = peakIndex[i];
                    // Each peak contributes up to nine axis values, index − 4 to index + 4,
                    // clipped at both ends. getPeak then refines within them.
                    int start = Math.Max(index - 4, 0);
                    int end = Math.Min(index + 4, waveNumber.Length - 1);
                    for (int j = start; j <= end; j++)
                    {
                        x.Add(waveNumber[j]);
                    }
                    truePeak[i] = getPeak(spline, ArrayUtils.ArrayList2doubleArray(x));
                    x.Clear();
                }
                return truePeak;
            }
        }

        /// <summary>
        /// Runs without its own lock and is called only from inside splinePeak. Among the window's
        /// inner points (first and last excluded), it finds the one with the highest positive
        /// spline value and then the higher of its two neighbours. It scans 100 evenly spaced
        /// points from the lower to the higher of the two, stopping one step short of the far end.
        /// Example window [10,12,14] with its maximum at 12 and 14 higher than 10: it scans 12,
        /// 12.02 … 13.98. The window needs at least three values.
        /// </summary>
        private static double getPeak(Interpolation spline, double[] x)
        {
            double maxValue = 0;
            int maxIndex = 1;
            for (int i = 1; i < x.Length - 1; i++)
            {
                if (spline.spline(x[i]) > maxValue)
                {
                    maxValue = spline.spline(x[i]);
                    maxIndex = i;
                }
            }
            int gexin = spline.spline(x[maxIndex + 1]) > spline.spline(x[maxIndex - 1]) ? maxIndex + 1 : maxIndex - 1;
            double minXValue = Math.Min(x[maxIndex], x[gexin]);
            double maxxValue = Math.Max(x[maxIndex], x[gexin]);
            double steap = (maxxValue - minXValue) / 100;
            double[] path = new double[100];
            for (int i = 0; i < path.Length; i++)
            {
                path[i] = minXValue + steap * i;
            }
            // If no scanned spline value is above 0, maxIndex stays 0 and the start of the scan is
            // returned.
            maxValue = 0;
            maxIndex = 0;
            for (int i = 0; i < path.Length; i++)
            {
                if (spline.spline(path[i]) > maxValue)
                {
                    maxValue = spline.spline(path[i]);
                    maxIndex = i;
                }
            }
            return path[maxIndex];
        }

        public static double splineRayleighPeak(int peakIndex, double[] xData, double[] sampleArr)
        {
            lock (locker)
            {
                Interpolation spline = new Interpolation(xData, sampleArr);//插值处理
                int dataCnt = 100;
                // Builds 100 points spaced 0.16 apart, covering 16 units from peakIndex − 8
                // (clamped at 0). They are evaluated on the spline over xData, so they are read in
                // xData's units.
                double xInterval = 16.0 / dataCnt;
                double[] x = new double[dataCnt];
                int start = Math.Max(peakIndex - 8, 0);

                for (int i = 0; i < dataCnt; i++)
                {
                    x[i] = start + xInterval * i;
                }

                // The target level is half the raw sample at peakIndex, not a spline value.
                double half = sampleArr[peakIndex] / 2;
                double diff = 100000;
                int minIndex = 0;
                double maxValue1 = sampleArr[peakIndex];
                // Searches points 50 down to 0 for the spline value closest to half, and
                // separately points 50 to 99. Because the comparison is strict, ties keep the
                // match nearest the middle.
                for (int j = dataCnt / 2; j >= 0; j--)
                {
                    double abs = Math.Abs(half - spline.spline(x[j]));
                    if (abs < diff)
                    {
                        diff = abs;
                        minIndex = j;
                    }
                }

                int maxIndex = 0;
                diff = 100000;

                for (int j = dataCnt / 2; j < dataCnt; j++)
                {
                    double abs = Math.Abs(half - spline.spline(x[j]));
                    if (abs < diff)
                    {
                        diff = abs;
                        maxIndex = j;
                    }
                }

                // Returns the grid point midway between the two half-level matches, using integer
                // index division. Example: matches at 30 and 75 give index 30 + 22 = 52, so x =
                // start + 8.32.
                if (minIndex + (maxIndex - minIndex) / 2 < dataCnt)
                {
                    return x[minIndex + (maxIndex - minIndex) / 2];
                }
                return peakIndex;
            }
        }

        public static double calFWHM(double fwhmValue, double[] xData, double[] yData)
        {

            lock (locker)
            {
                Interpolation spline = new Interpolation(xData, yData);//插值处理
                int dataCnt = 100;
                // Samples the spline at 100 points from xData[0] with step span/100. The last
                // point sits at 99% of the span, and xData is assumed ascending.
                double xInterval = (xData[xData.Length - 1] - xData[0]) / dataCnt;
                double[] x = new double[dataCnt];
                int indexMax = dataCnt / 2;
                double maxY = 0;
                // The peak point is the highest positive spline value. If none is positive, it
                // defaults to the middle point, 50.
                for (int xi = 0; xi < dataCnt; xi++)
                {
                    x[xi] = xData[0] + xInterval * xi;
                    if (spline.spline(x[xi]) > maxY)
                    {
                        indexMax = xi;
                        maxY = spline.spline(x[xi]);
                    }
                }

                double diffLeft = 100000;
                double xLeft = 0;
                // Finds the point nearest the caller-given level fwhmValue on each side of the
                // peak. Both searches include the peak point itself.
                for (int xi1 = indexMax; xi1 >= 0; xi1--)
                {
                    double diff = Math.Abs(fwhmValue - spline.spline(x[xi1]));
                    if (diff < diffLeft)
                    {
                        diffLeft = diff;
                        xLeft = x[xi1];
                    }
                }

                double xRight = 0;
                diffLeft = 100000;
                for (int xi2 = indexMax; xi2 < dataCnt; xi2++)
                {
                    double diff = Math.Abs(fwhmValue - spline.spline(x[xi2]));
                    if (diff < diffLeft)
                    {
                        diffLeft = diff;
                        xRight = x[xi2];
                    }
                }

                // Writes the width to the console and returns it rounded to four decimals.
                // Example: crossings at 3.1 and 5.35 give 2.25.
                if (xRight - xLeft < (xData[xData.Length - 1] - xData[0]))
                {
                    Console.WriteLine("calFWHM = " + (xRight - xLeft).ToString());
                    return Math.Round((xRight - xLeft), 4);
                }
                return 0;
            }
        }

        /// <summary>
        /// 荧光去除
        /// </summary>
        public static double[] removeFluorescence(double[] spectrum, int order)
        {
            lock (locker)
            {
                // Null or empty input is returned as is. Otherwise a fresh FluorescenceRemover
                // with the given order produces the result.
                if (spectrum == null || spectrum.Length == 0)
                {
                    return spectrum;
                }

                FluorescenceRemover fluor = new FluorescenceRemover(order, spectrum);
                return fluor.removeFlu();
            }
        }

        /// <summary>
        /// 荧光去除
        /// </summary>
        public static double[] getFluorescence(double[] spectrum, int order)
        {
            lock (locker)
            {
                // Same guard as removeFluorescence, but returns the remover's iterative smooth
                // spectrum instead of the removeFlu output.
                if (spectrum == null || spectrum.Length == 0)
                {
                    return spectrum;
                }

                FluorescenceRemover fluor = new FluorescenceRemover(order, spectrum);
                return fluor.getIterativeSmoothSpectrum();
            }
        }

        /// <summary>
        /// 小波平滑
        /// </summary>
        public static double[] waveletSmooth(double[] spectrum)
        {
            lock (locker)
            {
                // WaveletSmooth.smooth writes into a new array of the same length.
                double[] resultSpectrum = new double[spectrum.Length];
                try
                {
                    WaveletSmooth.smooth(spectrum, resultSpectrum, spectrum.Length);
                }
                catch (Exception)
                {
                    // If smoothing throws any exception, the original input array itself is
                    // returned, not a copy.
                    resultSpectrum = spectrum;
                }
                return resultSpectrum;
            }
        }

        /// <summary>
        /// hqi
        /// </summary>
        public static double hqi(double[] sample, double[] lib, int[] shifts, int effectiveLength)
        {
            lock (locker)
            {
                // Delegates entirely to HQI.hqi; the only added behaviour is holding the shared
                // lock.
                return HQI.hqi(sample, lib, shifts, effectiveLength);
            }
        }

        /// <summary>
        /// hqi
        /// </summary>
        public static double hqi(List<double[]> sampleShiftsAves, List<double> sampleShiftsMag, double[] libAve, double libMag)
        {
            lock (locker)
            {
                // Overload taking precomputed per-shift averages and magnitudes plus the
                // library's; it also only forwards to HQI.hqi under the lock.
                return HQI.hqi(sampleShiftsAves, sampleShiftsMag, libAve, libMag);
            }
        }

        /// <summary>
        /// 获得光谱企业去掉平均值的各个点，相比HQI少求了各个sssii的值
        /// </summary>
        public static double spectrumAveForHQI(double[] spectrum, double[] spectrumAves)
        {
            lock (locker)
            {
                // The length of spectrumAves decides how many leading samples are used, so
                // spectrum must be at least that long.
                if (spectrum.Length < spectrumAves.Length)
                {
                    throw new System.ArgumentException("spectrumAveForHQI  param error ");
                }

                double[] temp = new double[spectrumAves.Length];
                Array.Copy(spectrum, 0, temp, 0, spectrumAves.Length);

                double ave = 0;
                int total = temp.Length;
                for (int i = 0; i < total; i++)
                {
                    // A running mean, updated as ave + (x − ave)/(i+1). Example [2,4,6] gives 2,
                    // then 3, then 4.
                    ave = ave + (temp[i] - ave) / (i + 1);
                }

                double ssiiSum = 0;
                for (int i = 0; i < total; i++)
                {
                    // Writes each deviation from the mean into the caller's spectrumAves and
                    // returns the sum of squared deviations. Example [2,4,6] leaves [-2,0,2] and
                    // returns 8. Empty arrays return 0.
                    double ssii = temp[i] - ave;
                    spectrumAves[i] = ssii;
                    ssiiSum = ssiiSum + ssii * ssii;
                }

                return ssiiSum;
            }
        }
        /// <summary>
        /// 最小二乘法拟合，返回拟合结果
        /// </summary>
        public static double[] leastsquareFit(double[] sampleData, double[] standardData, int order)
        {
            lock (locker)
            {
                // Builds a LeastSquareMethod and returns its coefficients. leastsquareFitR builds
                // a separate one with the same inputs, so asking for both runs the fit twice.
                LeastSquareMethod leastSquareMethod = new LeastSquareMethod(sampleData, standardData, order);
                return leastSquareMethod.getCoefficient();
            }
        }
        /// <summary>
        /// 最小二乘法拟合，返回拟合度
        /// </summary>
        public static double leastsquareFitR(double[] sampleData, double[] standardData, int order)
        {
            lock (locker)
            {
                LeastSquareMethod leastSquareMethod = new LeastSquareMethod(sampleData, standardData, order);
                return leastSquareMethod.getR();
            }
        }

        /// <summary>
        /// 校正算法，数据为拉曼偏移值
        /// </summary>
        public static void iNLCorrect(double[] sample, double[] coff)
        {
            lock (locker)
            {
                // Works in place and returns nothing. A null coefficient array leaves the sample
                // untouched.
                if (coff != null)
                {
                    for (int i = 0; i < sample.Length; ++i)
                    {
                        // Zero samples stay zero and skip the division.
                        if (sample[i] == 0)
                        {
                            sample[i] = 0;
                        }
                        else
                        {
                            // Each nonzero x is divided by the degree-7 polynomial coff[0] +
                            // coff[1]·x + … + coff[7]·x^7, so at least eight coefficients are
                            // required. Example: coff = [2,0,0,0,0,0,0,0] halves every sample. A
                            // polynomial value of 0 gives infinity or NaN.
                            sample[i] = sample[i] 
                            / (coff[0] 
                            + coff[1] * sample[i] 
                            + coff[2] * sample[i] * sample[i] 
                            + coff[3] * sample[i] * sample[i] * sample[i] 
                            + coff[4] * sample[i] * sample[i] * sample[i] * sample[i] 
                            + coff[5] * sample[i] * sample[i] * sample[i] * sample[i] * sample[i] 
                            + coff[6] * sample[i] * sample[i] * sample[i] * sample[i] * sample[i] * sample[i] 
                            + coff[7] * sample[i] * sample[i] * sample[i] * sample[i] * sample[i] * sample[i] * sample[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Y轴校准,光谱与校准光谱计算
        /// </summary>
        /// <param name="spectrumSample">光谱</param>
        /// <param name="yAxisCoeffs">校准参数</param>
        /// <returns></returns>
        public static double[] yAxisCorrect(double[] spectrumSample, double[] yAxisCoeffs)
        {
            lock (locker)
            {
                // Without coefficients, the input array itself is returned.
                if (yAxisCoeffs == null) return spectrumSample;

                bool hasZero = false;
                // Any exactly-zero coefficient skips correction and returns the input unchanged.
                for (int i = 0; i < yAxisCoeffs.Length; i++)
                {
                    if (yAxisCoeffs[i] == 0)
                    {
                        hasZero = true;
                        break;
                    }
                }
                if (hasZero) return spectrumSample;

                // Correction runs only with exactly six coefficients.
                if (yAxisCoeffs == null || yAxisCoeffs.Length != 6) return spectrumSample;

                // Multiplies each sample by the correction curve point by point, into a new array
                // of the input's length.
                double[] calibrationed = getGlassSpectrum(yAxisCoeffs, spectrumSample.Length);
                double[] results = new double[spectrumSample.Length];

                for (int i = 0; i < spectrumSample.Length && i < calibrationed.Length; i++)
                {
                    results[i] = calibrationed[i] * spectrumSample[i];
                }

                return results;
            }
        }

        /// <summary>
        /// 通过校准参数生产校准光谱
        /// </summary>
        /// <param name="coeffs"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private static double[] getGlassSpectrum(double[] coeffs, int length)
        {
            // Evaluates the fifth-degree polynomial in coeffs at shift = 200 + 2i. This matches
            // interpolatorSpectrum's grid: i = 0 is 200 and i = 1500 is 3200.
            double[] calibrationed = new double[length];
            double shift = 0;

            for (int i = 0; i < length; i++)
            {
                shift = 200 + 2 * i;
                calibrationed[i] = coeffs[0]
                    + coeffs[1] * shift
                    + coeffs[2] * shift * shift
                    + coeffs[3] * shift * shift * shift
                    + coeffs[4] * shift * shift * shift * shift
                    + coeffs[5] * shift * shift * shift * shift * shift;
            }
            return calibrationed;
        }

        /// <summary>
        /// 数组插值
        /// </summary>
        public static double interpolation(double[] x, double[] y, double z)
        {
            lock (locker)
            {
                // Y starts at the sample whose x is nearest z, with strict < so the first of equal
                // distances wins, and the prediction starts from that y.
                int Y = 0;
                int N = x.Length;
                double[] nearestY = new double[N];
                double[] temp = new double[N];
                double dif = double.MaxValue;
                for (int i = 0; i < N; ++i)
                {
                    nearestY[i] = y[i];
                    temp[i] = y[i];
                    double dif2 = Math.Abs(z - x[i]);
                    if (dif2 < dif)
                    {
                        Y = i;
                        dif = dif2;
                    }
                }

                double predict = y[Y];
                // Each level j updates the two correction arrays over pairs x[i], x[i+j], then
                // adds one correction to the prediction. It takes temp[Y] while Y is in the lower
                // half of the remaining range, and otherwise steps Y down and takes nearestY[Y].
                // The result is the polynomial through all N points evaluated at z. With two
                // points it is linear: x = [10,20], y = [500,502], z = 15 picks Y = 0 and returns
                // 500 + (10 − 15)·2/(−10) = 501.
                for (int j = 1; j < N; ++j)
                {
                    for (int i = 0; i < N - j; ++i)
                    {
                        double trueTemp = x[i] - z;
                        double otherTemp = x[j + i] - z;
                        double dif1 = x[i] - x[j + i];

                        // Two equal x values would divide by zero, so the method returns x[0] at
                        // once.
                        if (dif1 == 0)
                        {
                            return x[0];
                        }
                        double dif2 = (temp[i + 1] - nearestY[i]) / (dif1);

                        temp[i] = trueTemp * dif2;
                        nearestY[i] = otherTemp * dif2;
                    }

                    if (Y < 0.5 * (N - j + 1))
                    {
                        predict = predict + temp[Y];
                    }
                    else
                    {
                        Y = Y - 1;
                        predict += nearestY[Y];
                    }
                }
                return predict;
            }
        }

        /// <summary>
        /// 获得峰值波长
        /// </summary>
        public static double getPeakWavelength(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                // Returns 0 when either array has fewer than four points.
                if (spectrumRaw.Length < 4 || wavelength.Length < 4)
                {
                    return 0;
                }
                // Fluorescence is removed first, then the result is smoothed again with order 5
                // before the peak is located.
                double[] spectrum = removeFluorescence(spectrumRaw, 35);

                FluorescenceRemover fluor = new FluorescenceRemover(5, spectrum);
                spectrum = fluor.getIterativeSmoothSpectrum();

                // Picks the tallest strict local maximum and a window half-width from its valleys.
                // It then refines on the smoothed spectrum and returns only the refined position.
                int maxPeakIndex = getMaxPeakIndex(spectrum);
                int shift = getShift(spectrum, maxPeakIndex);

                double[] peakWavelengthValue = splinePeakForWL(wavelength, spectrum, maxPeakIndex, shift);
                return peakWavelengthValue[0];
            }
        }

        /// <summary>
        /// 获得峰值波长和幅值-平滑一次
        /// </summary>
        public static double[] getPeakWavelengthAndValue(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                // Short input returns [0, 0].
                if (spectrumRaw.Length < 4 || wavelength.Length < 4)
                {
                    return new double[2];
                }
                // The smoothed copy is used only to find the peak index and window. The spline
                // refinement reads the raw spectrum, so the returned pair is [position, spline
                // value on raw data].
                FluorescenceRemover fluor = new FluorescenceRemover(5, spectrumRaw);
                double[] spectrumSmooth = fluor.getIterativeSmoothSpectrum();

                int maxPeakIndex = getMaxPeakIndex(spectrumSmooth);
                int shift = getShift(spectrumSmooth, maxPeakIndex);
                return splinePeakForWL(wavelength, spectrumRaw, maxPeakIndex, shift);
            }
        }

        /// <summary>
        /// 获得二分之一峰值波长
        /// </summary>
        public static double getCenterWavelength(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                // 荧光去除
                double[] spectrum = removeFluorescence(spectrumRaw, 35);

                // 峰值波长
                double[] temp = getPeakWavelengthAndValue(spectrum, wavelength);

                double peakWavelength = temp[0];
                double centerIntensity = temp[1] / 2.0;

                // 获得波长一半的值
                int peakWavelengthIndex = 0;
                // Finds the first axis index at or beyond the refined peak, assuming an ascending
                // axis. If no index qualifies it stays 0.
                for (int ii = 0; ii < wavelength.Length; ii++)
                {
                    if (wavelength[ii] >= peakWavelength)
                    {
                        peakWavelengthIndex = ii;
                        break;
                    }
                }
                // Starts from whichever of that index and its left neighbour has the higher
                // intensity.
                int maxPeakWavelengthIndex = (peakWavelengthIndex == 0 || spectrum[peakWavelengthIndex] > spectrum[peakWavelengthIndex - 1]) ? peakWavelengthIndex : peakWavelengthIndex - 1;

                double iLeftWavelength = 0;
                double iRightWavelength = 0;

                // Walks left to the first sample at or below half height, then
                // inverse-interpolates between it and its right neighbour. Intensities are passed
                // as x and wavelengths as y, so the result is the wavelength at half height. A
                // side with no crossing leaves 0.
                for (int ii = maxPeakWavelengthIndex; ii > 0 && ii < spectrum.Length - 2; ii--)
                {
                    if (spectrum[ii] <= centerIntensity)
                    {
                        iLeftWavelength = interpolation(new double[] { spectrum[ii], spectrum[ii + 1] }, new[] { wavelength[ii], wavelength[ii + 1] }, centerIntensity);
                        break;
                    }
                }

                // The right-hand crossing is interpolated between the first sample at or below
                // half height and its left neighbour.
                for (int ii = maxPeakWavelengthIndex; ii < spectrum.Length && ii >= 1; ii++)
                {
                    if (spectrum[ii] <= centerIntensity)
                    {
                        iRightWavelength = interpolation(new double[] { spectrum[ii - 1], spectrum[ii] }, new[] { wavelength[ii - 1], wavelength[ii] }, centerIntensity);
                        break;
                    }
                }

                // Returns the midpoint of the two crossings. Example: 500.0 and 504.0 give 502.0.
                return iLeftWavelength + (iRightWavelength - iLeftWavelength) / 2;
            }
        }

        /// <summary>
        /// 半峰波长和幅值
        /// </summary>
        public static double[] getCenterWavelengthAndValue(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                double centerWavelength = getCenterWavelength(spectrumRaw, wavelength);
                // The reported intensity is the spline over the raw input at the computed centre,
                // not the fluorescence-removed spectrum.
                Interpolation splineInterpolation = new Interpolation(wavelength, spectrumRaw);
                double intensity = splineInterpolation.spline(centerWavelength);

                return new double[]
                {
                    centerWavelength,
                    intensity
                };
            }
        }

        /// <summary>
        /// 重心波长
        /// </summary>
        public static double getCentroidWavelength(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                double[] spectrum = removeFluorescence(spectrumRaw, 35);
                // 峰值波长
                double[] temp = getPeakWavelengthAndValue(spectrum, wavelength);

                double peakWavelength = temp[0];

                int peakWavelengthIndex = 0;
                int leftIndex = 0;
                int rightIndex = 0;

                // 获得波长一半的值
                for (int ii = 0; ii < wavelength.Length; ii++)
                {
                    if (wavelength[ii] >= peakWavelength)
                    {
                        peakWavelengthIndex = ii;
                        break;
                    }
                }
                int maxPeakWavelengthIndex = (peakWavelengthIndex == 0 || spectrum[peakWavelengthIndex] > spectrum[peakWavelengthIndex - 1]) ? peakWavelengthIndex : peakWavelengthIndex - 1;

                // Walking left from the peak, leftIndex is the first sample whose left neighbour
                // is at least as high, which is the left valley. If none is found it stays 0, the
                // array start.
                for (int ii = maxPeakWavelengthIndex; ii > 0; ii--)
                {
                    if (spectrum[ii] <= spectrum[ii - 1])
                    {
                        leftIndex = ii;
                        break;
                    }
                }

                // Walking right, rightIndex is the first sample whose right neighbour is at least
                // as high.
                for (int ii = maxPeakWavelengthIndex; ii < wavelength.Length - 1; ii++)
                {
                    if (spectrum[ii] <= spectrum[ii + 1])
                    {
                        rightIndex = ii;
                        break;
                    }
                }

                double[] selectWavelength = new double[rightIndex - leftIndex + 1];
                double[] selectAb = new double[rightIndex - leftIndex + 1];

                for (int ii = leftIndex; ii <= rightIndex; ii++)
                {
                    selectWavelength[ii - leftIndex] = wavelength[ii];
                    selectAb[ii - leftIndex] = spectrum[ii];
                }

                // Weights are the peak's intensities normalized to [0,1], so the lower valley
                // contributes zero weight.
                double[] normalizationAb = normalizationSpectrum(selectAb);
                double centroidWavelength = 0;
                double sumAb = 0;

                // Returns the weighted mean of wavelength. Example: wavelengths [500,501,502] with
                // weights [0,1,0.5] give 752/1.5 ≈ 501.33.
                for (int i = 0; i < selectWavelength.Length; i++)
                {
                    sumAb += normalizationAb[i];
                    centroidWavelength += selectWavelength[i] * normalizationAb[i];
                }
                return centroidWavelength / sumAb;
            }
        }

        /// <summary>
        /// 波长与幅值
        /// </summary>
        public static double[] getCentroidWavelengthAndValue(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                double centroidWavelength = getCentroidWavelength(spectrumRaw, wavelength);
                // As with the centre variant, intensity is read from a spline over the raw input.
                Interpolation splineInterpolation = new Interpolation(wavelength, spectrumRaw);
                double intensity = splineInterpolation.spline(centroidWavelength);

                return new double[]
                {
                    centroidWavelength,
                    intensity
                };
            }
        }

        /// <summary>
        /// 半高全宽
        /// </summary>
        public static double getFWHM(double[] spectrumRaw, double[] wavelength)
        {
            lock (locker)
            {
                double[] spectrum = removeFluorescence(spectrumRaw, 35);

                // Same peak pipeline as getPeakWavelength, but smoothed with order 2. The half
                // level is half the refined spline peak of the smoothed spectrum.
                FluorescenceRemover fluor = new FluorescenceRemover(2, spectrum);
                spectrum = fluor.getIterativeSmoothSpectrum();

                int maxPeakIndex = getMaxPeakIndex(spectrum);
                int shift = getShift(spectrum, maxPeakIndex);
                double[] peakWavelengthValue = splinePeakForWL(wavelength, spectrum, maxPeakIndex, shift);

                double peakWavelength = peakWavelengthValue[0];
                double centerIntensity = peakWavelengthValue[1] / 2.0;

                // 获得波长一半的值
                int peakWavelengthIndex = 0;
                for (int ii = 0; ii < wavelength.Length; ii++)
                {
                    if (wavelength[ii] >= peakWavelength)
                    {
                        peakWavelengthIndex = ii;
                        break;
                    }
                }
                int maxPeakWavelengthIndex = (peakWavelengthIndex == 0 || spectrum[peakWavelengthIndex] > spectrum[peakWavelengthIndex - 1]) ? peakWavelengthIndex : peakWavelengthIndex - 1;

                double iLeftWavelength = 0;
                double iRightWavelength = 0;

                // The crossing searches match getCenterWavelength. Both use the two-point form of
                // interpolation, which is linear whichever order the pair is passed in.
                for (int ii = maxPeakWavelengthIndex; ii > 0 && ii < spectrum.Length - 2; ii--)
                {
                    if (spectrum[ii] <= centerIntensity)
                    {
                        iLeftWavelength = interpolation(new double[] { spectrum[ii], spectrum[ii + 1] }, new[] { wavelength[ii], wavelength[ii + 1] }, centerIntensity);
                        break;
                    }
                }

                for (int ii = maxPeakWavelengthIndex; ii < spectrum.Length && ii >= 1; ii++)
                {
                    if (spectrum[ii] <= centerIntensity)
                    {
                        iRightWavelength = interpolation(new double[] { spectrum[ii], spectrum[ii - 1] }, new[] { wavelength[ii], wavelength[ii - 1] }, centerIntensity);
                        break;
                    }
                }

                // The width is in axis units. A side with no crossing contributes 0.
                return iRightWavelength - iLeftWavelength;
            }
        }

        /// <summary>
        /// 获得光谱曲线拐点的亚像素位置
        /// </summary>
        private static double[] splinePeakForWL(double[] waveNumber, double[] sampleArr, int peakIndex, int shift)
        {
            // A spline over the whole spectrum is searched only over indices peakIndex ± shift,
            // clipped to the array. The result is getPeakForWL's [position, value] pair.
            Interpolation spline = new Interpolation(waveNumber, sampleArr);
            List<double> x = new List<double>();

            int start = Math.Max(peakIndex - shift, 0);
            int end = Math.Min(peakIndex + shift, waveNumber.Length - 1);

            for (int i = start; i <= end; i++)
            {
                x.Add(waveNumber[i]);
            }

            double[] pair = getPeakForWL(spline, ArrayUtils.ArrayList2doubleArray(x));
            x.Clear();
            return pair;
        }

        /// <summary>
        /// 提取拐点的亚像素位置
        /// </summary>
        private static double[] getPeakForWL(Interpolation spline, double[] x)
        {
            // Same two-stage search as getPeak: find the best inner grid point, then scan 100
            // steps toward its higher neighbour. The spline value at the chosen point is returned
            // alongside it, and that value is 0 if no scanned value is positive.
            double maxValue = 0;
            int maxIndex = 1;

            for (int i = 1; i < x.Length - 1; i++)
            {
                if (spline.spline(x[i]) > maxValue)
                {
                    maxValue = spline.spline(x[i]);
                    maxIndex = i;
                }
            }

            int gexin = spline.spline(x[maxIndex + 1]) > spline.spline(x[maxIndex - 1]) ? maxIndex + 1 : maxIndex - 1;
            double minXValue = Math.Min(x[maxIndex], x[gexin]);
            double maxxValue = Math.Max(x[maxIndex], x[gexin]);
            double steap = (maxxValue - minXValue) / 100;

            double[] path = new double[100];
            for (int i = 0; i < path.Length; i++)
            {
                path[i] = minXValue + steap * i;
            }
            maxValue = 0;
            maxIndex = 0;

            for (int i = 0; i < path.Length; i++)
            {
                if (spline.spline(path[i]) > maxValue)
                {
                    maxValue = spline.spline(path[i]);
                    maxIndex = i;
                }
            }
            return new double[2] { path[maxIndex], maxValue };
        }

        /// <summary>
        /// 获得最高拐点
        /// </summary>
        private static int getMaxPeakIndex(double[] spectrum)
        {
            // Scans indices 2 to Length − 3 for a strict two-sample rise on the left and a
            // two-sample fall on the right. It keeps the highest value above 0. Example
            // [0,1,3,2,1] gives 2. With no match the result is 0.
            int maxPeakIndex = 0;
            double maxPeakValue = 0;
            for (int ii = 2; ii < spectrum.Length - 2; ii++)
            {
                if (maxPeakValue < spectrum[ii])
                {
                    var condition = spectrum[ii] > spectrum[ii + 1] &&
                                    spectrum[ii + 1] > spectrum[ii + 2] &&
                                    spectrum[ii] > spectrum[ii - 1] &&
                                    spectrum[ii - 1] > spectrum[ii - 2];

                    if (condition)
                    {
                        maxPeakValue = spectrum[ii];
                        maxPeakIndex = ii;
                    }
                }
            }
            return maxPeakIndex;
        }

        /// <summary>
        /// 计算移动数
        /// </summary>
        private static int getShift(double[] spectrumSmooth, int maxPeakIndex)
        {
            // shiftRight is the first index right of the peak where the next sample rises (the
            // right valley). shiftLeft is the first index to the left where the previous sample is
            // higher. Either stays 0 if not found.
            int shiftLeft = 0, shiftRight = 0;

            for (int ii = maxPeakIndex; ii < spectrumSmooth.Length - 1; ii++)
            {
                if (spectrumSmooth[ii + 1] > spectrumSmooth[ii])
                {
                    shiftRight = ii;
                    break;
                }
            }

            for (int ii = maxPeakIndex; ii > 0; ii--)
            {
                if (spectrumSmooth[ii - 1] > spectrumSmooth[ii])
                {
                    shiftLeft = ii;
                    break;
                }
            }

            // Half the valley-to-valley distance, but never below 5. Example: valleys at 40 and 70
            // give 15, while 48 and 52 give 5.
            return Math.Max(5, (shiftRight - shiftLeft) / 2);
        }

        /// <summary>
        /// 对一维光谱进行滑动平均
        /// </summary>
        public static double[] smoothWithBoxcar(double[] spectrum, int shift)
        {
            lock (locker)
            {
                // A shift of 0 returns the input array itself.
                if (shift == 0)
                {
                    return spectrum;
                }

                int specLen = spectrum.Length;
                double[] smoothSpec = new double[specLen];

                for (int ii = 0; ii < specLen; ii++)
                {
                    double sum = 0;
                    for (int jj = 0; jj <= shift; jj++)
                    {
                        if (jj == 0)
                        {
                            sum += spectrum[ii];
                        }
                        else
                        {
                            // Averages a centred window of 2·shift + 1 samples. Neighbours past an
                            // end are replaced by the centre sample, not the edge sample. Example
                            // [1,2,3] with shift 1 gives [4/3, 2, 8/3].
                            double left = (ii - jj) >= 0 ? spectrum[ii - jj] : spectrum[ii];
                            double right = (ii + jj) <= specLen - 1 ? spectrum[ii + jj] : spectrum[ii];
                            sum += left + right;
                        }
                    }
                    smoothSpec[ii] = sum / (2 * shift + 1);
                }

                return smoothSpec;
            }
        }
    }
}
