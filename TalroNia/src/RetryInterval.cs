/*
 * Computes randomized exponential backoff delays for three retry loops: registration, login and
 * configuration download. Item fetches reuse the download settings but keep their own count. Each
 * loop has a private collision count, and every Get call increments it, picks a random slot from
 * Lib.RetryInterval.GetSlotTimes and draws random jitter. Lib.RetryInterval.GetBackoffInterval
 * then combines these with the multiplier and the maximum. Callers reset a count after a success,
 * so the next failure starts again from count 1.
 */
using TalroNia.Lib;
using System;

namespace TalroNia
{
    public class RetryInterval
    {
        // Registration retry interval properties and values.
        public int registrationMultiplier = 60000;
        public int registrationMaxJitter = 30000;
        public int registrationMaxBackoff = 960000;
        public int registrationMaxCollisions = 6;

        /// <summary>
        /// Counts consecutive registration retries since the last reset. Only
        /// GetRegistrationInterval raises it.
        /// </summary>
        private int registrationCollisionCount;
        public Func<int> GetRegistrationInterval;

        public Action ResetRegistrationCollisionCount;

        // Login retry interval properties and values.
        public int loginMultiplier = 60000;
        public int loginMaxJitter = 30000;
        public int loginMaxBackoff = 960000;
        public int loginMaxCollisions = 6;

        private int loginCollisionCount;
        public Func<int> GetLoginInterval;

        public Action ResetLoginCollisionCount;

        // Download Configuration retry interval properties and values.
        public int downloadConfigurationMultiplier = 270000;
        public int downloadConfigurationMaxJitter = 30000;
        public int downloadConfigurationMaxBackoff = 3600000;
        public int downloadConfigurationMaxCollisions = 6;

        private int downloadConfigurationCollisionCount;
        /// <summary>
        /// Item fetches keep a count separate from configuration downloads, so failures in one do
        /// not lengthen the other's delay, even though both use the download configuration
        /// settings.
        /// </summary>
        private int itemFetchCollisionCount;
        public Func<int> GetDownloadConfigurationInterval;

        public Action ResetDownloadConfigurationCollisionCount;

        public RetryInterval()
        {
            GetRegistrationInterval = () =>
            {
                // The count is incremented before use, so the first call after a reset passes a
                // count of 1.
                registrationCollisionCount = registrationCollisionCount + 1;

                var random = new Random();
                var possibleSlotTimes = Lib.RetryInterval.GetSlotTimes(2, registrationMaxCollisions, registrationCollisionCount);

                // Next(Count) returns an index from 0 to Count − 1, so each slot GetSlotTimes
                // offers is equally likely.
                var slotTime = possibleSlotTimes[random.Next(possibleSlotTimes.Count)];
                // Next's upper bound is exclusive, so the +1 makes the jitter inclusive. With a
                // maximum of 30000 the jitter falls between 0 and 30000.
                var randomJitter = random.Next(0, registrationMaxJitter + 1);

                // The multiplier, maximum and jitter bounds are public fields, so a change to them
                // takes effect on the next call.
                return Lib.RetryInterval.GetBackoffInterval(registrationMultiplier, registrationMaxBackoff, randomJitter, slotTime);
            };

            ResetRegistrationCollisionCount = () =>
            {
                registrationCollisionCount = 0;
            };

            GetLoginInterval = () =>
            {
                loginCollisionCount = loginCollisionCount + 1;

                var random = new Random();
                var possibleSlotTimes = Lib.RetryInterval.GetSlotTimes(2, loginMaxCollisions, loginCollisionCount);

                var slotTime = possibleSlotTimes[random.Next(possibleSlotTimes.Count)];
                var randomJitter = random.Next(0, loginMaxJitter + 1);

                return Lib.RetryInterval.GetBackoffInterval(loginMultiplier, loginMaxBackoff, randomJitter, slotTime);
            };

            ResetLoginCollisionCount = () =>
            {
                loginCollisionCount = 0;
            };

            GetDownloadConfigurationInterval = () =>
            {
                downloadConfigurationCollisionCount = downloadConfigurationCollisionCount + 1;
                return GetDownloadConfigurationBackoff(downloadConfigurationCollisionCount);
            };

            ResetDownloadConfigurationCollisionCount = () =>
            {
                downloadConfigurationCollisionCount = 0;
            };
        }

        /// <summary>
        /// Works like GetDownloadConfigurationInterval but against itemFetchCollisionCount, and is
        /// declared as a method instead of a delegate field.
        /// </summary>
        public int GetItemFetchInterval()
        {
            itemFetchCollisionCount = itemFetchCollisionCount + 1;
            return GetDownloadConfigurationBackoff(itemFetchCollisionCount);
        }

        public void ResetItemFetchCollisionCount()
        {
            itemFetchCollisionCount = 0;
        }

        /// <summary>
        /// Shared by download configuration and item fetch retries. The caller supplies its own
        /// count, while the multiplier, jitter and maximum come from the download configuration
        /// fields.
        /// </summary>
        private int GetDownloadConfigurationBackoff(int collisionCount)
        {
            var random = new Random();
            var possibleSlotTimes = Lib.RetryInterval.GetSlotTimes(2, downloadConfigurationMaxCollisions, collisionCount);

            var slotTime = possibleSlotTimes[random.Next(possibleSlotTimes.Count)];
            var randomJitter = random.Next(0, downloadConfigurationMaxJitter + 1);

            return Lib.RetryInterval.GetBackoffInterval(downloadConfigurationMultiplier, downloadConfigurationMaxBackoff, randomJitter, slotTime);
        }
    }
}
