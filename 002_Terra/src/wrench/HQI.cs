/*
 * Scores how well a sample spectrum matches a library spectrum as the largest absolute Pearson
 * correlation over a set of index shifts of the sample. The first hqi centres the library once,
 * then shifts, centres and correlates the sample for each shift. The second takes samples already
 * centred per shift with their squared magnitudes, plus a centred library and its magnitude.
 * Scores lie between 0 and 1, and with no shifts the result is double.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace wrench
{
    class HQI
    {
        public static double hqi(double[] sample, double[] lib, int[] shifts, int effectiveLength)
        {
            int originalLength = Math.Min(sample.Length, lib.Length);
            // Only the first effectiveLength points, and no more than the shorter array holds, are
            // compared.
            int length = Math.Min(effectiveLength, originalLength);
            double[] dataSample = new double[length];
            double[] dataLib = new double[length];
            for (int i = 0; i < length; i++)
            {
                dataSample[i] = sample[i];
                dataLib[i] = lib[i];
            }

            double[] results = new double[shifts.Length];

            // PreCalc
            double aveLib = getMean(dataLib);

            double magMethod = 0;
            double[] temp1 = new double[dataLib.Length];
            for (int i = 0; i < dataLib.Length; i++)
            {
                double s = dataLib[i] - aveLib;
                // magMethod is the sum of squared deviations of the library; temp1 keeps the
                // centred library for reuse with every shift.
                magMethod += s * s;
                temp1[i] = s;
            }

            // shift cal
            for (int i = 0; i < shifts.Length; i++)
            {
                double[] dataSampleShift = shiftArray(dataSample, shifts[i]);
                results[i] = doCalculateHQI(dataSampleShift, temp1, magMethod);
            }

            double max = double.MinValue;
            foreach (double result in results)
            {
                // A NaN score, from a spectrum with zero spread, fails this comparison and is
                // passed over.
                if (max < result)
                {
                    max = result;
                }
            }
            return max;
        }

        public static double hqi(List<double[]> sampleShiftsAves, List<double> sampleShiftsMag, double[] libAve, double libMag)
        {
            double[] results = new double[sampleShiftsAves.Count];
            // A shorter magnitude list leaves the remaining scores at 0.
            for (int i = 0; i < sampleShiftsAves.Count && i < sampleShiftsMag.Count; i++)
            {
                results[i] = doCalculateHQI(sampleShiftsAves[i], libAve, libMag, sampleShiftsMag[i]);
            }
            double max = double.MinValue;
            foreach (double result in results)
            {
                if (max < result)
                {
                    max = result;
                }
            }
            return max;
        }

        private static double getMean(double[] data)
        {
            double sum = 0.0;
            for (int i = 0; i < data.Length; i++)
            {
                // Running mean: [2, 4, 6] goes 2, 3, 4.
                sum = sum + (data[i] - sum) / (i + 1); // 递归均值
            }
            return sum;
        }

        private static double[] shiftArray(double[] spectrum, int shift)
        {
            int len = spectrum.Length;
            double[] result = new double[spectrum.Length];
            // Positive shifts move data towards index 0 and repeat the last value at the end,
            // while others move it up and repeat the first: [1, 2, 3, 4] with 1 gives [2, 3, 4,
            // 4], and with -1 gives [1, 1, 2, 3].
            if (shift > 0)
            {
                for (int i = 0; i < len - shift; i++)
                {
                    result[i] = spectrum[i + shift];
                }
                for (int i = len - shift - 1; i < len; i++)
                {
                    result[i] = spectrum[len - 1];
                }
            }
            else
            {
                for (int i = 0; i < 1 - shift; i++)
                {
                    result[i] = spectrum[0];
                }
                for (int i = 1 - shift; i < len; i++)
                {
                    result[i] = spectrum[i + shift];
                }
            }

            return result;
        }

        private static double doCalculateHQI(double[] sample_intensity,
                double[] libAve, double magMethod)
        {
            double aveSample = getMean(sample_intensity);

            double magSample = 0;
            double correlation = 0;

            for (int k = 0; k < sample_intensity.Length && k < libAve.Length; k++)
            {
                double temp = sample_intensity[k] - aveSample;
                magSample += temp * temp;
                correlation += temp * libAve[k];
            }

            // Dividing the cross sum by both root magnitudes gives the Pearson coefficient; taking
            // the absolute value scores inverted matches like direct ones.
            correlation /= Math.Sqrt(magSample) * Math.Sqrt(magMethod);
            correlation = Math.Abs(correlation);

            return correlation;
        }

        private static double doCalculateHQI(double[] sampleAve,
                double[] libAve, double magMethod, double magSample)
        {
            double correlation = 0;

            for (int i = 0; i < sampleAve.Length && i < libAve.Length; i++)
            {
                // Both inputs are already centred here, so the plain dot product is the cross sum.
                correlation += sampleAve[i] * libAve[i];
            }

            correlation /= Math.Sqrt(magSample) * Math.Sqrt(magMethod);
            correlation = Math.Abs(correlation);

            return correlation;
        }

    }
}
