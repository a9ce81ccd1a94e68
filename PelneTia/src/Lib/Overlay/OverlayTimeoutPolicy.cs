/*
 * Technician mode times out only outside ticketing mode, once the elapsed milliseconds reach the
 * interval; equality counts as reached.
 */
namespace PelneTia.Lib.Overlay
{
    public class OverlayTimeoutPolicy
    {
        public static bool ShouldTurnOffTechnicianModeAfterBackgroundTick(
            bool isInTicketingMode,
            int elapsedMilliseconds,
            int technicianModeTimeoutIntervalMilliseconds)
        {
            return !isInTicketingMode && elapsedMilliseconds >= technicianModeTimeoutIntervalMilliseconds;
        }
    }
}
