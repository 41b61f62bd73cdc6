/*
 * Static helpers for an instrument's spectral processing, in three groups. The first writes
 * timestamped log lines to the console or to log.txt beside the executable, and trims that file.
 * The second holds array routines that evaluate calibration polynomials, correct, smooth, baseline
 * and saturation-check spectra. The third holds small parsing and formatting helpers for numbers,
 * bytes and text. Several spectrum methods overwrite the caller's array and return it, while
 * others return a new array, so callers must not assume the input survives.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using wrench;
using System.Globalization;

namespace Terra.utils
{
    class Utils
    {
        /// <summary>
        /// Gates log, logToTxt and clearLog alike; when false, all three do nothing.
        /// </summary>
        public static bool isLog = true;
        /// <summary>
        /// Shared by all three log methods, so console lines, file appends and the size-based reset
        /// never interleave across threads.
        /// </summary>
        static object logLocker = new object();

        #region 日志
        public static void log(string msg)
        {
            lock (logLocker)
            {
                if (isLog)
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + ": " + msg);
            }
        }

        /// <summary>
        /// Appends one timestamped line per call to log.txt in the application base directory,
        /// opening and closing the file each time.
        /// </summary>
        public static void logToTxt(string msg)
        {
            lock (logLocker)
            {
                if (isLog)
                {
                    DateTime time = DateTime.Now;
                    String tmstr = time.ToString("yyyy-MM-dd HH:mm:ss:fff") + ": " + msg;
                    string filename = AppDomain.CurrentDomain.BaseDirectory + "\\log.txt";
                    if (!File.Exists(filename))
                    {
                        //创建log.txt文件
                        File.Create(filename).Close();
                    }
                    StreamWriter sw = new StreamWriter(filename, true);
                    sw.WriteLine(tmstr);
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        public static void clearLog()
        {
            lock (logLocker)
            {
                if (isLog)
                {
                    //清空log.txt日志
                    string filename = AppDomain.CurrentDomain.BaseDirectory + "\\log.txt";
                    if (File.Exists(filename))
                    {
                        FileInfo file = new FileInfo(filename);
                        long length = file.Length;
                        // The file is reset only once it exceeds 10 * 1024 * 1024 bytes. It is
                        // overwritten with a single empty line rather than deleted, so the file
                        // keeps existing.
                        if (length > 10 * 1024 * 1024)//日志满10M情况
                        {
                            StreamWriter sw = new StreamWriter(filename, false);
                            sw.WriteLine("");
                            sw.Flush();
                            sw.Close();
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// 计算波长 单位nm
        /// </summary>
        /// <param name="index"> 列序号 </param>
        /// <param name="coeffs"> 波长标定系数 </param>
        /// <returns></returns>
        public static double getWavelengthFromWavelengthCaliCoeff(int index, double[] coeffs)
        {
            // At least four coefficients are needed, else the result is 0. The index is put into a
            // cubic: with coeffs {500, 0.1, 0, 0} and index 10 the result is 501.
            if (coeffs != null && coeffs.Length > 3)
                return (10000 * (coeffs[0] + coeffs[1] * index + coeffs[2] * Math.Pow(index, 2) + coeffs[3] * Math.Pow(index, 3))) / 10000;
            return 0;
        }

        /// <summary>
        /// 光谱非线性校正
        /// </summary>
        /// <param name="sample">样品光谱</param>
        /// <param name="coeff">非线性校正系数</param>
        /// <returns>校正后样品光谱</returns>
        public static double[] NonlinearCorrect(double[] sample, double[] coeff)
        {
            // Works in place and returns the same array; coeff needs at least eight entries. Each
            // point is divided by a degree-seven polynomial of its own value: with coeff {2, 0,
            // ...} a point of 100 becomes 50.
            for (int i = 0; i < sample.Length; ++i)
            {
                //x' = x / (A0 + A1 * x + A2 * x^2 + A3 * x^3 + A4 * x^4 + A5 * x^5 + A6 * x^6 + A7 * x^7)
                sample[i] = sample[i] /
                    (coeff[0] +
                    coeff[1] * sample[i] +
                    coeff[2] * Math.Pow(sample[i], 2) +
                    coeff[3] * Math.Pow(sample[i], 3) +
                    coeff[4] * Math.Pow(sample[i], 4) +
                    coeff[5] * Math.Pow(sample[i], 5) +
                    coeff[6] * Math.Pow(sample[i], 6) +
                    coeff[7] * Math.Pow(sample[i], 7));
            }
            return sample;
        }

        /// <summary>
        /// y轴灵敏度校正
        /// </summary>
        /// <param name="spectrum">样品光谱</param>
        /// <param name="yAxisStandardSpectrum">灵敏度标准光谱曲线</param>
        /// <returns></returns>
        public static double[] YAxisCorrect(double[] spectrum, double[] yAxisStandardSpectrum)
        {
            // The result has the spectrum's length; where the standard curve is shorter, the
            // remaining points stay 0.
            double[] result = new double[spectrum.Length];
            for (int i = 0; i < spectrum.Length && i < yAxisStandardSpectrum.Length; ++i)
            {
                result[i] = yAxisStandardSpectrum[i] * spectrum[i];
            }
            return result;
        }

        /// <summary>
        /// 得到波数与比值的关系值
        /// </summary>
        /// <param name="coeffs">关系曲线系数</param>
        /// <param name="wavenumber">样品的波数x值</param>
        /// <returns></returns>
        public static double[] getRatioData(double[] coeffs, double[] wavenumber)
        {
            double[] data = new double[wavenumber.Length];
            double k = 0;
            // Each wavenumber is put into a fifth-degree polynomial, so coeffs needs six entries:
            // with coeffs {1, 1, 0, 0, 0, 0} a wavenumber of 2 gives 3.
            for (int i = 0; i < wavenumber.Length; i++)
            {
                k = wavenumber[i];
                data[i] = coeffs[0] + coeffs[1] * k + coeffs[2] * k * k + coeffs[3] * k * k * k + coeffs[4] * k * k * k * k + coeffs[5] * k * k * k * k * k;
            }
            return data;
        }

        /// <summary>
        /// Replaces listed bad points in place, in list order, so a point fixed earlier feeds a
        /// neighbouring fix later. Index 0 copies index 1, and the last index copies its left
        /// neighbour. Any other index in range takes the mean of its two neighbours; out-of-range
        /// indexes are skipped.
        /// </summary>
        public static double[] removeBadPoint(double[] spectrum, int[] badPoints)
        {
            if (spectrum == null || badPoints == null)
                return spectrum;
            for (int i = 0; i < badPoints.Length; i++)
            {
                int badPointIndex = badPoints[i];
                if (badPointIndex == 0)
                    spectrum[0] = spectrum[1];
                else if (badPointIndex == (spectrum.Length - 1))
                    spectrum[badPointIndex] = spectrum[badPointIndex - 1];
                else if (0 < badPointIndex && badPointIndex < (spectrum.Length - 1))
                    spectrum[badPointIndex] = (spectrum[badPointIndex - 1] + spectrum[badPointIndex + 1]) / 2;
            }
            return spectrum;
        }

        public static bool isSpectrumSaturated(int startIndex, double[] spectrum)
        {
            // A start index of -1 turns the check off.
            if (startIndex == -1)
                return false;
            for (int i = startIndex; i < spectrum.Length; i++)
            {
                double value = spectrum[i];
                // A value counts as saturated at or above 65535, but hits at indexes 1060 through
                // 1080 are ignored. Only the first qualifying hit is logged before returning true.
                if (value >= UInt16.MaxValue)
                {
                    if (i < 1060 || i > 1080)
                    {
                        log("isSpectrumSaturated-index = " + i + ", startIndex = " + startIndex + ", value = " + value);
                        return true;
                    }

                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first index whose value exceeds 200. It also returns 0 when none does, so
        /// that result matches a first element above 200.
        /// </summary>
        public static int baseIndex(double[] waveNumber)
        {
            for (int i = 0; i < waveNumber.Length; i++)
                if (waveNumber[i] > 200)
                    return i;

            return 0;
        }

        /// <summary>
        /// 找出数组中最大值
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Double max(Double[] data)
        {
            // Starting from 0 means an empty or all-negative array returns 0, not its true
            // maximum.
            Double max = 0;
            foreach (Double d in data)
                if (max < d)
                    max = d;
            return max;
        }

        /// <summary>
        /// 验证文本是否为数字
        /// </summary>
        /// <param name="s">字符串</param>
        /// <returns>布尔值（True表示是数字，False表示为非数字）</returns>
        public static bool IsNumber(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;
            // Only ASCII digits match, so "123" passes while "-1", "12.5" and " 7" fail.
            return new Regex(@"^[0-9]*$").IsMatch(s);
        }

        /// <summary>
        /// 根据电流值计算激光档位
        /// </summary>
        /// <param name="laserHomogenizationCoefficients"></param>
        /// <param name="electricity"></param>
        public static int calculateLevelByElectricity(Double[] laserHomogenizationCoefficients, int electricity, int maxLaserPower)
        {
            Double[] xs;
            // The four sample points depend on whether the maximum laser power is exactly 100;
            // laserHomogenizationCoefficients supplies the matching four values for the fit.
            if (100 == maxLaserPower)
                xs = new Double[] { 20, 40, 70, 100 };
            else
                xs = new Double[] { 5, 100, 300, 500 };
            Double[] coeffs = MathWrapper.leastsquareFit(xs, laserHomogenizationCoefficients, 4);
            // The first four fitted values are evaluated as a cubic in the current, and the cast
            // truncates toward zero.
            return (int)(coeffs[0] + coeffs[1] * electricity + coeffs[2] * electricity * electricity + coeffs[3] * electricity * electricity * electricity);
        }

        /// <summary>
        /// 光谱降噪
        /// </summary>
        /// <param name="spectrum"></param>
        /// <param name="BoxcarWidth"></param>
        /// <returns></returns>
        public static Double[] smoothWithBoxer(Double[] spectrum, int BoxcarWidth)
        {
            // Each output point is the mean of 2 * BoxcarWidth + 1 samples centred on it, and a
            // new array is returned. A width of zero or less returns the input unchanged.
            if (BoxcarWidth <= 0 || spectrum == null)
                return spectrum;

            Double[] s = new Double[spectrum.Length];

            for (int i = 0; i < spectrum.Length; i++)
            {
                Double sum = 0;

                for (int j = 0; j <= BoxcarWidth; j++)
                {
                    if (j == 0)
                        sum += spectrum[i];
                    else
                    {
                        // Past either edge the centre value stands in for the missing sample. With
                        // width 1 and {1, 2, 3}, point 0 becomes (1 + 1 + 2) / 3, about 1.33, and
                        // point 1 becomes 2.
                        Double left = i - j >= 0 ? spectrum[i - j] : spectrum[i];

                        Double right = i + j <= spectrum.Length - 1 ? spectrum[i + j] : spectrum[i];

                        sum += left + right;
                    }
                }

                s[i] = sum / (2 * BoxcarWidth + 1);
            }

            return s;
        }

        public static bool checkCoeffs(double[] coeffs)
        {
            bool result = true;
            if (coeffs != null && coeffs.Length != 0)
            {
                int zeroCount = 0;
                for (int i = 0; i < coeffs.Length; i++)
                {
                    if (coeffs[i] == 0)
                        zeroCount++;
                }

                // One exact zero is tolerated; two or more, or a null or empty array, mark the
                // coefficients invalid.
                if (zeroCount > 1)
                    result = false;
            }
            else
                result = false;

            return result;
        }

        public static int bytesToIntBigEndian(byte[] bytes)
        {
            int result = 0;

            // Each byte is added and then shifted left 8 bits, except the last, so {0x01, 0x02}
            // gives 258. Empty input gives 0. With more than four bytes, the leading bytes are
            // shifted out of the 32-bit int.
            for (int i = 0; i < bytes.Length; i++)
            {
                result += bytes[i];
                if (i < bytes.Length - 1)
                    result = result << 8;
            }
            return result;
        }

        public static String ToHexStrFromByte(byte[] byteDatas)
        {
            StringBuilder builder = new StringBuilder();

            // Each byte becomes two uppercase hex digits plus a space, and the final Trim drops
            // the trailing space: {0x0A, 0xFF} gives "0A FF".
            for (int i = 0; i < byteDatas.Length; i++)
                builder.Append(string.Format("{0:X2} ", byteDatas[i]));
            return builder.ToString().Trim();
        }

        /// <summary>
        /// 对字符串长度进行截取
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string formatLength(string text)
        {
            string str = "";
            // Text over 16 characters is cut to 16. If it contains an uppercase E, the part after
            // the first E is kept and the mantissa is shortened instead. For example,
            // "1.23456789012345678E-05" becomes "1.2345678901E-05".
            if (text.Length > 16)
                if (text.Contains("E"))
                {
                    string[] contents = text.Split('E');
                    str = text.Substring(0, 16 - contents[1].Length - 1) + "E" + contents[1];
                }
                else
                    str = text.Substring(0, 16);
            else
                str = text;
            return str;
        }

        /// <summary>
        /// 把字符串转化为double型数组
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Double[] string2DoubleArray(String str)
        {
            if (null == str || "".Equals(str))
                return null;
            // All square brackets are removed, then the loop strips leading and trailing commas
            // until none remain, so "[1.5, 2,,]" becomes "1.5, 2".
            str = str.Replace("[", "").Replace("]", "");

            Boolean flag = true;
            while (flag)
            {
                int length = str.Length;
                String leftStr = str.Substring(0, 1);
                String rightStr = str.Substring(length - 1, 1);
                flag = false;
                if (",".Equals(leftStr))
                {
                    str = str.Substring(1, length - 1);
                    flag = true;
                }

                if (",".Equals(rightStr))
                {
                    str = str.Substring(0, length - 1);
                    flag = true;
                }
            }

            // Empty entries between commas, such as the middle one in "1,,2", hit the
            // FormatException branch and become 0.
            String[] temp = str.Split(',');
            Double[] result = new Double[temp.Length];

            for (int i = 0; i < temp.Length; i++)
            {
                try
                {
                    // An entry that cannot be parsed becomes 0 instead of failing the whole array.
                    // Parsing uses the invariant culture.
                    result[i] = Convert.ToDouble(temp[i].Trim(), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    result[i] = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// 去除基线
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Double[] removeBaseline(Double[] data)
        {

            int num = data.Length;
            Double[] tempData = new Double[num];
            for (int i = 0; i < num; i++)
                tempData[i] = data[i];

            // Sorting a copy leaves the caller's array in its original order while the smallest
            // values are gathered. The input needs at least 20 points for the loop below.
            Array.Sort(tempData);
            //暗电流取最小的20个值，然后除以20取平均作为暗电流噪声
            Double sum = 0;
            for (int n = 0; n < 20; n++)
                sum += tempData[n];

            // The mean of the 20 lowest values is taken as the dark level. With that level at 10,
            // a point of 25 becomes 15 and a point of 8 becomes 0.
            Double r = sum / 20;

            Double[] res = new Double[num];
            //从原始光谱里去掉暗噪声，小于0的都取0
            for (int k = 0; k < num; k++)
                res[k] = (data[k] - r) > 0 ? (data[k] - r) : 0;

            //返回去除暗噪声之后的光谱
            return res;
        }

        /// <summary>
        /// True as soon as any value reaches or exceeds maxValue; null or empty input is never
        /// saturated.
        /// </summary>
        public static bool isSaturated(Double[] spectrum, Double maxValue)
        {
            if (spectrum == null || spectrum.Length == 0)
                return false;

            Boolean saturated = false;
            foreach (Double d in spectrum)
                if (d >= maxValue)
                {
                    saturated = true;
                    break;
                }
            return saturated;
        }

        /// <summary>
        /// 返回当前格林时间毫秒
        /// </summary>
        /// <returns></returns>
        public static long CurrentTimeStamp()
        {
            // Milliseconds since the Unix epoch in UTC. Convert.ToInt64 rounds the fractional
            // milliseconds to the nearest whole number rather than truncating.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt64(ts.TotalMilliseconds);
        }








    }
}
