/*
 * Fits a polynomial to points by least squares and gives their Pearson correlation. compute builds
 * the normal equations with every weight 1 and hands them to calcLinearEquation, which solves them
 * by recursive elimination. getCoefficient reruns this on each call and returns the coefficients
 * from the constant term upward. n is the number of coefficients, so n 2 fits a straight line c0 +
 * c1 x.
 */
using System;

namespace wrench
{
    class LeastSquareMethod
    {
        /**
        * 数据点的x轴值
        * */
        private double[] x;
        /**
         * 数据点的y轴值
         * */
        private double[] y;
        /**
         * 数据点的权重
         * */
        private double[] weight;
        /**
         * 拟合多项式的次数
         * */
        private int n;
        /**
         * 计算结果
         * */
        private double[] coefficient;

        public LeastSquareMethod(double[] x, double[] y, int n)
        {
            // At least two points of matching count and an n of at least 2 are required, or
            // construction throws.
            if (x == null || y == null || !(x.Length >= 2 && x.Length == y.Length) || n < 2)
            {
                throw new ArgumentException("LeastSquareMethod occurred.");
            }
            this.x = x;
            this.y = y;
            this.n = n;
            this.weight = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                weight[i] = 1;
            }
        }

        /// <summary>
        /// Pearson correlation coefficient of the points.
        /// </summary>
        public double getR()
        {
            double temp1 = 0, temp2 = 0, temp3 = 0, temp4 = 0, temp5 = 0;
            for (int i = 0; i < y.Length; i++)
            {
                temp1 += Math.Pow(x[i], 2);
                temp2 += x[i];
                temp3 += y[i];
                temp5 += x[i] * y[i];
                temp4 += Math.Pow(y[i], 2);
            }
            double temp6 = Math.Pow(temp2, 2);
            double temp7 = Math.Pow(temp3, 2);
            // Pearson formula on raw sums; x 1, 2, 3 with y 2, 4, 6 gives 12 / 12 = 1, while a
            // constant x gives 0/0.
            return (y.Length * temp5 - temp2 * temp3) / (Math.Sqrt(y.Length * temp1 - temp6) * Math.Sqrt(y.Length * temp4 - temp7));
        }
        /**
         * @return double[]
         * */
        public double[] getCoefficient()
        {
            compute();
            // Too few points for n leaves coefficient unchanged, so it is null before any
            // successful fit, and a singular system also yields null.
            return this.coefficient;
        }
        /**
         * 进行计算
         * */
        private void compute()
        {
            if (x == null || y == null || !(x.Length > 1 && x.Length == y.Length && x.Length >= n) || n < 2)
            {
                return;
            }
            // num[k] is the sum of x^k for k up to 2(n - 1) and ath[i] the sum of x^i * y, so
            // matrix[i, j] = num[i + j] forms the normal-equation matrix.
            double[] num = new double[(n - 1) * 2 + 1];
            for (int i = 0; i < num.Length; i++)
            {
                for (int j = 0; j < x.Length; j++)
                {
                    num[i] += Math.Pow(x[j], i) * weight[j];
                }
            }
            double[] ath = new double[n];
            for (int i = 0; i < ath.Length; i++)
            {
                for (int j = 0; j < x.Length; j++)
                {
                    ath[i] += Math.Pow(x[j], i) * y[j] * weight[j];
                }
            }
            double[,] matrix = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    matrix[i, j] = num[i + j];
                }
            }
            this.coefficient = calcLinearEquation(matrix, ath);
        }
        /**
         * 解线性方程组
         * */
        private double[] calcLinearEquation(double[,] A, double[] b)
        {
            if (A == null || b == null || A.GetLength(0) == 0 || !(A.GetLength(0) == b.Length))
            {
                return null;
            }
            for (int i = 0; i <= A.GetLength(0); i++)
            {
                if (!(A.GetLength(0) == A.GetLength(1)))
                    return null;
            }
            // Here n is one less than the size; a 1 x 1 system is solved directly, and a zero
            // coefficient there gives infinity or NaN.
            int n = A.GetLength(0) - 1;
            double[] x = new double[A.GetLength(0)];
            if (n == 0)
            {
                x[0] = b[0] / A[0, 0];
                return x;
            }
            // 寻找非零首项
            double[,] matrix = new double[n, n];
            double[] vect = new double[n];
            int p = -1, q = -1;
            // The pivot is the first nonzero entry of the first row that has one; an all-zero
            // matrix returns null.
            for (int i = 0; i <= n; i++)
            {
                for (int j = 0; j <= n; j++)
                    if (A[i, j] != 0)
                    {
                        q = j;
                        break;
                    }
                if (q != -1)
                {
                    p = i;
                    break;
                }
            }
            // p == -1
            if (p == -1)
            {
                return null;
            }
            int row = 0, col;
            for (int i = 0; i <= n; i++)
            {
                if (i == p)
                {
                    continue;
                }
                // Each other row is cross-multiplied with the pivot row so column q cancels
                // without division, leaving a system one smaller. For [[2, 1], [1, 3]] with b [3,
                // 4] this gives 5 y = 5.
                vect[row] = b[i] * A[p, q] - b[p] * A[i, q];
                col = 0;
                for (int j = 0; j <= n; j++)
                {
                    if (j == q)
                    {
                        continue;
                    }
                    matrix[row, col] = A[i, j] * A[p, q] - A[p, j] * A[i, q];
                    col++;
                }
                row++;
            }
            double[] y = calcLinearEquation(matrix, vect);
            // A singular system has no solution, and so none is returned.
            if (y == null)
                return null;
            // Back-substitution: unknowns other than q come from the smaller solution, and x[q]
            // from the pivot row; the example gives y = 1, then (3 - 1) / 2 = 1, so x = [1, 1].
            double o = b[p];
            row = 0;
            for (int i = 0; i <= n; i++)
            {
                if (i == q)
                {
                    continue;
                }
                o -= A[p, i] * y[row];
                x[i] = y[row];
                row++;
            }
            x[q] = o / A[p, q];
            return x;
        }
    }
}
