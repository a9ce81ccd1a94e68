namespace TalroNia.Lib
{
    /// <summary>
    /// A certificate of the machine's trusted root store, with the outcome of its chain check.
    /// </summary>
    public class LocalTrustedCertificate
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public string Thumbprint { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string SignatureAlgorithm { get; set; }
        public int RawDataLength { get; set; }
        public bool IsSelfSigned { get; set; }
        public bool IsValid { get; set; }
        public string VerificationErrorType { get; set; }
        public string VerificationErrorMessage { get; set; }
    }
}
