/*
 * Defines the message sent when an auto-blocker rule matches: an event id plus data on the
 * process, its parent, the Windows user, technician mode, the auto-blocker mode, the outcome and
 * the command line. ProcessData gives each process its path, file name, and MD5 and SHA-256
 * hashes. All members are public fields set through constructors.
 */
using System;

namespace QuaroMex.Entities
{
    public class AutoBlockerMatchedRulePayload
    {
        public AutoBlockerMatchedRulePayloadData Data;
        public string EventId;

        public AutoBlockerMatchedRulePayload(AutoBlockerMatchedRulePayloadData data, string eventId)
        {
            this.Data = data;
            this.EventId = eventId;
        }

        public class AutoBlockerMatchedRulePayloadData
        {
            public ProcessData Process;
            public ProcessData ParentProcess;
            public String ProcessWindowsUserName;
            public Boolean IsTechnicianModeEnabled;
            public String AutoBlockerMode;
            public String Outcome;
            public String OutcomeReason;
            /// <summary>
            /// Not set by the constructor, so it stays null unless assigned afterwards.
            /// </summary>
            public String MatchedRuleId;
            public string CommandLine;
            /// <summary>
            /// Argument order differs from field order: mode comes before outcome, and the user
            /// name comes after the reason. Because most arguments are strings, an argument passed
            /// in the wrong position still compiles.
            /// </summary>
            public AutoBlockerMatchedRulePayloadData(ProcessData process, ProcessData parentProcess, string autoBlockerMode, string outcome, string outcomeReason, string processWindowsUserName, bool isTechnicianModeEnabled, string CommandLine)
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

        public class ProcessData
        {
            public String ProcessFilePath;
            public String ProcessFileName;
            public String ProcessMD5Hash;
            public String ProcessSHA256Hash;

            public ProcessData(string processFilePath, string processFileName, string processMD5Hash, string processSHA256Hash)
            {
                this.ProcessFilePath = processFilePath;
                this.ProcessFileName = processFileName;
                this.ProcessMD5Hash = processMD5Hash;
                this.ProcessSHA256Hash = processSHA256Hash;
            }
        }
    }
}
