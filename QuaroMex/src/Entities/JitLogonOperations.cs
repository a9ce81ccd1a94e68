/*
 * Defines the operation names, time limits and message shapes for a JIT logon exchange: waiting
 * for a logon, collecting credentials, fetching parameters, reporting authentication and
 * cancelling. Each message derives from JitLogonAttempt, so each one carries the AttemptId that
 * ties it to a single attempt.
 */
using System;

namespace QuaroMex.Entities
{
    public static class JitLogonOperations
    {
        /// <summary>
        /// When used as operation names, these must match exactly, because AgentRequestDispatcher
        /// looks names up with an ordinal, case-sensitive comparer.
        /// </summary>
        public const string WaitForLogon = "jit.wait-for-logon.v1";
        public const string Collect = "jit.collect.v1";
        public const string GetParameters = "jit.get-parameters.v1";
        public const string ReportAuthentication = "jit.report-authentication.v1";
        public const string Cancel = "jit.cancel.v1";

        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan HandoffLifetime = TimeSpan.FromMinutes(10);
    }

    public class JitLogonAttempt
    {
        public Guid AttemptId { get; set; }
    }

    public sealed class JitLogonWait
    {
        public bool StartIfMissing { get; set; }
    }

    public sealed class JitLogonStatus : JitLogonAttempt
    {
        public JitLogonPhase Phase { get; set; }
        public string Error { get; set; }
    }

    public sealed class JitLogonCredential : JitLogonAttempt
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string UserSid { get; set; }

        /// <summary>
        /// Password only has to be non-empty, while Username and UserSid need a non-whitespace
        /// character. A password of "  " passes, a username of "  " fails, and an empty AttemptId
        /// always fails.
        /// </summary>
        public bool IsComplete()
        {
            return AttemptId != Guid.Empty
                && !string.IsNullOrWhiteSpace(Username)
                && !string.IsNullOrEmpty(Password)
                && !string.IsNullOrWhiteSpace(UserSid);
        }
    }

    public sealed class JitLogonStart : JitLogonAttempt
    {
        public bool IsDomainLogInEnabled { get; set; }
        public string PublicKey { get; set; }
    }

    public sealed class JitLogonAuthentication : JitLogonAttempt
    {
        public string RequestId { get; set; }
        public bool Offline { get; set; }
    }
}
