namespace RalraRio.Adapters.FilterDriver
{
    /// <summary>
    /// A driver event as IWatcherProcess.DetermineAction takes it.
    /// </summary>
    public class FilterDriverEvent
    {
    }
}
