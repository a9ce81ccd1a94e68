/*
 * Criteria that identify a file for a rule. File facts are the hash (size, MD5 and SHA-256), path,
 * names, and product name and version with a qualifier. Publisher facts are the selected subject
 * distinguished name parts, a thumbprint and a canonicalize flag. The auto-blocker rule process
 * info reuses the same RuleICFile and RuleICPublisher types.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace QuaroMex.Entities
{
    public class RuleIdentificationCriteria
    {
        [JsonProperty("file")]
        public RuleICFile File { get; set; }
        [JsonProperty("publisher")]
        public RuleICPublisher Publisher { get; set; }
    }

    public class RuleICFile
    {
        [JsonProperty("fileHash")]
        public RuleICFileHash FileHash { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("originalFileName")]
        public string OriginalFileName { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; }

        [JsonProperty("productVersion")]
        public RuleICProductVersion ProductVersion { get; set; }
    }

    public class RuleICFileHash
    {
        /// <summary>
        /// A long, so sizes beyond the int range fit.
        /// </summary>
        [JsonProperty("fileSize")]
        public long FileSize { get; set; }

        [JsonProperty("md5")]
        public string MD5 { get; set; }

        [JsonProperty("sha256")]
        public string SHA256 { get; set; }
    }

    public class RuleICProductVersion
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("qualifier")]
        public string Qualifier { get; set; }
    }

    public class RuleICPublisher
    {
        [JsonProperty("selectedSubjectRDNPairs")]
        public List<RuleICPublisherSubjectRDNPair> SelectedSubjectRDNPairs { get; set; }

        [JsonProperty("thumbprint")]
        public string Thumbprint { get; set; }

        [JsonProperty("shouldCanonicalizeMatch")]
        public Boolean ShouldCanonicalizeMatch { get; set; }
    }

    /// <summary>
    /// Uses the same name, index and value JSON keys as DistinguishedName.Part, so a part parsed
    /// from a certificate subject maps onto one entry.
    /// </summary>
    public class RuleICPublisherSubjectRDNPair
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
