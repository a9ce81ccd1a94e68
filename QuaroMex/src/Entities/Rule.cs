/*
 * A rule as read from JSON, scoped by msp, company, location and computer ids. It holds a trigger
 * identifier, approval and display flags, identification criteria and an elevation type. Helper
 * methods test the elevation type and turn the approved flag into an approval state.
 */
using System;
using Newtonsoft.Json;

namespace QuaroMex.Entities
{
    public class Rule
    {
        [JsonProperty("id")]
        public String Id { get; set; }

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
        public Boolean Approved { get; set; }

        [JsonProperty("shouldShowDialogOnApproval")]
        public Boolean ShouldShowDialogOnApproval { get; set; }

        [JsonProperty("shouldIgnore")]
        public Boolean ShouldIgnore { get; set; }

        [JsonProperty("identificationCriteria")]
        public RuleIdentificationCriteria IdentificationCriteria { get; set; }

        /// <summary>
        /// The raw elevationType string from JSON lands here. ElevationType has no JSON name of its
        /// own, and the Is...Elevation checks read only ElevationType.
        /// </summary>
        [JsonProperty("elevationType")]
        public String ElevationTypeRaw { get; set; }

        public ELEVATION_TYPE ElevationType { get; set; }

        public bool IsSystemElevation() => ElevationType == ELEVATION_TYPE.System;

        public bool IsAdminElevation() => ElevationType == ELEVATION_TYPE.Admin;

        public bool IsUserElevation() => ElevationType == ELEVATION_TYPE.User;

        /// <summary>
        /// The result depends only on Approved: true gives Approved and false gives Denied, so the
        /// Pending start value is always replaced.
        /// </summary>
        public APP_APPROVAL_STATE ApprovalState()
        {
            var approvalState = APP_APPROVAL_STATE.Pending;

            if (Approved)
            {
                approvalState = APP_APPROVAL_STATE.Approved;
            }
            else
            {
                approvalState = APP_APPROVAL_STATE.Denied;
            }

            return approvalState;
        }
    }
}
