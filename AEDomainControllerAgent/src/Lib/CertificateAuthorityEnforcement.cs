using System;

namespace AEDomainControllerAgent.Lib
{
    // Enforcement rule for the agent's certificate-authority configuration
    // input. The certificate authority public keys live as files on disk,
    // so whether any is installed is folded in here rather than flowing in
    // with the configuration itself.
    public static class CertificateAuthorityEnforcement
    {
        public const string MODE_MANAGED = "managed";

        public const string MODE_FILE_BASED = "file-based";

        public static bool IsRequired(string certificateAuthorityMode, bool isAnyCertificateAuthorityInstalled)
        {
            if (string.Equals(certificateAuthorityMode, MODE_FILE_BASED, StringComparison.OrdinalIgnoreCase))
            {
                return isAnyCertificateAuthorityInstalled;
            }

            return true;
        }
    }
}
