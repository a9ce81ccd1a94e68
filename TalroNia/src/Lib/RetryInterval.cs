/*
 * Computes exponential backoff. GetSlotTimes lists the candidate slot indices, and
 * GetBackoffInterval turns a chosen slot into a capped delay.
 */
using System.Collections.Generic;

namespace TalroNia.Lib
{
    public class RetryInterval
    {
        public static List<int> GetSlotTimes(double exponentBase, int maxCollisions, int collisionNumber)
        {
            collisionNumber = System.Math.Min(collisionNumber, maxCollisions);

            // For example, base 2 with collisionNumber 5 capped to maxCollisions 3 gives 2^3 = 8
            // slots, numbered 0 to 7.
            int slots = System.Convert.ToInt32(System.Math.Pow(exponentBase, System.Convert.ToDouble(collisionNumber)));

            List<int> slotTimes = new List<int>();
            for (int i = 0; i < slots; i++)
            {
                slotTimes.Add(i);
            }

            return slotTimes;
        }

        public static int GetBackoffInterval(int multiplier, int maxBackoff, int jitter, int slotTime)
        {
            // The cap applies after the jitter is added.
            return System.Math.Min(slotTime * multiplier + jitter, maxBackoff);
        }
    }
}
