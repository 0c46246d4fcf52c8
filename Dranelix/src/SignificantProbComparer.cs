using System.Collections;
using System;
namespace Dranelix
{
    /// <summary>
    /// This class is used to sort probabilities based on significance (distance from 50%)
    /// </summary>
    public class SignificantProbComparer : IComparer
    {
        /// <summary>
        /// Non-generic comparer; each argument must be a boxed double, or the casts below throw
        /// InvalidCastException.
        /// </summary>
        int IComparer.Compare(Object x, Object y)
        {
            double sigX = Math.Abs(0.5 - (double)x);
            double sigY = Math.Abs(0.5 - (double)y);
            double diff = sigX - sigY;
            if (Math.Abs(diff) == 0) return 0;
            // Larger distance from 0.5 sorts first, so 0.9 (0.4 away) precedes 0.3 (0.2 away).
            if (diff > 0) return -1;
            else return 1;
        }
    }
}
