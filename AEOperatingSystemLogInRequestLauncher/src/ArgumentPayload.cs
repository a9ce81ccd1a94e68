/*
 * Holds a single settable flag telling whether domain log-in is enabled.
 */
namespace AEOperatingSystemLogInRequestLauncher
{
    public class ArgumentPayload
    {
        public bool IsDomainLogInEnabled { get; set; }
    }
}
