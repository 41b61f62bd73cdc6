/*
 * Copies a list of ints or of doubles into a new array holding the same elements in the same
 * order.
 */
using System.Collections.Generic;

namespace wrench.utils
{
    class ArrayUtils
    {
        public static int[] List2intArray(List<int> list)
        {
            return list.ToArray();
        }

        public static double[] ArrayList2doubleArray(List<double> list)
        {
            return list.ToArray();
        }
    }
}
