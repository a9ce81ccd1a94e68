/*
 * Downloads the rule list from a versioned HTTP resource and converts it into Rule entities, using
 * injected functions for the token and the request. GetAll fetches a fresh token, calls the GET
 * delegate with the endpoint's URL and version, deserializes the body into RulesReponse and passes
 * the rules array to the MapEntities/MapEntity overloads, which C# selects by DTO type. Rule
 * mapping builds the nested identification criteria from the innermost parts outward. It creates
 * each entity only when its JSON counterpart is present, so absent sections stay null instead of
 * becoming empty objects.
 */
namespace TalroNia.Adapters.RulesGateway
{
    using System.Collections.Generic;
    using System.Net.Http;
    using QuaroMex.Entities;
    using Newtonsoft.Json;


    public class REST : IPort
    {
        private readonly System.Func<string> GetAuthorizationToken;

        private readonly System.Func<string, string, int, string> GET;

        private readonly System.Func<string, string, string> POST;


        /// <summary>
        /// Delegates are stored as given, without null checks.
        /// </summary>
        public REST(System.Func<string> _getAuthorizationToken, System.Func<string, string, int, string> _get, System.Func<string, string, string> _post)
        {
            this.GetAuthorizationToken = _getAuthorizationToken;
            this.GET = _get;
            this.POST = _post;
        }

        /// <summary>
        /// The endpoint must be non-null, and the body must contain a "rules" array because
        /// MapEntities calls ForEach on it; an empty array yields an empty list.
        /// </summary>
        public List<Rule> GetAll(Endpoint endpoint)
        {
            string responseContent = this.GET(this.GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version);

            // Absent boolean fields deserialize as false and absent objects as null, and the
            // mapping below keeps that distinction.
            var rulesReponse = JsonConvert.DeserializeObject<RulesReponse>(responseContent);

            return this.MapEntities(rulesReponse.Rules);
        }

        /// <summary>
        /// Keeps the server's order. A null entry in the array does not throw; it becomes a Rule
        /// whose strings are null and whose flags are false, because MapEntity reads every member
        /// through ?..
        /// </summary>
        private List<Rule> MapEntities(List<RuleDTO> dtos)
        {
            List<Rule> rules = new List<Rule>();

            dtos.ForEach(dto => rules.Add(this.MapEntity(dto)));

            return rules;
        }

        /// <summary>
        /// Overload for publisher subject RDN pairs; here too a null entry becomes a pair with
        /// Index 0 and null Name and Value.
        /// </summary>
        private List<RuleICPublisherSubjectRDNPair> MapEntities(List<RuleICPublisherSubjectRDNPairDTO> dtos)
        {
            List<RuleICPublisherSubjectRDNPair> subjectRDNPairs = new List<RuleICPublisherSubjectRDNPair>();

            dtos.ForEach(dto => subjectRDNPairs.Add(this.MapEntity(dto)));

            return subjectRDNPairs;
        }

        private RuleICPublisherSubjectRDNPair MapEntity(RuleICPublisherSubjectRDNPairDTO dto)
        {
            return new RuleICPublisherSubjectRDNPair()
            {
                Index = dto?.Index ?? 0,
                Name = dto?.Name,
                Value = dto?.Value
            };
        }

        /// <summary>
        /// Each block below checks the same path it reads. For example, JSON whose
        /// identificationCriteria.file holds only fileName gives a RuleICFile with FileHash and
        /// ProductVersion null, inside a RuleIdentificationCriteria whose Publisher is null.
        /// </summary>
        private Rule MapEntity(RuleDTO dto)
        {
            RuleICFileHash ruleFileHash = null;
            if (dto?.IdentificationCriteria?.File?.FileHash != null)
            {
                // A fileHash object without fileSize deserializes to 0, so FileSize 0 means the
                // size was either not sent or was zero.
                ruleFileHash = new RuleICFileHash()
                {
                    FileSize = dto?.IdentificationCriteria?.File?.FileHash?.FileSize ?? 0,
                    MD5 = dto?.IdentificationCriteria?.File?.FileHash?.MD5,
                    SHA256 = dto?.IdentificationCriteria?.File?.FileHash?.SHA256
                };
            }

            RuleICProductVersion productVersion = null;
            if (dto?.IdentificationCriteria?.File?.ProductVersion != null)
            {
                productVersion = new RuleICProductVersion()
                {
                    Qualifier = dto?.IdentificationCriteria?.File?.ProductVersion?.Qualifier,
                    Version = dto?.IdentificationCriteria?.File?.ProductVersion?.Version
                };
            }

            RuleICFile file = null;
            if (dto?.IdentificationCriteria?.File != null)
            {
                file = new RuleICFile()
                {
                    FileHash = (dto?.IdentificationCriteria?.File?.FileHash != null) ? ruleFileHash : null,
                    FilePath = dto?.IdentificationCriteria?.File?.FilePath,
                    FileName = dto?.IdentificationCriteria?.File?.FileName,
                    OriginalFileName = dto?.IdentificationCriteria?.File?.OriginalFileName,
                    ProductName = dto?.IdentificationCriteria?.File?.ProductName,
                    ProductVersion = (dto?.IdentificationCriteria?.File?.ProductVersion != null) ? productVersion : null
                };
            }

            RuleICPublisher publisher = null;
            if (dto?.IdentificationCriteria?.Publisher != null)
            {
                // A missing selectedSubjectRDNPairs stays null, while an empty array maps to an
                // empty list, so callers can tell the two apart; ShouldCanonicalizeMatch is false
                // unless sent as true.
                publisher = new RuleICPublisher()
                {
                    SelectedSubjectRDNPairs = (dto?.IdentificationCriteria?.Publisher?.SelectedSubjectRDNPairs != null) ? this.MapEntities(dto?.IdentificationCriteria?.Publisher?.SelectedSubjectRDNPairs) : null,
                    ShouldCanonicalizeMatch = dto?.IdentificationCriteria?.Publisher?.ShouldCanonicalizeMatch ?? false,
                    Thumbprint = dto?.IdentificationCriteria?.Publisher?.Thumbprint
                };
            }

            RuleIdentificationCriteria identificationCriteria = null;
            if (dto?.IdentificationCriteria != null)
            {
                identificationCriteria = new RuleIdentificationCriteria()
                {
                    File = (dto?.IdentificationCriteria?.File != null) ? file : null,
                    Publisher = (dto?.IdentificationCriteria?.Publisher != null) ? publisher : null
                };
            }

            // ElevationTypeRaw carries the JSON "elevationType" string unparsed; Approved,
            // ShouldShowDialogOnApproval and ShouldIgnore are false when absent.
            return new Rule()
            {
                Id = dto?.Id,
                MspId = dto?.MspId,
                CompanyId = dto?.CompanyId,
                LocationId = dto?.LocationId,
                ComputerId = dto?.ComputerId,
                TriggerIdentifier = dto?.TriggerIdentifier,
                Approved = dto?.Approved ?? false,
                ShouldShowDialogOnApproval = dto?.ShouldShowDialogOnApproval ?? false,
                ShouldIgnore = dto?.ShouldIgnore ?? false,
                IdentificationCriteria = (dto?.IdentificationCriteria != null) ? identificationCriteria : null,
                ElevationTypeRaw = dto?.ElevationTypeRaw
            };
        }

