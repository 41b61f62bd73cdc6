// Stand-in for pelvavia.math.Interpolation, a spline library that no registry serves: a natural
// cubic spline, handed on to MathNet.Numerics.
using System;
using MathNet.Numerics.Interpolation;

namespace pelvavia.math
{
    public class Interpolation
    {
        private readonly CubicSpline curve;

        /// <summary>
        /// Over the first min(x.Length, y.Length) points, as callers pass a pixel axis longer
        /// than the spectrum.
        /// </summary>
        public Interpolation(double[] x, double[] y)
        {
            int count = Math.Min(x.Length, y.Length);
            double[] xs = new double[count], ys = new double[count];
            Array.Copy(x, xs, count);
            Array.Copy(y, ys, count);
            curve = CubicSpline.InterpolateNatural(xs, ys);
        }

        public double spline(double x)
        {
            return curve.Interpolate(x);
        }
    }
}
