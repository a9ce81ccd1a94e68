/*
 * Adapts the operating-system log-in request API to the IPort contract: creating a request,
 * reading one or a list, asking for approval, withdrawing, bypassing a technician session and
 * reporting processing results. Each call takes a token from the injected token function and goes
 * through one injected transport delegate, so the class keeps no per-request state. JSON responses
 * are read into the nested DTOs, and a MapEntity overload merges the outer fields with the
 * Base64-encoded JSON payload, decoded via StringHelper.Base64ToObject, into one
 * OperatingSystemLogInRequest. Create picks the request body: domain details when domain log-in is
 * enabled and the machine is domain-joined and reachable, otherwise local groups only.
 */
using QuaroMex.Entities;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuaroMex.Lib;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace QuaroMex.Adapters.OperatingSystemLogInRequestsGateway
{
    public class REST : IPort
    {
        /// <summary>
        /// Called on every request, so the token is never reused across calls by this class.
        /// </summary>
        Func<string> GetAuthorizationToken;
        Func<string, string, string> GET;
        /// <summary>
        /// Takes the token, URL and a query collection; GetAllAuthenticatedProcessingRequests is
        /// its only caller here.
        /// </summary>
        Func<string, string, NameValueCollection, string> GETWithQuery;
        Func<string, string, string> POST;
        Func<string, string, string, string> POSTWithData;
        /// <summary>
        /// The only transport that returns a Task; the two Notify methods await it and surface its
        /// failures to their callers.
        /// </summary>
        Func<string, string, string, Task> PATCH;

        public REST(
            Func<string> _getAuthorizationToken,
            Func<string, string, string> _get,
            Func<string, string, NameValueCollection, string> _getWithQuery,
            Func<string, string, string> _post,
            Func<string, string, string, string> _postWithData,
            Func<string, string, string, Task> _patch)
        {
            GetAuthorizationToken = _getAuthorizationToken;
            GET = _get;
            GETWithQuery = _getWithQuery;
            POST = _post;
            POSTWithData = _postWithData;
            PATCH = _patch;
        }

        /// <summary>
        /// Maps each list item in order through the DTORequest overload of MapEntity; an empty list
        /// yields an empty list.
        /// </summary>
        List<OperatingSystemLogInRequest> MapEntities(List<OperatingSystemLogInRequestDTORequest> dtos)
        {
            List<OperatingSystemLogInRequest> requests = new List<OperatingSystemLogInRequest>();

            dtos.ForEach(requestDto =>
            {
                requests.Add(MapEntity(requestDto));
            });

            return requests;
        }

        /// <summary>
        /// Overload for the wrapped single-request response returned by Create and GetById: inner
        /// fields are read from the nested operatingSystemLogInRequest object and Expired from the
        /// wrapper itself. Null-conditional access throughout means a missing inner object or data
        /// block gives null fields instead of an exception.
        /// </summary>
        OperatingSystemLogInRequest MapEntity(OperatingSystemLogInRequestDTO dto)
        {
            // The payload field holds Base64-encoded JSON; it is decoded only when present,
            // otherwise every payload-derived field below becomes null.
            var payloadBase64 = dto.OperatingSystemLogInRequest?.Data?.Payload;
            var payloadDto = (payloadBase64 != null) ? StringHelper.Base64ToObject<OperatingSystemLogInRequestDTORequestDataPayload>(payloadBase64) : null;

            // IssuedAt becomes -1 only when no payload was decoded; a decoded payload without
            // issuedAt gives 0, since that DTO property is a non-nullable long. Payload and
            // PayloadSignature keep the encoded text alongside the decoded fields.
            OperatingSystemLogInRequest entity = new OperatingSystemLogInRequest
            {
                Data = new OperatingSystemLogInRequestData
                {
                    AgentPublicKey = payloadDto?.AgentPublicKey,
                    CertificateAuthorityFingerprint = dto.OperatingSystemLogInRequest?.Data?.CertificateAuthorityFingerprint,
                    DomainName = payloadDto?.DomainName,
                    EncryptedPayload = dto.OperatingSystemLogInRequest?.Data?.EncryptedPayload,
                    IssuedAt = payloadDto?.IssuedAt ?? -1,
                    LogInType = payloadDto?.LogInType,
                    MobileDevicePublicKey = dto.OperatingSystemLogInRequest?.Data?.MobileDevicePublicKey,
                    MobileDevicePublicKeySignature = dto.OperatingSystemLogInRequest?.Data?.MobileDevicePublicKeySignature,
                    Payload = dto.OperatingSystemLogInRequest?.Data?.Payload,
                    PayloadSignature = dto.OperatingSystemLogInRequest?.Data?.PayloadSignature,
                    SelectedDomainGroups = payloadDto?.SelectedDomainGroups,
                    SelectedLocalGroups = payloadDto?.SelectedLocalGroups,
                    SelectedOrganizationalUnit = payloadDto?.SelectedOrganizationalUnit,
                    Username = payloadDto?.Username
                },
                Expired = dto.Expired,
                Id = dto.OperatingSystemLogInRequest?.Id,
                State = dto.OperatingSystemLogInRequest?.State
            };
            
            return entity;
        }

        /// <summary>
        /// Same mapping for list items, whose data, id and state sit directly on the object, with
        /// no wrapper to read Expired from.
        /// </summary>
        OperatingSystemLogInRequest MapEntity(OperatingSystemLogInRequestDTORequest dto)
        {
            var payloadBase64 = dto.Data?.Payload;
            var payloadDto = (payloadBase64 != null) ? StringHelper.Base64ToObject<OperatingSystemLogInRequestDTORequestDataPayload>(payloadBase64) : null;

            // Expired is not assigned here, so list-mapped entities keep the entity's default
            // value for it.
            OperatingSystemLogInRequest entity = new OperatingSystemLogInRequest
            {
                Data = new OperatingSystemLogInRequestData
                {
                    AgentPublicKey = payloadDto?.AgentPublicKey,
                    CertificateAuthorityFingerprint = dto.Data?.CertificateAuthorityFingerprint,
                    DomainName = payloadDto?.DomainName,
                    EncryptedPayload = dto.Data?.EncryptedPayload,
                    IssuedAt = payloadDto?.IssuedAt ?? -1,
                    LogInType = payloadDto?.LogInType,
                    MobileDevicePublicKey = dto.Data?.MobileDevicePublicKey,
                    MobileDevicePublicKeySignature = dto.Data?.MobileDevicePublicKeySignature,
                    Payload = dto.Data?.Payload,
                    PayloadSignature = dto.Data?.PayloadSignature,
                    SelectedDomainGroups = payloadDto?.SelectedDomainGroups,
                    SelectedLocalGroups = payloadDto?.SelectedLocalGroups,
                    SelectedOrganizationalUnit = payloadDto?.SelectedOrganizationalUnit,
                    Username = payloadDto?.Username
                },
                Id = dto.Id,
                State = dto.State
            };

            return entity;
        }
        
        /// <summary>
        /// Bypasses the Technician Mode session associated to the given endpoint.
        /// </summary>
        /// <param name="endpointUrl"></param>
        public void BypassTechnicianModeSession(string endpointUrl)
        {
            // Sends no body, and the response returned by the delegate is discarded.
            POST(GetAuthorizationToken(), endpointUrl);
        }

        /// <summary>
        /// Creates a new Operating System Login Request.
        /// </summary>
        /// <param name="endpointUrl"></param>
        /// <returns></returns>
        public OperatingSystemLogInRequest Create(
            string endpointUrl,
            List<string> localGroups,
            Func<List<string>> GetAllDomainGroups, 
            Func<List<string>> GetAllOrganizationalUnits,
            Func<string> GetDomainControllerGuid, 
            Func<string> GetDomainControllerName,
            Func<string> GetDomainGuid,
            bool isDomainLogInEnabled,
            Action<string> WriteLineLog)
        {
            // Checked locally on each call; domain details are sent only when this and the
            // caller's flag are both true.
            bool computerIsDomainJoined = ComputerSecurityInfo.ComputerIsDomainJoined();

            WriteLineLog("isDomainLogInEnabled: " + isDomainLogInEnabled);
            WriteLineLog("computerIsDomainJoined: " + computerIsDomainJoined);

            object payloadObject;

            // E.g. domain log-in enabled on a machine that is not domain-joined takes the else
            // branch and sends local groups only.
            if (isDomainLogInEnabled && computerIsDomainJoined)
            {
                // Returns null when the domain controller name is empty or any domain lookup
                // throws.
                payloadObject = TryBuildDomainPayload(
                    localGroups,
                    GetAllDomainGroups,
                    GetAllOrganizationalUnits,
                    GetDomainControllerGuid,
                    GetDomainControllerName,
                    GetDomainGuid,
                    WriteLineLog);

                // Falls back to the same local-only body as the else branch, so an unreachable
                // domain still produces a request.
                if (payloadObject == null)
                {
                    payloadObject = new
                    {
                        selectedLocalGroups = localGroups
                    };
                }
            }
            else
            {
                payloadObject = new
                {
                    selectedLocalGroups = localGroups
                };
            }

            // E.g. a local-only body with one group serializes as
            // {"selectedLocalGroups":["Administrators"]}; the anonymous property names become the
            // JSON keys as written.
            var payloadString = JsonConvert.SerializeObject(payloadObject);

            WriteLineLog("payloadString: " + payloadString);

            // The response is expected to be the wrapped form with an operatingSystemLogInRequest
            // object and an expired flag.
            var jsonString = POSTWithData(GetAuthorizationToken(), endpointUrl, payloadString);

            WriteLineLog("jsonString: " + jsonString);
            OperatingSystemLogInRequestDTO dto;
            // Reading dto.OperatingSystemLogInRequest.Id inside the try means a response lacking
            // that object is also logged here; throw; then rethrows the original exception with
            // its stack trace.
            try
            {
                WriteLineLog("DeserializeObject...");
                dto = JsonConvert.DeserializeObject<OperatingSystemLogInRequestDTO>(jsonString);
                WriteLineLog("DeserializeObject...OK");
                WriteLineLog("dto.Id " + dto.OperatingSystemLogInRequest.Id);
            }
            catch (Exception ex)
            {
                WriteLineLog("Error: " + ex.Message);
                WriteLineLog("Error InnerException: " + ex.InnerException?.Message);
                throw;
            }

            // Resolves to the wrapper overload of MapEntity, so Expired is carried over from the
            // response.
            return MapEntity(dto);
        }

        /// <summary>
        /// Builds the domain variant of the Create body as an anonymous object, or returns null.
        /// The controller name is fetched first, and the other lookups run only once it is
        /// non-empty; an exception from any lookup is caught and logged. Both the empty-name and
        /// exception paths reach the same fallback log line before returning null.
        /// </summary>
        private static object TryBuildDomainPayload(
            List<string> localGroups,
            Func<List<string>> getAllDomainGroups,
            Func<List<string>> getAllOrganizationalUnits,
            Func<string> getDomainControllerGuid,
            Func<string> getDomainControllerName,
            Func<string> getDomainGuid,
            Action<string> writeLineLog)
        {
            try
            {
                var domainControllerName = getDomainControllerName();
                if (!string.IsNullOrEmpty(domainControllerName))
                {
                    // The lookups run in the order the properties are written, and their results
                    // are sent as returned.
                    return new
                    {
                        selectedLocalGroups = localGroups,
                        domainName = domainControllerName,
                        domainControllerGuid = getDomainControllerGuid(),
                        domainGuid = getDomainGuid(),
                        selectedDomainGroups = getAllDomainGroups(),
                        selectedOrganizationalUnit = getAllOrganizationalUnits()
                    };
                }
            }
            catch (Exception ex)
            {
                writeLineLog("Error while trying to get Domain Controller info: " + ex.Message);
            }

            writeLineLog("Domain unreachable; falling back to local-only online request.");
            return null;
        }

        /// <summary>
        /// Returns all the authenticated OS Login Requests associated to the given Endpoint.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public List<OperatingSystemLogInRequest> GetAllAuthenticatedProcessingRequests(
            Endpoint endpoint, 
            string domainControllerGuid)
        {
            // domainControllerGuid is sent as the single query parameter, so the API can narrow
            // the list to that controller.
            NameValueCollection queryParameters = new NameValueCollection();
            queryParameters.Add("domainControllerGuid", domainControllerGuid);
            
            var jsonString = GETWithQuery(GetAuthorizationToken(), endpoint.ResourceUrl, queryParameters);

            // The list response carries bare request objects, not the wrapped form, hence the
            // separate DTO and the list overload of MapEntity.
            var dto = JsonConvert.DeserializeObject<OperatingSystemLogInRequestsDTO>(jsonString);

            return MapEntities(dto.OperatingSystemLogInRequests);
        }

        /// <summary>
        /// Gets an OS Login Request by its Id.
        /// </summary>
        /// <param name="endpointUrl"></param>
        /// <returns></returns>
        public OperatingSystemLogInRequest GetById(string endpointUrl)
        {
            // The URL must already identify the request; no id is passed separately.
            var jsonString = GET(GetAuthorizationToken(), endpointUrl);

            // Same wrapped shape as the Create response, so Expired is filled as well.
            var dto = JsonConvert.DeserializeObject<OperatingSystemLogInRequestDTO>(jsonString);

            return MapEntity(dto);
        }

        /// <summary>
        /// Request OS Login Approval.
        /// </summary>
        /// <param name="endpointUrl"></param>
        /// <returns></returns>
        public OperatingSystemLogInApprovalRequestResult RequestApproval(string endpointUrl)
        {
            // Posts an empty JSON object as the body.
            var response = POSTWithData(GetAuthorizationToken(), endpointUrl, "{}");

            var dto = JsonConvert.DeserializeObject<OperatingSystemLogInApprovalRequestDTO>(response);

            // Only the two approval fields are copied into the result.
            return new OperatingSystemLogInApprovalRequestResult() { AlreadyAuthenticated = dto.AlreadyAuthenticated, RequestId = dto.RequestId };
        }
        
        /// <summary>
        /// Withdraws the Operating System Log In Request.
        /// </summary>
        /// <param name="endpointUrl"></param>
        public void Withdraw(string endpointUrl)
        {
            // Posts an empty JSON object; the response string is discarded.
            POSTWithData(GetAuthorizationToken(), endpointUrl, "{}");
        }

        /// <summary>
        /// Notifies request processed to the API.
        /// </summary>
        /// <param name="endpoint"></param>
        public async Task NotifyRequestProcessed(Endpoint endpoint, string jsonData)
        {
            // jsonData is passed through to the PATCH delegate unchanged.
            await PATCH(GetAuthorizationToken(), endpoint.ResourceUrl, jsonData);
        }

        /// <summary>
        /// Notifies request failed to the API.
        /// </summary>
        /// <param name="endpoint"></param>
        public async Task NotifyRequestFailed(Endpoint endpoint)
        {
            // Sends an empty JSON object instead of result data.
            await PATCH(GetAuthorizationToken(), endpoint.ResourceUrl, "{}");
        }

        class OperatingSystemLogInApprovalRequestDTO
        {
            [JsonProperty("alreadyAuthenticated")]
            public bool AlreadyAuthenticated { get; set; }
            [JsonProperty("requestId")]
            public string RequestId { get; set; }
        }

        class OperatingSystemLogInRequestsDTO
        {
            [JsonProperty("operatingSystemLogInRequests")]
            public List<OperatingSystemLogInRequestDTORequest> OperatingSystemLogInRequests { get; set; }
        }

        /// <summary>
        /// Wrapped shape shared by the Create and GetById responses.
        /// </summary>
        class OperatingSystemLogInRequestDTO
        {
            [JsonProperty("expired")]
            public bool Expired { get; set; }
            [JsonProperty("operatingSystemLogInRequest")]
            public OperatingSystemLogInRequestDTORequest OperatingSystemLogInRequest { get; set; }
        }

        /// <summary>
        /// Request shape used both for list items and for the wrapper's inner object.
        /// </summary>
        class OperatingSystemLogInRequestDTORequest
        {
            [JsonProperty("data")]
            public OperatingSystemLogInRequestDTORequestData Data { get; set; }
            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("state")]
            public string State { get; set; }
        }

        class OperatingSystemLogInRequestDTORequestData
        {
            [JsonProperty("certificateAuthorityFingerprint")]
            public string CertificateAuthorityFingerprint { get; set; }
            [JsonProperty("encryptedPayload")]
            public string EncryptedPayload { get; set; }
            [JsonProperty("mobileDevicePublicKey")]
            public string MobileDevicePublicKey { get; set; }
            [JsonProperty("mobileDevicePublicKeySignature")]
            public string MobileDevicePublicKeySignature { get; set; }
            [JsonProperty("payload")]
            public string Payload { get; set; }
            [JsonProperty("payloadSignature")]
            public string PayloadSignature { get; set; }
        }

        /// <summary>
        /// Shape of the JSON inside the decoded Base64 payload, not of the HTTP response itself.
        /// </summary>
        class OperatingSystemLogInRequestDTORequestDataPayload
        {
            [JsonProperty("agentPublicKey")]
            public string AgentPublicKey { get; set; }
            [JsonProperty("domainName")]
            public string DomainName { get; set; }
            [JsonProperty("issuedAt")]
            public long IssuedAt { get; set; }
            /// <summary>
            /// Nullable, so a payload without logInType maps to null rather than the enum's default
            /// member.
            /// </summary>
            [JsonProperty("logInType")]
            public OperatingSystemLogInType? LogInType { get; set; }
            [JsonProperty("operatingSystemLogInRequestId")]
            public string OperatingSystemLogInRequestId { get; set; }
            [JsonProperty("selectedDomainGroups")]
            public List<string> SelectedDomainGroups { get; set; }
            [JsonProperty("selectedLocalGroups")]
            public List<string> SelectedLocalGroups { get; set; }
            [JsonProperty("selectedOrganizationalUnit")]
            public string SelectedOrganizationalUnit { get; set; }
            [JsonProperty("username")]
            public string Username { get; set; }
        }
    }
}
