namespace RalraRio.Adapters.FilterDriver
{
    /// <summary>
    /// A line of what the filter driver adapter is doing, for the diagnostic log.
    /// </summary>
    public class ActivityEvent
    {
        public string Message { get; set; }
    }
}
