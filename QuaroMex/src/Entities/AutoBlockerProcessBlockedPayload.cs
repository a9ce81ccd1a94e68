/*
 * Defines the message sent when a process is blocked, with the same shape as the matched-rule
 * payload. It holds an event id and data on the process and its parent, the Windows user,
 * technician mode, the auto-blocker mode, the outcome and its reason, and the command line.
 * ProcessBlockedProcessData holds a process's path, file name, and MD5 and SHA-256 hashes.
 */
using System;

namespace QuaroMex.Entities
{
    public class AutoBlockerProcessBlockedPayload
    {
        public ProcessBlockedPayloadData Data;
        public string EventId;

        public AutoBlockerProcessBlockedPayload(ProcessBlockedPayloadData data, string eventId)
        {
            this.Data = data;
            this.EventId = eventId;
        }

        public class ProcessBlockedPayloadData
        {
            public ProcessBlockedProcessData Process;
            public ProcessBlockedProcessData ParentProcess;
            public String ProcessWindowsUserName;
            public Boolean IsTechnicianModeEnabled;
            public String AutoBlockerMode;
            public String Outcome;
            public String OutcomeReason;
            /// <summary>
            /// MatchedRuleId is not a constructor argument and stays null unless it is set after
            /// construction.
            /// </summary>
            public String MatchedRuleId;
            public string CommandLine;
            /// <summary>
            /// Parameters run in this order: process, parent, mode, outcome, reason, user name,
            /// technician flag, command line. The compiler does not catch a string argument placed
            /// in the wrong slot.
            /// </summary>
            public ProcessBlockedPayloadData(ProcessBlockedProcessData process, ProcessBlockedProcessData parentProcess, string autoBlockerMode, string outcome, string outcomeReason, string processWindowsUserName, bool isTechnicianModeEnabled, string CommandLine)
            {
                this.Process = process;
                this.ParentProcess = parentProcess;
                this.AutoBlockerMode = autoBlockerMode;
                this.Outcome = outcome;
                this.OutcomeReason = outcomeReason;
                this.ProcessWindowsUserName = processWindowsUserName;
                this.IsTechnicianModeEnabled = isTechnicianModeEnabled;
                this.CommandLine = CommandLine;
            }
        }

        public class ProcessBlockedProcessData
        {
            public String ProcessFilePath;
            public String ProcessFileName;
            public String ProcessMD5Hash;
            public String ProcessSHA256Hash;

            public ProcessBlockedProcessData(string processFilePath, string processFileName, string processMD5Hash, string processSHA256Hash)
            {
                this.ProcessFilePath = processFilePath;
                this.ProcessFileName = processFileName;
                this.ProcessMD5Hash = processMD5Hash;
                this.ProcessSHA256Hash = processSHA256Hash;
            }
        }
    }
}
