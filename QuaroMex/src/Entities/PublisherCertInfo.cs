/*
 * Describes a publisher's signing certificate as serialized to JSON. It holds the subject and
 * issuer both as strings and as lists of parsed DistinguishedName parts, plus the serial number,
 * thumbprint, and validity and signing times as strings. It also records the verification result
 * and error, a self-signed flag, the public key, the signature algorithm, the raw data size and a
 * catalog file.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class PublisherCertInfo
    {
        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("issuer")]
        public string Issuer { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("thumbprint")]
        public string Thumbprint { get; set; }

        /// <summary>
        /// Dates are kept as strings, so no date format is enforced here.
        /// </summary>
        [JsonProperty("validFrom")]
        public string ValidFrom { get; set; }

        [JsonProperty("validTo")]
        public string ValidTo { get; set; }

        [JsonProperty("isVerified")]
        public bool IsVerified { get; set; }

        [JsonProperty("isSelfSigned")]
        public bool IsSelfSigned { get; set; }

        [JsonProperty("verificationErrorType")]
        public string VerificationErrorType { get; set; }

        [JsonProperty("verificationErrorMessage")]
        public string VerificationErrorMessage { get; set; }

        [JsonProperty("publicKey")]
        public string PublicKey { get; set; }

        [JsonProperty("signatureAlgorithm")]
        public string SignatureAlgorithm { get; set; }

        [JsonProperty("rawDataLength")]
        public int RawDataLength { get; set; }

        /// <summary>
        /// Parts use the same name, index and value JSON keys as RuleICPublisherSubjectRDNPair.
        /// </summary>
        [JsonProperty("subjectRDNPairs")]
        public List<DistinguishedName.Part> SubjectRDNPairs { get; set; }

        [JsonProperty("issuerRDNPairs")]
        public List<DistinguishedName.Part> IssuerRDNPairs { get; set; }

        [JsonProperty("signingTime")]
        public string SigningTime { get; set; }

        [JsonProperty("catalogFile")]
        public string CatalogFile { get; set; }
    }
}
