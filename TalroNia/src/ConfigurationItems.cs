using System;

namespace TalroNia
{
    /// <summary>
    /// Instance wrapper that passes every call on to TalroNia.Lib.ConfigurationItems, so callers
    /// can hold an object in place of a static class.
    /// </summary>
    public class ConfigurationItems
    {
        public long LoadUpdatedAt(bool hasData, Func<long> readUpdatedAt)
        {
            return TalroNia.Lib.ConfigurationItems.LoadUpdatedAt(hasData, readUpdatedAt);
        }

        /// <summary>
        /// All times come from the caller, including now, so the fetch decision can be tested
        /// without a clock.
        /// </summary>
        public TalroNia.Entities.FetchDecision DecideFetch(long serverUpdatedAt, long updatedAt, bool isRefreshForced, long now, long retryNotBefore)
        {
            return TalroNia.Lib.ConfigurationItems.DecideFetch(serverUpdatedAt, updatedAt, isRefreshForced, now, retryNotBefore);
        }

        public bool FailureTakesAgentOffline(long updatedAt)
        {
            return TalroNia.Lib.ConfigurationItems.FailureTakesAgentOffline(updatedAt);
        }
    }
}