        /// <summary>
        /// Envelope: rules are read from the "rules" key, not from the root of the body.
        /// </summary>
        public class RulesReponse
        {
            [JsonProperty("rules")]
            public List<RuleDTO> Rules { get; set; }
        }

        /// <summary>
        /// Wire shape of one rule. Every field is optional in JSON, with strings and the criteria
        /// object defaulting to null.
        /// </summary>
        public class RuleDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("mspId")]
            public string MspId { get; set; }

            [JsonProperty("companyId")]
            public string CompanyId { get; set; }

            [JsonProperty("locationId")]
            public string LocationId { get; set; }

            [JsonProperty("computerId")]
            public string ComputerId { get; set; }

            [JsonProperty("triggerIdentifier")]
            public string TriggerIdentifier { get; set; }

            [JsonProperty("approved")]
            public bool Approved { get; set; }

            [JsonProperty("shouldShowDialogOnApproval")]
            public bool ShouldShowDialogOnApproval { get; set; }

            [JsonProperty("shouldIgnore")]
            public bool ShouldIgnore { get; set; }

            [JsonProperty("identificationCriteria")]
            public RuleIdentificationCriteriaDTO IdentificationCriteria { get; set; }

            [JsonProperty("elevationType")]
            public string ElevationTypeRaw { get; set; }
        }

        public class RuleIdentificationCriteriaDTO
        {
            [JsonProperty("file")]
            public RuleICFileDTO File { get; set; }

            [JsonProperty("publisher")]
            public RuleICPublisherDTO Publisher { get; set; }
        }

        public class RuleICFileDTO
        {
            [JsonProperty("fileHash")]
            public RuleICFileHashDTO FileHash { get; set; }

            [JsonProperty("filePath")]
            public string FilePath { get; set; }

            [JsonProperty("fileName")]
            public string FileName { get; set; }

            [JsonProperty("originalFileName")]
            public string OriginalFileName { get; set; }

            [JsonProperty("productName")]
            public string ProductName { get; set; }

            [JsonProperty("productVersion")]
            public RuleICProductVersionDTO ProductVersion { get; set; }
        }

        /// <summary>
        /// Hash strings are kept as sent; no case normalization or length check happens here.
        /// </summary>
        public class RuleICFileHashDTO
        {
            [JsonProperty("fileSize")]
            public long FileSize { get; set; }

            [JsonProperty("md5")]
            public string MD5 { get; set; }

            [JsonProperty("sha256")]
            public string SHA256 { get; set; }
        }

        public class RuleICProductVersionDTO
        {
            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("qualifier")]
            public string Qualifier { get; set; }
        }

        public class RuleICPublisherDTO
        {
            [JsonProperty("selectedSubjectRDNPairs")]
            public List<RuleICPublisherSubjectRDNPairDTO> SelectedSubjectRDNPairs { get; set; }

            [JsonProperty("shouldCanonicalizeMatch")]
            public bool ShouldCanonicalizeMatch { get; set; }

            [JsonProperty("thumbprint")]
            public string Thumbprint { get; set; }
        }

        /// <summary>
        /// Index defaults to 0 when missing from JSON, the same value MapEntity gives a null entry.
        /// </summary>
        public class RuleICPublisherSubjectRDNPairDTO
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("index")]
            public int Index { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }
    }
}
