/*
 * An event with its id and its data.
 */
namespace QuaroMex.Entities
{
    public class RequestEvent
    {
        public string Id { get; set; }

        public RequestEventData Data { get; set; }
    }
}
