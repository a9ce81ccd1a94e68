/*
 * Wraps a single Request as a message payload.
 */
namespace QuaroMex.Entities
{
    public class RequestPayload
    {
        public Request Request { get; set; }
    }
}
