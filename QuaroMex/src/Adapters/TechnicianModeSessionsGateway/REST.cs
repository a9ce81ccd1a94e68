/*
 * Adapts the technician-mode session API to the IPort contract: creating a session from an
 * operating-system log-in request id, and reading a session by URL. Each call takes a token from
 * the injected token function and goes through an injected transport delegate; the POST delegate
 * also receives the endpoint's version. Responses are read into TechnicianModeSessionDTO and
 * mapped to a TechnicianModeSession, with the optional ticketing block copied field by field.
 */
using QuaroMex.Entities;
using Newtonsoft.Json;
using System;

namespace QuaroMex.Adapters.TechnicianModeSessionsGateway
{
    public class REST : IPort
    {
        Func<string> GetAuthorizationToken;
        Func<string, string, string> GET;
        /// <summary>
        /// Takes token, URL, integer version and JSON body, in that order, and returns the response
        /// body.
        /// </summary>
        Func<string, string, int, string, string> POST;

        public REST(
            Func<string> _getAuthorizationToken,
            Func<string, string, string> _get,
            Func<string, string, int, string, string> _post
        )
        {
            GetAuthorizationToken = _getAuthorizationToken;
            GET = _get;
            POST = _post;
        }

        /// <summary>
        /// A missing ticketingInfo leaves TicketingInfo null on the entity; otherwise all eight
        /// ticketing fields are copied as strings, times included, with no parsing.
        /// </summary>
        TechnicianModeSession MapEntity(TechnicianModeSessionDTO dto)
        {
            TicketingInfo ticketingInfo = null;

            if (dto.TicketingInfo != null)
            {
                ticketingInfo = new TicketingInfo
                {
                    TicketId = dto.TicketingInfo.TicketId,
                    TicketSubject = dto.TicketingInfo.TicketSubject,
                    TicketGroupId = dto.TicketingInfo.TicketGroupId,
                    TicketTypeId = dto.TicketingInfo.TicketTypeId,
                    TicketStatusId = dto.TicketingInfo.TicketStatusId,
                    TimeStart = dto.TicketingInfo.TimeStart,
                    TimeEnd = dto.TicketingInfo.TimeEnd,
                    TimeEntryNotes = dto.TicketingInfo.TimeEntryNotes
                };
            }

            return new TechnicianModeSession()
            {
                Id = dto.Id,
                State = dto.State,
                TicketingInfo = ticketingInfo,
                TechnicianFullName = dto.TechnicianFullName
            };
        }

       public TechnicianModeSession CreateFromOperatingSystemLogInRequest(Endpoint endpoint, string operatingSystemLogInRequestId)
        {
            // E.g. an id of "42" serializes to {"operatingSystemLogInRequestId":"42"}.
            var body = new
            {
                operatingSystemLogInRequestId = operatingSystemLogInRequestId
            };

            var jsonData = JsonConvert.SerializeObject(body);

            var jsonString = POST(GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version, jsonData);

            // The response is expected to describe the created session in the same shape GetById
            // reads.
            var dto = JsonConvert.DeserializeObject<TechnicianModeSessionDTO>(jsonString);

            return MapEntity(dto);
        }

        public TechnicianModeSession GetById(string url)
        {
            var jsonString = GET(GetAuthorizationToken(), url);

            var dto = JsonConvert.DeserializeObject<TechnicianModeSessionDTO>(jsonString);

            // A response body of null deserializes to null, which is passed on as a null session
            // instead of being mapped.
            if (dto != null)
                return MapEntity(dto);

            return null;
        }

        class TechnicianModeSessionDTO
        {
            [JsonProperty("id")]
            public string Id { get; set; }
            [JsonProperty("state")]
            public string State { get; set; }
            /// <summary>
            /// With NullValueHandling.Ignore, an explicit JSON null leaves the property at its
            /// default of null, so MapEntity's null check covers both absent and null ticketing
            /// info.
            /// </summary>
            [JsonProperty("ticketingInfo", NullValueHandling = NullValueHandling.Ignore)]
            public TicketingInfoDTO TicketingInfo { get; set; }
            [JsonProperty("technicianFullName", NullValueHandling = NullValueHandling.Ignore)]
            public string TechnicianFullName { get; set; }
        }

        /// <summary>
        /// Public, unlike the session DTO it is nested beside; every field is kept as a string.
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
    }
}
