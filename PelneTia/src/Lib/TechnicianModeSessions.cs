/*
 * A static client for a REST service that manages technician mode sessions and their ticketing.
 * Each method builds its own WebClient with the caller's authorization token and JSON headers and
 * sends a request to a URL the caller supplies. It deserializes the reply into a nested DTO and
 * copies the fields into QuaroMex entity types, so no state is shared between calls. Reads use GET
 * downloads, while Create, RequestApproval, StartTime, StopTime and CreateNote POST a string body.
 * The TimeEntry returned by GetLastTimeEntry is the shape StartTime accepts as lastTimeEntry.
 */
using QuaroMex.Entities;
using PelneTia.Lib.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace PelneTia.Lib
{
    public class TechnicianModeSessions
    {
        /// <summary>
        /// This is the reply shape for every session call here. Create reads Id and State, GetById
        /// adds TechnicianFullName, and the ticketing calls also read TicketingInfo. A key missing
        /// from a reply leaves its property null.
        /// </summary>
        private class SessionDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("state")]
            public string State { get; set; }

            [JsonProperty("ticketingInfo", NullValueHandling = NullValueHandling.Ignore)]
            public TicketingInfoDTO TicketingInfo { get; set; }

            [JsonProperty("technicianFullName", NullValueHandling = NullValueHandling.Ignore)]
            public string TechnicianFullName { get; set; }
        }

        /// <summary>
        /// The times stay strings exactly as the service sends them. They are copied verbatim into
        /// QuaroMex TicketingInfo, with no parsing on the way in.
        /// </summary>
        public class TicketingInfoDTO
        {
            [JsonProperty("ticketId")]
            public string TicketId { get; set; }

            [JsonProperty("ticketSubject")]
            public string TicketSubject { get; set; }

            [JsonProperty("ticketGroupId")]
            public string TicketGroupId { get; set; }

            [JsonProperty("ticketTypeId")]
            public string TicketTypeId { get; set; }

            [JsonProperty("ticketStatusId")]
            public string TicketStatusId { get; set; }

            [JsonProperty("timeStart")]
            public string TimeStart { get; set; }

            [JsonProperty("timeEnd")]
            public string TimeEnd { get; set; }

            [JsonProperty("timeEntryNotes")]
            public string TimeEntryNotes { get; set; }
        }

        /// <summary>
        /// Only GetTicketingConfig deserializes this type, copying it field by field into
        /// TicketingConfig. Any boolean key absent from the reply deserializes as false.
        /// </summary>
        private class TicketingConfigDTO
        {
            [JsonProperty("enabled")]
            public bool Enabled { get; set; }

            [JsonProperty("disabledReason")]
            public string DisabledReason { get; set; }

            [JsonProperty("hasTicketGroups")]
            public bool HasTicketGroups { get; set; }

            [JsonProperty("ticketGroupAlias")]
            public string TicketGroupAlias { get; set; }

            [JsonProperty("ticketSubjectAlias")]
            public string TicketSubjectAlias { get; set; }

            [JsonProperty("defaultTicketSubject")]
            public string DefaultTicketSubject { get; set; }

            [JsonProperty("isStatusRequired")]
            public bool IsStatusRequired { get; set; }

            [JsonProperty("canFilterTicketsByCompany")]
            public bool CanFilterTicketsByCompany { get; set; }

            [JsonProperty("isContiguousTimeEnabled")]
            public bool IsContiguousTimeEnabled { get; set; }

            [JsonProperty("isTicketTypeEnabled")]
            public bool IsTicketTypeEnabled { get; set; }

            [JsonProperty("isTicketTypeRequired")]
            public bool IsTicketTypeRequired { get; set; }

            [JsonProperty("hasAgreements")]
            public bool HasAgreements { get; set; }

            [JsonProperty("isAgreementRequired")]
            public bool IsAgreementRequired { get; set; }

            [JsonProperty("hasTeams")]
            public bool HasTeams { get; set; }

            [JsonProperty("isTeamRequired")]
            public bool IsTeamRequired { get; set; }
        }

        public class TicketGroupDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        public class TicketDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("displayId")]
            public string DisplayId { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("contactName")]
            public string ContactName { get; set; }

            [JsonProperty("ownerName")]
            public string OwnerName { get; set; }

            [JsonProperty("createdAt")]
            public string CreatedAt { get; set; }
        }

        public class TicketStatusDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        public class TicketTypeDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// CreatedAt and the time fields are kept as strings here. StartTime later parses them as
        /// integers, so the service is expected to send numeric strings.
        /// </summary>
        public class TimeEntryDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("ticketId")]
            public string TicketId { get; set; }

            [JsonProperty("timeStart")]
            public string TimeStart { get; set; }

            [JsonProperty("timeEnd")]
            public string TimeEnd { get; set; }

            [JsonProperty("notes")]
            public string Notes { get; set; }

            [JsonProperty("createdAt")]
            public string CreatedAt { get; set; }
        }

        /// <summary>
        /// Sends an empty-bodied POST to endpoint.ResourceUrl and maps only Id and State from the
        /// reply. Any ticketing data or technician name in the reply is dropped.
        /// </summary>
        public static TechnicianModeSession Create(Endpoint endpoint, string authToken)
        {
            // Both Accept values are added to the same header, so the request advertises plain
            // JSON and the versioned vendor media type together. For example, Version 2 gives
            // "application/vnd.valnorio.v2+json".
            WebClient wc = new WebClient
            {
                Headers =
                {
                    { HttpRequestHeader.Authorization, authToken },
                    { HttpRequestHeader.Accept, "application/json" },
                    { HttpRequestHeader.Accept, string.Format("application/vnd.valnorio.v{0}+json", endpoint.Version) },
                    { HttpRequestHeader.ContentType, "application/json; charset=utf-8" },
                },
                Encoding = Encoding.UTF8,
            };

            // UploadString with no method given issues a POST. The empty string is the whole body.
            var res = wc.UploadString(endpoint.ResourceUrl, "");
            SessionDTO session = JsonConvert.DeserializeObject<SessionDTO>(res);

            return new TechnicianModeSession
            {
                Id = session.Id,
                State = session.State,
            };
        }

        /// <summary>
        /// If the reply lacks alreadyAuthenticated, the flag deserializes as false.
        /// </summary>
        private class ApprovalRequestResultDTO
        {
            [JsonProperty("alreadyAuthenticated")]
            public bool AlreadyAuthenticated { get; set; }
        }

        /// <summary>
        /// Asks the service to push an approval request for the session to the mobile app. The
        /// reply tells whether the session was already authenticated.
        /// </summary>
        public static async Task<ApprovalRequestResult> RequestApproval(string url, string authToken)
        {
            WebClient wc = new WebClient();
            wc.Headers.Add(HttpRequestHeader.Authorization, authToken);
            wc.Headers.Add(HttpRequestHeader.Accept, "application/json");
            wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
            // The UTF-8 encoding is used both to encode the (empty) body and to decode the reply
            // string.
            wc.Encoding = Encoding.UTF8;

            var res = await wc.UploadStringTaskAsync(url, "");
            ApprovalRequestResultDTO result = JsonConvert.DeserializeObject<ApprovalRequestResultDTO>(res);

            return new ApprovalRequestResult { AlreadyAuthenticated = result.AlreadyAuthenticated };
        }

        /// <summary>
        /// Performs a GET and, unlike the other session readers here, copies TechnicianFullName.
        /// TicketingInfo is not mapped.
        /// </summary>
        public static TechnicianModeSession GetById(string url, string authToken)
        {
            WebClient wc = new WebClient {
                Headers =
                {
                    { HttpRequestHeader.Authorization, authToken },
                    { HttpRequestHeader.ContentType, "application/json" },
                    { HttpRequestHeader.Accept, "application/json" },
                },
            };
            var res = wc.DownloadString(url);
            SessionDTO session = JsonConvert.DeserializeObject<SessionDTO>(res);

            return new TechnicianModeSession { 
                Id = session.Id, 
                State = session.State,
                TechnicianFullName = session.TechnicianFullName
            };
        }

        /// <summary>
        /// Performs a GET and maps TicketingInfo only when the reply carries it. TechnicianFullName
        /// is never copied.
        /// </summary>
        public static TechnicianModeSession GetLatestAuthenticated(string url, string authToken)
        {
            WebClient wc = new WebClient
            {
                Headers =
                {
                    { HttpRequestHeader.Authorization, authToken },
                    { HttpRequestHeader.ContentType, "application/json" },
                    { HttpRequestHeader.Accept, "application/json" },
                },
            };
            var res = wc.DownloadString(url);
            SessionDTO session = JsonConvert.DeserializeObject<SessionDTO>(res);

            // A reply without ticketingInfo returns a session whose TicketingInfo is null, so
            // callers must check for it before reading ticket fields.
            if (session.TicketingInfo != null) {
                return new TechnicianModeSession { 
                    Id = session.Id, 
                    State = session.State,
                    TicketingInfo = new QuaroMex.Entities.TicketingInfo
                    {
                        TicketId = session.TicketingInfo.TicketId,
                        TicketSubject = session.TicketingInfo.TicketSubject,
                        TicketGroupId = session.TicketingInfo.TicketGroupId,
                        TicketTypeId = session.TicketingInfo.TicketTypeId,
                        TicketStatusId = session.TicketingInfo.TicketStatusId,
                        TimeStart = session.TicketingInfo.TimeStart,
                        TimeEnd = session.TicketingInfo.TimeEnd,
                        TimeEntryNotes = session.TicketingInfo.TimeEntryNotes,
                    }
                };
            }

            return new TechnicianModeSession { 
                Id = session.Id, 
                State = session.State,
            };
        }

        /// <summary>
        /// Performs an asynchronous GET of the ticketing configuration. DisabledReason and the
        /// alias strings may be null when the service omits them.
        /// </summary>
        public static async Task<TicketingConfig> GetTicketingConfig(string url, string authToken)
        {
            WebClient wc = new WebClient
            {
                Headers =
                {
                    { HttpRequestHeader.Authorization, authToken },
                    { HttpRequestHeader.ContentType, "application/json" },
                    { HttpRequestHeader.Accept, "application/json" },
                },
            };
            var res = await wc.DownloadStringTaskAsync(url);
            var config = JsonConvert.DeserializeObject<TicketingConfigDTO>(res);

            return new TicketingConfig {
                Enabled = config.Enabled,
                DisabledReason = config.DisabledReason,
                HasTicketGroups = config.HasTicketGroups,
                TicketGroupAlias = config.TicketGroupAlias,
                TicketSubjectAlias = config.TicketSubjectAlias,
                DefaultTicketSubject = config.DefaultTicketSubject,
                IsStatusRequired = config.IsStatusRequired,
                CanFilterTicketsByCompany = config.CanFilterTicketsByCompany,
                IsContiguousTimeEnabled = config.IsContiguousTimeEnabled,
                IsTicketTypeEnabled = config.IsTicketTypeEnabled,
                IsTicketTypeRequired = config.IsTicketTypeRequired,
                HasAgreements = config.HasAgreements,
                IsAgreementRequired = config.IsAgreementRequired,
                HasTeams = config.HasTeams,
                IsTeamRequired = config.IsTeamRequired
            };
        }

        public static async Task<List<TicketGroup>> GetTicketGroups(string url, string authToken)
        {
            WebClient wc = new WebClient
            {
                Headers =
                {
                    { HttpRequestHeader.Authorization, authToken },
                    { HttpRequestHeader.ContentType, "application/json" },
                    { HttpRequestHeader.Accept, "application/json" },
                },
            };
            var res = await wc.DownloadStringTaskAsync(url);
            // The reply must be a JSON array. Elements are mapped in order, and an empty array
            // yields an empty list.
            List<TicketGroupDTO> ticketGroups = JsonConvert.DeserializeObject<List<TicketGroupDTO>>(res);
            List <TicketGroup> groups = new List<TicketGroup>();
            ticketGroups.ForEach(dto => {
                var group = new TicketGroup { 
                    Id = dto.Id,
                    Name = dto.Name
                };
                groups.Add(group);
            });

            return groups;
        }

        /// <summary>
        /// When ticketGroupId is given, the type list is limited to that group. Null requests the
        /// URL as passed.
        /// </summary>
        public static async Task<List<TicketType>> GetTicketTypes(string url, string authToken, string ticketGroupId = null)
        {
            WebClient wc = new WebClient();
            wc.Headers.Add(HttpRequestHeader.Authorization, authToken);
            wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            wc.Headers.Add(HttpRequestHeader.Accept, "application/json");

            // The id is appended verbatim as the only query parameter, so url must not already
            // contain a query string. For example, ".../types" with id "7" becomes
            // ".../types?ticketGroupId=7".
            if (ticketGroupId != null) {
                url = url + "?ticketGroupId=" + ticketGroupId;
            }

            var res = await wc.DownloadStringTaskAsync(url);
            List<TicketTypeDTO> ticketTypeDTOS = JsonConvert.DeserializeObject<List<TicketTypeDTO>>(res);
            List<TicketType> ticketTypes = new List<TicketType>();
            ticketTypeDTOS.ForEach(dto => {
                var ticketType = new TicketType {
                    Id = dto.Id,
                    Name = dto.Name
                };
                ticketTypes.Add(ticketType);
            });

            return ticketTypes;
        }

        /// <summary>
        /// Follows the same pattern as GetTicketTypes: an optional group filter in the query
        /// string, then a JSON array mapped in order to TicketStatus entries.
        /// </summary>
        public static async Task<List<TicketStatus>> GetTicketStatuses(string url, string authToken, string ticketGroupId = null)
        {
            WebClient wc = new WebClient();
            wc.Headers.Add(HttpRequestHeader.Authorization, authToken);
            wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            wc.Headers.Add(HttpRequestHeader.Accept, "application/json");

            // Null leaves the URL untouched. Otherwise "?ticketGroupId=" plus the raw id is
            // appended, as in GetTicketTypes.
            if (ticketGroupId != null) {
                url = url + "?ticketGroupId=" + ticketGroupId;
            }

            var res = await wc.DownloadStringTaskAsync(url);
            List<TicketStatusDTO> ticketStatusDTOs = JsonConvert.DeserializeObject<List<TicketStatusDTO>>(res);
            List<TicketStatus> ticketStatuses = new List<TicketStatus>();
            ticketStatusDTOs.ForEach(dto => {
                var ticketStatus = new TicketStatus { 
                    Id = dto.Id,
                    Name = dto.Name
                };
                ticketStatuses.Add(ticketStatus);
            });

            return ticketStatuses;
        }

        /// <summary>
        /// Fetches one time entry. Id, TicketId, TimeStart, TimeEnd and CreatedAt are copied,
        /// producing the TimeEntry that StartTime takes as lastTimeEntry.
        /// </summary>
        public static async Task<TimeEntry> GetLastTimeEntry(string url, string authToken)
        {
            WebClient wc = new WebClient
            {
                Headers =
                {
                    { HttpRequestHeader.Authorization, authToken },
                    { HttpRequestHeader.ContentType, "application/json" },
                    { HttpRequestHeader.Accept, "application/json" },
                },
            };
            
            var res = await wc.DownloadStringTaskAsync(url);
            TimeEntryDTO dto = JsonConvert.DeserializeObject<TimeEntryDTO>(res);

            return new TimeEntry {
                Id = dto.Id,
                TicketId = dto.TicketId,
                TimeStart = dto.TimeStart,
                TimeEnd = dto.TimeEnd,
                CreatedAt = dto.CreatedAt
            };
        }

        /// <summary>
        /// POSTs a JSON body describing the ticket to record time against, plus an optional
        /// description of the last affected time entry. It returns the session with its
        /// TicketingInfo as the service reports it afterwards. Every optional argument left null is
        /// still sent, as a JSON null.
        /// </summary>
        public static async Task<TechnicianModeSession> StartTime(string url, string authToken, string ticketGroupId = null, string ticketTypeId = null, 
            string ticketStatusId = null, string ticketId = null, string agreementId = null, string teamId = null, string ticketSubject = null, 
            TimeEntry lastTimeEntry = null, string timeEntryNotes = null)
        {
            WebClient wc = new WebClient();
            wc.Headers.Add(HttpRequestHeader.Authorization, authToken);
            wc.Headers.Add(HttpRequestHeader.Accept, "application/json");
            wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
            wc.Encoding = Encoding.UTF8;

            // The variable is declared dynamic so that it can hold either of the two anonymous
            // types built below, or stay null.
            dynamic lastAffectedTimeEntry = null;
            if (lastTimeEntry != null) {
                // The time strings are parsed into BigInteger so that Json.NET writes them as JSON
                // numbers, not quoted strings. For example, TimeStart "12345" is sent as 12345. A
                // null or non-numeric TimeStart or CreatedAt makes Parse throw before any request
                // is sent.
                lastAffectedTimeEntry = new {
                    id = lastTimeEntry.Id,
                    ticketId = lastTimeEntry.TicketId,
                    timeStart = System.Numerics.BigInteger.Parse(lastTimeEntry.TimeStart),
                    createdAt = System.Numerics.BigInteger.Parse(lastTimeEntry.CreatedAt)
                };

                // When TimeEnd is null, the object sent has no timeEnd key at all, rather than a
                // null one. Only an entry with an end value gets the five-key shape.
                if (lastTimeEntry.TimeEnd != null) {
                    lastAffectedTimeEntry = new {
                        id = lastTimeEntry.Id,
                        ticketId = lastTimeEntry.TicketId,
                        timeStart = System.Numerics.BigInteger.Parse(lastTimeEntry.TimeStart),
                        timeEnd = System.Numerics.BigInteger.Parse(lastTimeEntry.TimeEnd),
                        createdAt = System.Numerics.BigInteger.Parse(lastTimeEntry.CreatedAt)
                    };
                }
            }


            // The anonymous type's property names become the JSON keys exactly as written, in
            // camelCase. lastAffectedTimeEntry serializes as a nested object or as null.
            var payload = new {
                ticketGroupId,
                ticketTypeId,
                ticketStatusId,
                ticketId,
                agreementId,
                teamId,
                ticketSubject,
                lastAffectedTimeEntry,
                timeEntryNotes,
            };

            string tosend = JsonConvert.SerializeObject(payload);
            var res = await wc.UploadStringTaskAsync(url, tosend);
            SessionDTO session = JsonConvert.DeserializeObject<SessionDTO>(res);

            // The reply is expected to include ticketingInfo. Without it, the nested copy throws a
            // NullReferenceException, because this method has no null check like the one in
            // GetLatestAuthenticated.
            return new TechnicianModeSession { 
                Id = session.Id, 
                State = session.State,
                TicketingInfo = new QuaroMex.Entities.TicketingInfo
                {
                    TicketId = session.TicketingInfo.TicketId,
                    TicketSubject = session.TicketingInfo.TicketSubject,
                    TicketGroupId = session.TicketingInfo.TicketGroupId,
                    TicketTypeId = session.TicketingInfo.TicketTypeId,
                    TicketStatusId = session.TicketingInfo.TicketStatusId,
                    TimeStart = session.TicketingInfo.TimeStart,
                    TimeEnd = session.TicketingInfo.TimeEnd,
                    TimeEntryNotes = session.TicketingInfo.TimeEntryNotes,
                }
            };
        }

        /// <summary>
        /// POSTs only the status, subject and notes fields, each sent as JSON null when omitted. It
        /// returns the session with the same full TicketingInfo mapping as StartTime, which
        /// likewise expects ticketingInfo in the reply.
        /// </summary>
        public static async Task<TechnicianModeSession> StopTime(string url, string authToken, string ticketStatusId = null, string ticketSubject = null, 
            string timeEntryNotes = null)
        {
            WebClient wc = new WebClient();
            wc.Headers.Add(HttpRequestHeader.Authorization, authToken);
            wc.Headers.Add(HttpRequestHeader.Accept, "application/json");
            wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
            wc.Encoding = Encoding.UTF8;

            // Property names double as JSON keys, so the body looks like
            // {"ticketStatusId":…,"ticketSubject":…,"timeEntryNotes":…}.
            var payload = new {
                ticketStatusId,
                ticketSubject,
                timeEntryNotes,
            };

            string tosend = JsonConvert.SerializeObject(payload);
            var res = await wc.UploadStringTaskAsync(url, tosend);
            SessionDTO session = JsonConvert.DeserializeObject<SessionDTO>(res);

            return new TechnicianModeSession { 
                Id = session.Id, 
                State = session.State,
                TicketingInfo = new QuaroMex.Entities.TicketingInfo
                {
                    TicketId = session.TicketingInfo.TicketId,
                    TicketSubject = session.TicketingInfo.TicketSubject,
                    TicketGroupId = session.TicketingInfo.TicketGroupId,
                    TicketTypeId = session.TicketingInfo.TicketTypeId,
                    TicketStatusId = session.TicketingInfo.TicketStatusId,
                    TimeStart = session.TicketingInfo.TimeStart,
                    TimeEnd = session.TicketingInfo.TimeEnd,
                    TimeEntryNotes = session.TicketingInfo.TimeEntryNotes,
                }
            };
        }

        /// <summary>
        /// POSTs a note with its text and privacy flag. isPrivate serializes as a JSON true or
        /// false, and a null text is sent as null. The reply is mapped like StartTime's and also
        /// expects ticketingInfo to be present.
        /// </summary>
        public static async Task<TechnicianModeSession> CreateNote(string url, string authToken, string text, bool isPrivate)
        {
            WebClient wc = new WebClient();
            wc.Headers.Add(HttpRequestHeader.Authorization, authToken);
            wc.Headers.Add(HttpRequestHeader.Accept, "application/json");
            wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
            wc.Encoding = Encoding.UTF8;

            var payload = new {
                text,
                isPrivate,
            };

            string tosend = JsonConvert.SerializeObject(payload);
            var res = await wc.UploadStringTaskAsync(url, tosend);
            SessionDTO session = JsonConvert.DeserializeObject<SessionDTO>(res);

            return new TechnicianModeSession { 
                Id = session.Id, 
                State = session.State,
                TicketingInfo = new QuaroMex.Entities.TicketingInfo
                {
                    TicketId = session.TicketingInfo.TicketId,
                    TicketSubject = session.TicketingInfo.TicketSubject,
                    TicketGroupId = session.TicketingInfo.TicketGroupId,
                    TicketTypeId = session.TicketingInfo.TicketTypeId,
                    TicketStatusId = session.TicketingInfo.TicketStatusId,
                    TimeStart = session.TicketingInfo.TimeStart,
                    TimeEnd = session.TicketingInfo.TimeEnd,
                    TimeEntryNotes = session.TicketingInfo.TimeEntryNotes,
                }
            };
        }
    }
}
