/*
 * Holds the identity of a process that calls the agent: its id, start time, session, user SID and
 * executable path, all fixed at construction.
 */
using System;

namespace QuaroMex.Entities.AgentIpc
{
    public sealed class AgentCaller
    {
        public int ProcessId { get; }
        public long ProcessStartTimeUtcTicks { get; }
        public int SessionId { get; }
        public string UserSid { get; }
        public string ExecutablePath { get; }
        public bool IsLocalSystem => UserSid == "S-1-5-18";

        /// <summary>
        /// True only for LocalSystem (SID S-1-5-18) running in a session above 0 from exactly
        /// expectedPath, compared case-insensitively. A null or empty expectedPath always gives
        /// false.
        /// </summary>
        public bool IsSystemSessionExecutable(string expectedPath)
        {
            return IsLocalSystem
                && SessionId > 0
                && !string.IsNullOrEmpty(expectedPath)
                && string.Equals(ExecutablePath, expectedPath, StringComparison.OrdinalIgnoreCase);
        }

        public AgentCaller(int processId, long processStartTimeUtcTicks, int sessionId, string userSid, string executablePath)
        {
            ProcessId = processId;
            ProcessStartTimeUtcTicks = processStartTimeUtcTicks;
            SessionId = sessionId;
            UserSid = userSid;
            ExecutablePath = executablePath;
        }
    }
}
