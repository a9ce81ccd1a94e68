/*
 * Messages for the UAC credential flow: a credential provider's request, the credential delivery
 * that UacElevationPrompt.SubmitAsync fills from its captured consent process, and a result report
 * for each request.
 */
using System;

namespace QuaroMex.Entities
{
    public sealed class UacProviderRequest
    {
        public Guid ProviderId { get; set; }
        public bool IsElevationAuthPackageAvailable { get; set; }
    }

    public sealed class UacCredentialDelivery
    {
        public int ProcessId { get; set; }
        public long ProcessStartTimeUtcTicks { get; set; }
        public UacElevationApprovedCredential Credential { get; set; }
    }

    public sealed class UacSerializationReport
    {
        public Guid ProviderId { get; set; }
        public Guid RequestId { get; set; }
        public UacElevationResult Result { get; set; }
    }
}
