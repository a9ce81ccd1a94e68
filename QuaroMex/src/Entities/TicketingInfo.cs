/*
 * Ticket details: id, subject, group, type and status ids, start and end times, and time entry
 * notes. All are kept as strings, so no format is checked here.
 */
namespace QuaroMex.Entities
{
    public class TicketingInfo
    {
        public string TicketId { get; set; }

        public string TicketSubject { get; set; }

        public string TicketGroupId { get; set; }

        public string TicketTypeId { get; set; }

        public string TicketStatusId { get; set; }

        public string TimeStart { get; set; }

        public string TimeEnd { get; set; }

        public string TimeEntryNotes { get; set; }
    }
}
