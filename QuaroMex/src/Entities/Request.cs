/*
 * A request with its id and the event it carries.
 */
namespace QuaroMex.Entities
{
    public class Request
    {
        public string Id { get; set; }

        public RequestEvent Event { get; set; }
    }
}
