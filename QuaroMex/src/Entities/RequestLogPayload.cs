/*
 * Logged outcome of a request: the request and event ids, the approval state and whether a rule
 * was created.
 */
namespace QuaroMex.Entities
{
    public class RequestLogPayload
    {
        public string RequestId { get; set; }
        public string EventId { get; set; }
        public APP_APPROVAL_STATE ApprovalState { get; set; }
        public bool RuleCreated { get; set; }
    }
}
