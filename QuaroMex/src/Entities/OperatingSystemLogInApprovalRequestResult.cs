/*
 * Result of asking for OS log-in approval: a flag for an existing authentication and a request id.
 */
namespace QuaroMex.Entities
{
    public class OperatingSystemLogInApprovalRequestResult
    {
        public bool AlreadyAuthenticated { get; set; }

        public string RequestId { get; set; }
    }
}
