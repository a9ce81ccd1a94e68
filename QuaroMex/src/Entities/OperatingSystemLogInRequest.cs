/*
 * An OS log-in request as a whole: its data, an id, a state string and whether it has expired.
 */
namespace QuaroMex.Entities
{
    public class OperatingSystemLogInRequest
    {
        public OperatingSystemLogInRequestData Data { get; set; }

        public bool Expired { get; set; }
        public string Id { get; set; }

        public string State { get; set; }
    }
}
