using QuaroMex.Entities;

namespace RalraRio.Adapters.FilterDriver
{
    /// <summary>
    /// A process creation with what was gathered about the process and its parent, as rules match
    /// it and events report it.
    /// </summary>
    public class ProcessCreationEvent
    {
        public string CommandLine { get; set; }

        public AutoBlockerEventProcessInfo ProcessInfo { get; set; }

        public AutoBlockerEventProcessInfo ParentProcessInfo { get; set; }
    }
}
