// Stand-in type of the filter driver's .NET API (see CBProcess.cs): one process creation that
// waits for the handler's decision.
using System;

namespace callback.CBFSFilter
{
    public class CbprocessProcessCreationEventArgs : EventArgs
    {
        public int ProcessId { get; }

        public int ParentProcessId { get; }

        /// <summary>
        /// Full path of the process's executable file.
        /// </summary>
        public string ProcessName { get; }

        public string CommandLine { get; }

        /// <summary>
        /// Set by the handler: 0 lets the process run, any other value (5, access denied) ends it.
        /// </summary>
        public int ResultCode { get; set; }

        public CbprocessProcessCreationEventArgs(int processId, int parentProcessId, string processName, string commandLine)
        {
            ProcessId = processId;
            ParentProcessId = parentProcessId;
            ProcessName = processName;
            CommandLine = commandLine;
        }
    }
}
