namespace RalraRio.Adapters.FilterDriver
{
    /// <summary>
    /// A process creation as the filter driver reports it. The process waits until the handler
    /// returns, and Action as set then is what the driver applies.
    /// </summary>
    public class FilterDriverProcessCreationEvent
    {
        public int ProcessId { get; set; }

        public int ParentProcessId { get; set; }

        public string ProcessFileName { get; set; }

        public string ProcessFullPath { get; set; }

        public string CommandLine { get; set; }

        public ActionToBeTaken Action { get; set; }
    }
}
