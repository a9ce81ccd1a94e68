/*
 * Pairs the data recorded for a tripped UAC prompt with an event id. Both fields are public and
 * set by the constructor.
 */
namespace QuaroMex.Entities
{
    public class UacTrippedPayload
    {
        public UacTrippedPayloadData Data;
        public string EventId;

        public UacTrippedPayload(UacTrippedPayloadData data, string eventId)
        {
            Data = data;
            EventId = eventId;
        }
    }
}
