/*
 * Event data holding only the user involved.
 */
namespace QuaroMex.Entities
{
    public class RequestEventData
    {
        public RequestEventDataUser User { get; set; }
    }
}
