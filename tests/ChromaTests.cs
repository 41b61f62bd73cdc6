/*
 * Checks Chroma's colour measures on synthetic spectra sampled every 0.5 nm from 380 to 780 nm: a
 * flat spectrum, narrow peaks and blackbody curves.
 */
using System;
using System.Linq;
using wrench;
using Xunit;

namespace Terra.Tests
{
    public class ChromaTests
    {
        private static readonly double[] visible = Enumerable.Range(0, 801).Select(i => 380 + 0.5 * i).ToArray();

        private static double[] planck(double kelvin)
        {
            // Planck's law up to a constant factor, with wavelength in metres and 0.014388 m·K as
            // the second radiation constant; chromaticity depends only on the curve's shape.
            return visible.Select(nm => 1 / (Math.Pow(nm * 1e-9, 5) * (Math.Exp(0.014388 / (nm * 1e-9 * kelvin)) - 1))).ToArray();
        }

        [Fact]
        public void MeasuresColour()
        {
            Chroma equalEnergy = new Chroma(visible, visible.Select(nm => 1.0).ToArray());
            double[] coordinates = equalEnergy.getChromaticityCoordinate();
            // A flat spectrum is equal-energy white, so x = y = 1/3.
            Assert.Equal(1.0 / 3, coordinates[0], 2);
            Assert.Equal(1.0 / 3, coordinates[1], 2);
            // The test expects the flux to halve when the argument doubles.
            Assert.Equal(2 * equalEnergy.getLuminousFlux(200), equalEnergy.getLuminousFlux(100), 9);

            // These Gaussians are one nanometre wide, so the dominant wavelength must land within
            // 1 nm of the peak.
            Chroma green = new Chroma(visible, visible.Select(nm => Math.Exp(-(nm - 550) * (nm - 550) / 2)).ToArray());
            Assert.InRange(green.domainWavelength(), 549, 551);
            Chroma red = new Chroma(visible, visible.Select(nm => Math.Exp(-(nm - 620) * (nm - 620) / 2)).ToArray());
            Assert.InRange(red.domainWavelength(), 619, 621);

            double warm = new Chroma(visible, planck(2856)).getColorTemperature();
            double cool = new Chroma(visible, planck(6500)).getColorTemperature();
            Assert.InRange(warm, 2750, 2950);
            Assert.InRange(cool, 6300, 6700);
        }
    }
}
