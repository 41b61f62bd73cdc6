/*
 * Derives colour values from a measured spectrum by weighting it with the colour-matching table
 * Constance.CIE_XYZ. Each calculation first runs resetCIE, which copies the table rows inside the
 * current wavelength range into waveLength and XYZ. It then runs interpolator, which resamples the
 * raw spectrum linearly at those wavelengths into spectrum, and sums over these parallel arrays
 * give chromaticity and flux. Range setters and the radiometric correction act only on later
 * calculations, and colour temperature and dominant wavelength are both built on the chromaticity
 * coordinates.
 */
using System;
using System.Collections.Generic;

using wrench.utils;
using wrench;

namespace wrench {
/**
 * @brief used to calculate Chromaticity coordinate, luminous flux and correlated color temperature
 * */
    public class Chroma {
		private double[] spectrumRaw = null;
		private double[] waveLengthRaw = null;
		private double[] radiometricCorrection = null;

		// 定义了波长的范围
		private int startWaveLength = 360;
		private int endWaveLength = 830;
		
		// 计算CIE系数波长范围
		private double[] waveLength = null;
		/// <summary>
		/// Interpolated intensities at waveLength; both arrays are rebuilt by every calculation.
		/// </summary>
		private double[] spectrum = null;

		// 保存CIE系数的数组
		private List<double[]> XYZ = new List<double[]>();
		
		/**
		 * 构造函数
		 * @param	waveLengthRaw 波长值
		 * @param	spectrumRaw 对应的强度值
		 * */
		public Chroma(double[]waveLengthRaw, double[] spectrumRaw) {
			this.waveLengthRaw = waveLengthRaw;
			// The spectrum is copied, unlike the wavelengths, so the in-place radiometric
			// correction never alters the caller's array.
			this.spectrumRaw = new double[spectrumRaw.Length];
			System.Array.Copy(spectrumRaw, 0, this.spectrumRaw, 0, spectrumRaw.Length);
			// The range is clamped to 360..830 nm and to the measured range, rounded inwards to
			// whole nanometres.
			this.startWaveLength = (int)Math.Ceiling(Math.Max(360.0, waveLengthRaw[0]));
			// Raw wavelengths 400.2 to 700.7 give 401 to 700 nm; only the first and last entries
			// are read, so they are taken as the lowest and highest.
			this.endWaveLength = (int)Math.Floor(Math.Min(830.0, waveLengthRaw[waveLengthRaw.Length - 1]));
		}
		
		public void setStartWaveLength(int startWaveLength) {
			// A start below the measured range or below the table's first wavelength is ignored;
			// it is not checked against the end.
			if (waveLengthRaw == null || startWaveLength < waveLengthRaw[0] ||
					startWaveLength < Constance.CIE_XYZ[0, 0]) {
				return;
			}
			this.startWaveLength = startWaveLength;
		}
		
		public void setEndWaveLength(int endWaveLength) {
			if (waveLengthRaw == null || endWaveLength > waveLengthRaw[waveLengthRaw.Length - 1] ||
					endWaveLength > Constance.CIE_XYZ[Constance.CIE_XYZ.GetLength(0) - 1, 0]) {
				return;
			}
			this.endWaveLength = endWaveLength;
		}
		
		public void setRadiometricCorrection(double[] radiometricCorrection) {
			this.radiometricCorrection = radiometricCorrection;
			// The correction is stored even when it is skipped here for being null or shorter than
			// the spectrum, and calling this again multiplies the already corrected values once
			// more.
			if (this.radiometricCorrection == null || spectrumRaw == null || spectrumRaw.Length > this.radiometricCorrection.Length) {
				return;
			}
			for (int i = 0; i < spectrumRaw.Length ; i++) {
				spectrumRaw[i] = spectrumRaw[i] * this.radiometricCorrection[i];
			}
		}
		
		private void resetCIE() {
			if (XYZ.Count > 0) {
				XYZ.Clear();
			}
			// Inclusive count of whole nanometres, e.g. 360 to 830 gives 471; the index < size
			// test keeps extra table rows from overflowing waveLength.
			int size = endWaveLength - startWaveLength + 1;
			waveLength = new double[size];
			int index = 0;
			for (int i = 0; i < Constance.CIE_XYZ.GetLength(0); i ++) {
				if (Constance.CIE_XYZ[i, 0] >= startWaveLength &&
						Constance.CIE_XYZ[i, 0] <= endWaveLength && index < size) {
					waveLength[index] = Constance.CIE_XYZ[i, 0];
					XYZ.Add(new double[]{Constance.CIE_XYZ[i, 0], Constance.CIE_XYZ[i, 1],
						Constance.CIE_XYZ[i, 2], Constance.CIE_XYZ[i, 3]});
					index ++;
				}
			}
		}
		
		private void interpolator() {
			LinearInterpolator liD = new LinearInterpolator(waveLengthRaw, spectrumRaw);
			int size = endWaveLength - startWaveLength + 1;
			spectrum = new double[size];
			for (int i = 0; i < size; i ++) {
				spectrum[i] = liD.getInterpolateValue(waveLength[i]);
			}
		}
		
