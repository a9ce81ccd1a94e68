/*
 * Three outcomes for choosing between skipping, delaying and running a fetch.
 */
namespace TalroNia.Entities {
    public enum FetchDecision {
        UpToDate,
        WaitForRetry,
        Fetch,
    }
}
