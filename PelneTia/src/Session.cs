namespace PelneTia
{
    /// <summary>
    /// Plain settable properties with no validation, so any member may be null after construction
    /// or deserialization; callers must check before use.
    /// </summary>
    public class TechnicianModeSession
    {
        public string Id { get; set; }
        public string State { get; set; }
        public TicketingInfo TicketingInfo { get; set; }
    }

    public class TicketingInfo
    {
        public string TicketId { get; set; }
        public string TicketSubject { get; set; }
        public string TicketGroupId { get; set; }
        public string TicketTypeId { get; set; }
        public string TicketStatusId { get; set; }
        /// <summary>
        /// Times are held as strings, unparsed; any format or ordering between start and end is
        /// left to callers.
        /// </summary>
        public string TimeStart { get; set; }
        public string TimeEnd { get; set; }
        public string TimeEntryNotes { get; set; }
    }
}
