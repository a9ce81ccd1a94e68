/*
 * Decides whether to fetch configuration items by comparing the stored updatedAt with the
 * server's. A value of -1 stands for no stored data, and that same -1 makes
 * FailureTakesAgentOffline return true.
 */
using TalroNia.Entities;

namespace TalroNia.Lib
{
    public class ConfigurationItems
    {
        public static long LoadUpdatedAt(bool hasData, System.Func<long> readUpdatedAt)
        {
            return hasData ? readUpdatedAt() : -1L;
        }

        public static FetchDecision DecideFetch(long serverUpdatedAt, long updatedAt, bool isRefreshForced, long now, long retryNotBefore)
        {
            if (!isRefreshForced && serverUpdatedAt == updatedAt)
            {
                return FetchDecision.UpToDate;
            }

            // With no stored data the retry wait is skipped, so fetching goes ahead at once.
            if (updatedAt != -1L && now < retryNotBefore)
            {
                return FetchDecision.WaitForRetry;
            }

            return FetchDecision.Fetch;
        }

        public static bool FailureTakesAgentOffline(long updatedAt)
        {
            return updatedAt == -1L;
        }
    }
}
