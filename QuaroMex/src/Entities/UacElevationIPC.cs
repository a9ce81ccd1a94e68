/*
 * Shared operation names and timings for UAC elevation messages, plus the credential that approves
 * an elevation. Operation names carry a version suffix, and the time spans are fixed static
 * readonly values. IsComplete checks that a credential has what its chosen sign-in path needs.
 */
using System;

namespace QuaroMex.Entities
{
    public static class UacElevationOperations
    {
        public const string WaitForCredential = "uac.wait-for-credential.v1";
        public const string DeliverCredential = "uac.deliver-credential.v1";
        public const string ReportSerialization = "uac.report-serialization.v1";

        public static readonly TimeSpan PromptLifetime = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan DeliveryTimeout = TimeSpan.FromSeconds(8);
        public static readonly TimeSpan SerializationTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan RegistrationGrace = TimeSpan.FromMilliseconds(500);
        public static readonly TimeSpan RegistrationPollInterval = TimeSpan.FromMilliseconds(50);
        public static readonly TimeSpan ProviderRegistrationRetryInterval = TimeSpan.FromSeconds(1);
    }

    public sealed class UacElevationApprovedCredential
    {
        public Guid RequestId { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string UserSid { get; set; }

        public bool UseElevationAuthPackage { get; set; }

        /// <summary>
        /// Example: with UseElevationAuthPackage true, a set UserSid and an empty Password pass,
        /// but any non-empty Password fails. With it false, both Username and Password must be
        /// non-empty. An empty RequestId fails in either case.
        /// </summary>
        public bool IsComplete()
        {
            if (RequestId == Guid.Empty)
            {
                return false;
            }

            if (!UseElevationAuthPackage)
            {
                return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
            }

            return !string.IsNullOrEmpty(UserSid) && string.IsNullOrEmpty(Password);
        }
    }
}
