/*
 * Defines the message sent when a process is created: an event id and data on the process and its
 * parent, the Windows user, technician mode, the auto-blocker mode, the outcome with its reason,
 * and the command line. Unlike the matched-rule and blocked payloads, it has no matched rule id.
 * ProcessCreationProcessData holds each process's path, file name, and MD5 and SHA-256 hashes.
 */
using System;

namespace QuaroMex.Entities
{
    public class ProcessCreationPayload
    {
        public ProcessCreationPayloadData Data;
        public string EventId;

        public ProcessCreationPayload(ProcessCreationPayloadData data, string eventId)
        {
            this.Data = data;
            this.EventId = eventId;
        }

        public class ProcessCreationPayloadData
        {
            public ProcessCreationProcessData Process;
            public ProcessCreationProcessData ParentProcess;
            public String ProcessWindowsUserName;
            public Boolean IsTechnicianModeEnabled;
            public String AutoBlockerMode;
            public String Outcome;
            public String OutcomeReason;
            public string CommandLine;

            /// <summary>
            /// Parameters run in this order: process, parent, mode, outcome, reason, user name,
            /// technician flag, command line. Callers using named arguments must spell the last one
            /// commanLine, exactly as declared.
            /// </summary>
            public ProcessCreationPayloadData(ProcessCreationProcessData process, ProcessCreationProcessData parentProcess, string autoBlockerMode, string outcome, string outcomeReason, string processWindowsUserName, bool isTechnicianModeEnabled, string commanLine)
            {
                this.Process = process;
                this.ParentProcess = parentProcess;
                this.AutoBlockerMode = autoBlockerMode;
                this.Outcome = outcome;
                this.OutcomeReason = outcomeReason;
                this.ProcessWindowsUserName = processWindowsUserName;
                this.IsTechnicianModeEnabled = isTechnicianModeEnabled;
                this.CommandLine = commanLine;
            }
        }

        public class ProcessCreationProcessData
        {
            public String ProcessFilePath;
            public String ProcessFileName;
            public String ProcessMD5Hash;
            public String ProcessSHA256Hash;

            public ProcessCreationProcessData(string processFilePath, string processFileName, string processMD5Hash, string processSHA256Hash)
            {
                this.ProcessFilePath = processFilePath;
                this.ProcessFileName = processFileName;
                this.ProcessMD5Hash = processMD5Hash;
                this.ProcessSHA256Hash = processSHA256Hash;
            }
        }
    }
}
