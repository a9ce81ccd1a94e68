/*
 * Records whether a file is signed and whether its publisher certificate was verified, together
 * with that certificate's details.
 */
namespace QuaroMex.Entities
{
    public class FileCertificate
    {
        public bool IsPublisherCertVerified { get; set; }

        public bool IsSigned { get; set; }

        public PublisherCertInfo PublisherCertInfo { get; set; }
    }
}
