/*
 * Maps an item's position within a batch linearly onto a progress range from min to max.
 */
using System;

namespace Umbraco.Deploy.Work.WorkItems
{
    internal static class WorkProgressHelper
    {
        public static int GetPercentProgress(int min, int max, int batchIndex, int batchSize)
        {
            // Sizes of 1 or less are rejected because the formula divides by batchSize - 1.
            if (batchSize <= 1)
            {
                throw new ArgumentException("batchSize must be 1 or more.", "batchSize");
            }

            // Index 0 gives min and the last index gives max, e.g. min 10, max 50, index 2 of 5
            // gives 40 * (2/4) + 10 = 30.
            return (int)Math.Round(((max - min) * ((decimal)batchIndex / (batchSize - 1))) + min);
        }
    }
}
