/*
 * Describes processes on both sides of auto-blocker matching. AutoBlockerRuleProcessInfo holds the
 * rule-side criteria for a process, built from the same RuleICFile and RuleICPublisher types that
 * rule identification criteria use. AutoBlockerEventProcessInfo records what was observed about a
 * running process: its identity, file details, signing certificate, and its owner and Windows
 * user, each with admin and system SID flags. AutoBlockerEventFileInfo and
 * AutoBlockerEventPublisherInfo use the same JSON names as RuleICFile and RuleICPublisher, so
 * event data and rule data line up field by field.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Principal;

namespace QuaroMex.Entities
{
    public class AutoBlockerRuleProcessInfo
    {
        [JsonProperty("processName")]
        public string ProcessName { get; set; }

        [JsonProperty("file")]
        public RuleICFile File { get; set; }

        [JsonProperty("publisher")]
        public RuleICPublisher Publisher { get; set; }

        [JsonProperty("windowsUserName")]
        public string WindowsUserName { get; set; }
    }

    public class AutoBlockerEventProcessInfo
    {
        /// <summary>
        /// Nullable: null means no process id is set.
        /// </summary>
        public int? ProcessId { get; set; }

        public string ProcessName { get; set; }

        public AutoBlockerEventFileInfo File { get; set; }

        public PublisherCertInfo PublisherCertInfo { get; set; }

        /// <summary>
        /// A bare JsonProperty keeps the C# member name as the JSON key, unlike the camelCase names
        /// given on the rule-side types.
        /// </summary>
        [JsonProperty]
        public string ActorName { get; set; }

        /// <summary>
        /// Without a string enum converter, Newtonsoft writes this enum as its integer value.
        /// </summary>
        [JsonProperty]
        public TokenImpersonationLevel ImpersonationLevel { get; set; }

        [JsonProperty]
        public string OwnerName { get; set; }

        [JsonProperty]
        public bool OwnerIsAccountDomainAdminsSid { get; set; }

        [JsonProperty]
        public bool OwnerIsBuiltinAdministratorsSid { get; set; }

        [JsonProperty]
        public bool OwnerIsLocalSystemSid { get; set; }

        [JsonProperty]
        public string WindowsUserName { get; set; }

        [JsonProperty]
        public bool WindowsUserIsAccountDomainAdminsSid { get; set; }

        [JsonProperty]
        public bool WindowsUserIsBuiltinAdministratorsSid { get; set; }

        [JsonProperty]
        public bool WindowsUserIsLocalSystemSid { get; set; }
    }

    public class AutoBlockerEventFileInfo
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

    /// <summary>
    /// Same JSON shape as RuleICPublisher, but without shouldCanonicalizeMatch.
    /// </summary>
    public class AutoBlockerEventPublisherInfo
    {
        [JsonProperty("selectedSubjectRDNPairs")]
        public List<RuleICPublisherSubjectRDNPair> SelectedSubjectRDNPairs { get; set; }

        [JsonProperty("thumbprint")]
        public string Thumbprint { get; set; }
    }
}