		/**
		 * @return double[3] 色品坐标
		 * */
		public double[] getChromaticityCoordinate() {
			if (waveLengthRaw == null || spectrumRaw == null) {
				return null;
			}
			resetCIE();
			interpolator();
			double[] result = new double[3];
			for (int i = 0; i < XYZ.Count; i ++) {
				result[0] += XYZ[i][1] * spectrum[i];
				result[1] += XYZ[i][2] * spectrum[i];
				result[2] += XYZ[i][3] * spectrum[i];
			}
			// Dividing each tristimulus sum by their total gives x, y, z summing to 1, e.g. 2, 1,
			// 1 becomes 0.5, 0.25, 0.25; an all-zero spectrum gives NaN.
			double W = result[0] + result[1] + result[2];
			result[0] = result[0] / W;
			result[1] = result[1] / W;
			result[2] = result[2] / W;
			return result;
		}
		
		/**
	     * @return double 光通量
	     * */
		public double getLuminousFlux(double relativeIntegrationTime) {
			if (waveLengthRaw == null || spectrumRaw == null) {
				return 0.0;
			}
			resetCIE();
			interpolator();
			if (spectrum == null || waveLength == null || !(spectrum.Length == waveLength.Length)) {
				return 0.0;
			}
			double[] temp = new double[spectrum.Length];
			// Column 2 of each XYZ row is the Y matching value, scaled by 683.002 and divided by
			// one million.
			for (int i = 0; i < spectrum.Length; i ++) {
				// 光通量单位微秒流明（μsl）
				temp[i] = 683.002 * XYZ[i][2] * spectrum[i] / 1000.0 / 1000.0;
			}
			double result = 0.0;
			foreach (double h in temp) {
				result += h;
			}
			// Dividing by relativeIntegrationTime / 1000 normalises the sum, so 1000 leaves it
			// unchanged and 500 doubles it.
			return result / (relativeIntegrationTime / 1000);
		}
		
		/**
		 * @return double 相关色温
		 * 
		 * */
		public double getColorTemperature() {
			double[] coor = this.getChromaticityCoordinate();
			// Cubic in the ratio of offsets from (0.3320, 0.1858): x 0.3127, y 0.3290 gives 0.1348
			// and about 6504. With no spectrum, coor is null and indexing it throws.
			double temp = (coor[0] - 0.3320) / (0.1858 - coor[1]);
			return 437 * Math.Pow(temp, 3) + 3601 * Math.Pow(temp, 2) + 6831 * temp + 5517;
		}
		
		/// <summary>
		/// Returns the arrays left by the last calculation, so both are null if none has run yet.
		/// </summary>
		public List<double[]> getWaveLengthAndSpectrum() {
			List<double[]> list = new List<double[]>();
			list.Add(this.waveLength);
			list.Add(this.spectrum);
			return list;
		}
		
		public double domainWavelength() {
			double[] coor = this.getChromaticityCoordinate();
			return this.domainWavelength(coor[0], coor[1]);
		}

        /**
         * 计算主波长
         * */
		public double domainWavelength(double x, double y) {
			//计算与等能白光点的连线与色度图边界的交点在边界上的抽坐标数据
			double ratio = this.rakeRatio(x, y);
			
			//分台求边界上交点
			double[] xaxis = new double[0];
			double[] yaxis = new double[0];
			// Points left of x 0.33331 search CIE_x_low and others CIE_x_hight; column 4 holds the
			// slope compared with ratio, and column 0 the value interpolated and returned.
			if (x < 0.33331) {
				for (int i = 0; i < Constance.CIE_x_low.GetLength(0); i ++) {
					// The first row whose column 4 is at most ratio is paired with the row before
					// it; a match on row 0 uses that row twice.
					if (Constance.CIE_x_low[i, 4] <= ratio) {
						if (i == 0) {
							xaxis = new double[]{Constance.CIE_x_low[i, 4], Constance.CIE_x_low[i, 4]};
							yaxis = new double[]{Constance.CIE_x_low[i, 0], Constance.CIE_x_low[i, 0]};
						} else {
							xaxis = new double[]{Constance.CIE_x_low[i - 1, 4], Constance.CIE_x_low[i, 4]};
							yaxis = new double[]{Constance.CIE_x_low[i - 1, 0], Constance.CIE_x_low[i, 0]};
						}
						break;
					}
				}
			}
			else {
				for (int i = 0; i < Constance.CIE_x_hight.GetLength(0); i ++) {
					if (Constance.CIE_x_hight[i, 4] >= ratio) {
						if (i == 0) {
							xaxis = new double[]{Constance.CIE_x_hight[i, 4], Constance.CIE_x_hight[i, 4]};
							yaxis = new double[]{Constance.CIE_x_hight[i, 0], Constance.CIE_x_hight[i, 0]};
						} else {
							xaxis = new double[]{Constance.CIE_x_hight[i - 1, 4], Constance.CIE_x_hight[i, 4]};
							yaxis = new double[]{Constance.CIE_x_hight[i - 1, 0], Constance.CIE_x_hight[i, 0]};
						}
						break;
					}
				}
			}
			return MathWrapper.interpolation(xaxis, yaxis, ratio);
		}
		
		private double rakeRatio(double x, double y) {
			// Slope of the line from the point CIE_E to (x, y); an x equal to CIE_E[0] divides by
			// zero.
			return (y - Constance.CIE_E[1]) / (x - Constance.CIE_E[0]);
		}
		
    }

}
