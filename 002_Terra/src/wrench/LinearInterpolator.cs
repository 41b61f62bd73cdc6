/*
 * Interpolates linearly in a table of x and y values that is given at construction and held by
 * reference, and separately offers polynomial interpolation through any given points.
 * getInterpolateValue finds the segment holding x either by bisection in locate or by hunt, which
 * searches outward from the last segment jsav. hunt is used when the previous lookup landed close
 * to the one before it, and cor carries that choice between calls. The x values are expected to be
 * monotonic, ascending or descending.
 */
using System;
using System.Linq;

namespace wrench
{
    class LinearInterpolator
    {
        private double[] yy;
        private int n;
        /// <summary>
        /// Keeping mm at 2 makes both searches return a segment start between 0 and n - 2, so j + 1
        /// is always a valid index.
        /// </summary>
        private int mm = 2;
        private int jsav;
        private int cor;
        private int dj;
        private double[] xx;
        public LinearInterpolator(double[] xValues, double[] yValues)
        {
            yy = yValues;
            n = xValues.Length;
            jsav = 0;
            cor = 0;
            xx = xValues;
            // Math.Min caps this at 1, so for any non-empty table a lookup within one segment of
            // the last one switches the next call to hunt.
            dj = Math.Min(1, (int)Math.Pow(n, 0.25));
        }

        private double rawInterpolate(int j, double x)
        {
            // Equal neighbouring x values return the left y rather than dividing by zero.
            if (xx[j] == xx[j + 1])
            {
                return yy[j];
            }
            else
            {
                // Outside the table the end segment is extended: xx [0, 10] with yy [0, 100] gives
                // 50 at x 5 and 150 at x 15.
                return yy[j] + ((x - xx[j]) / (xx[j + 1] - xx[j])) * (yy[j + 1] - yy[j]);
            }
        }

        public double getInterpolateValue(double x)
        {
            int j;

            if (cor != 0)
            {
                j = hunt(x);
            }
            else
            {
                j = locate(x);
            }

            return rawInterpolate(j, x);
        }

        private int locate(double x)
        {
            if (!(n >= 2 && mm >= 2) || (mm > n))
            {
                Console.WriteLine(this + " Locate size error");
                return 0;
            }

            int ju, jm, jl;
            // ascnd lets the same comparison serve descending tables.
            bool ascnd = (xx[n - 1] >= xx[0]); // if xx is an increasing series then true
            jl = 0;
            ju = n - 1;
            while (ju - jl > 1)
            {
                jm = (ju + jl) >> 1;
                if ((x >= xx[jm]) == ascnd)
                {
                    jl = jm;
                }
                else
                {
                    ju = jm;
                }
            }
            // Bisection ends with xx[jl] <= x < xx[jl + 1] for ascending data, and the jump from
            // jsav decides cor for the next call.
            cor = Math.Abs(jl - jsav) > dj ? 0 : 1;
            jsav = jl;
            return Math.Max(0, Math.Min(n - mm, jl - ((mm - 2) >> 1)));
        }

        private int hunt(double x)
        {
            int jl = jsav, jm, ju, inc = 1;
            if (!(n >= 2 && mm >= 2) || (mm > n))
            {
                Console.WriteLine(this + " Hunt size error");
                return 0;
            }

            bool ascnd = (xx[n - 1] > xx[0]);
            if (jl < 0 || jl > n - 1)
            {
                jl = 0;
                ju = n - 1;
            }
            else
            {
                // If x lies beyond the saved segment, the upper bound steps forward by 1, 2, 4 and
                // so on until it passes x or reaches the end; otherwise the lower bound steps back
                // the same way.
                if ((x >= xx[jl]) == ascnd)
                {
                    for (; ; )
                    {
                        ju = jl + inc;
                        if (ju >= n - 1)
                        {
                            ju = n - 1;
                            break;
                        }
                        else
                        {
                            if ((x < xx[ju]) == ascnd)
                            {
                                break;
                            }
                            else
                            {
                                jl = ju;
                                inc += inc;
                            }
                        }
                    }
                }
                else
                {
                    ju = jl;
                    for (; ; )
                    {
                        jl -= inc;
                        if (jl <= 0)
                        {
                            jl = 0;
                            break;
                        }
                        else
                        {
                            if ((x >= xx[jl]) == ascnd)
                            {
                                break;
                            }
                            else
                            {
                                ju = jl;
                                inc += inc;
                            }
                        }
                    }
                }
            }
            // The bracket found above is then narrowed by the same bisection as locate.
            while (ju - jl > 1)
            {
                jm = (ju + jl) >> 1;
                if ((x >= xx[jm]) == ascnd)
                {
                    jl = jm;
                }
                else
                {
                    ju = jm;
                }
            }
            cor = Math.Abs(jl - jsav) > dj ? 0 : 1;
            jsav = jl;
            return Math.Max(0, Math.Min(n - mm, jl - ((mm - 2) >> 1)));
        }
        /**
	 * Polynomial interpolator.
	 */
        public double interpolate(double[] xPoints, double[] yPoints, double z)
        {
            // A Neville-style scheme that uses only its arguments, not the stored table; it starts
            // from the y nearest z and adds a c or d correction for each higher order.
            int nearest = 0;
            int n = xPoints.Length;
            double[] c = new double[n], d = new double[n];
            double min_diff = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                c[i] = yPoints[i];
                d[i] = yPoints[i];
                double diff = Math.Abs(z - xPoints[i]);
                if (diff < min_diff)
                {
                    nearest = i;
                    min_diff = diff;
                }
            }
            /** A rough approximate value: here, x might better be called z. (Numerical recipies) */
            double approx = yPoints[nearest];
            for (int s = 1; s < n; s++)
            {
                for (int i = 0; i < n - s; i++)
                {
                    double ho = xPoints[i] - z;
                    double hp = xPoints[s + i] - z;
                    double diffx = xPoints[i] - xPoints[s + i];
                    /** Check to make sure no two x-values are identical. */
                    if (diffx == 0.0)
                    {
                        // Two equal x values leave the scheme undefined, so the first y is
                        // returned instead.
                        return yPoints[0];
                    }
                    double num = (c[i + 1] - d[i]) / diffx;
                    c[i] = ho * num;
                    d[i] = hp * num;
                }
                /** The dy correction is only added onto y if we're not at a leaf node. */
                if (nearest < 0.5 * (n - s + 1))
                {
                    // Which correction is added depends on where nearest sits in the shrinking
                    // table; (0, 0), (1, 1), (2, 4) at z 3 gives 4, then 7, then 9.
                    approx += c[nearest];
                }
                else
                {
                    nearest--;
                    approx += d[nearest];
                }
            }
            /** finally, return interpolated value. */
            return approx;
        }
    }
}
