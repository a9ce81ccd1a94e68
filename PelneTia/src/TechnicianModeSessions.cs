using QuaroMex.Entities;
using PelneTia.Lib.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelneTia
{
    /// <summary>
    /// Wraps the session endpoints on the helpdesk API. Every call except Create and GetById uses
    /// the session id stored by SetSessionId, so that id must be bound first.
    /// </summary>
    public class TechnicianModeSessions
    {
        private readonly Func<string> getAuthToken;
        private readonly ApiEndpoint apiEndpoint;
        private readonly Adapters.TechnicianModeSessionsGateway.REST gateway;
        private readonly QuaroMex.Adapters.TechnicianModeSessionsGateway.REST commonGateway;
        /// <summary>
        /// Stays null until SetSessionId is called. Only GetTicketingConfig checks for that; the
        /// other calls build their URI with whatever value is current.
        /// </summary>
        private string sessionId;

        public TechnicianModeSessions(
            Func<string> getAuthToken,
            ApiEndpoint apiEndpoint,
            Adapters.TechnicianModeSessionsGateway.REST gateway,
            QuaroMex.Adapters.TechnicianModeSessionsGateway.REST commonGateway )
        {
            this.getAuthToken = getAuthToken;
            this.apiEndpoint = apiEndpoint;
            this.gateway = gateway;
            this.commonGateway = commonGateway;
        }

        /// <summary>
        /// Overwrites the id without validation; callers such as BindOverlaySessionId filter out
        /// blank ids before calling.
        /// </summary>
        public void SetSessionId( string id )
        {
            this.sessionId = id;
        }

        public TechnicianModeSession Create()
        {
            var uri = apiEndpoint.API_CREATE_TECHNICIAN_MODE_SESSION_ENDPOINT;
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.Create( uri, token );
        }

        public Task<List<TicketAgreement>> GetAgreements()
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_AGREEMENTS_ENDPOINT( sessionId );
            // The agreements, teams and tickets calls go through the gateway and send no auth
            // token from this class, unlike the Lib.TechnicianModeSessions calls.
            return gateway.GetAgreements( uri );
        }

        public TechnicianModeSession GetById( string id )
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_ENDPOINT( id );
            return commonGateway.GetById( uri );
        }

        public Task<ApprovalRequestResult> RequestApproval()
        {
            var uri = apiEndpoint.API_TECHNICIAN_MODE_SESSION_REQUEST_APPROVAL_ENDPOINT( sessionId );
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.RequestApproval( uri, token );
        }

        public Task<List<TicketTeam>> GetTeams( string ticketGroupId )
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_TEAMS_ENDPOINT( sessionId );
            return this.gateway.GetTeams( uri, ticketGroupId );
        }

        /// <summary>
        /// With no bound session id, this returns a disabled config without a network call, so
        /// ticketing stays off until a session is bound.
        /// </summary>
        public async Task<TicketingConfig> GetTicketingConfig()
        {
            if( this.sessionId == null )
            {
                return new TicketingConfig
                {
                    Enabled = false
                };
            }
            else
            {
                var uri = this.apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_TICKETING_CONFIG_ENDPOINT( this.sessionId );
                var token = this.getAuthToken();
                return await Lib.TechnicianModeSessions.GetTicketingConfig( uri, token );
            }
        }

        public Task<List<TicketGroup>> GetTicketGroups()
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_TICKET_GROUPS_ENDPOINT( sessionId );
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.GetTicketGroups( uri, token );
        }

        /// <summary>
        /// skip is the offset passed to the paged tickets request.
        /// </summary>
        public Task<TicketsPaginationResponse> GetTickets( string ticketGroupId, bool showTicketsForAllCompanies, int skip )
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_TICKETS_ENDPOINT( sessionId );
            return gateway.GetTickets( uri, showTicketsForAllCompanies, skip, ticketGroupId );
        }

        public Task<List<TicketType>> GetTicketTypes( string ticketGroupId )
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_TICKET_TYPES_ENDPOINT( sessionId );
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.GetTicketTypes( uri, token, ticketGroupId );
        }

        public Task<List<TicketStatus>> GetTicketStatuses( string ticketGroupId )
        {
            var uri = this.apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_TICKET_STATUSES_ENDPOINT( this.sessionId );
            var token = this.getAuthToken();
            return Lib.TechnicianModeSessions.GetTicketStatuses( uri, token, ticketGroupId );
        }

        public Task<TimeEntry> GetLastTimeEntry()
        {
            var uri = apiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_LAST_TIME_ENTRY_ENDPOINT( sessionId );
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.GetLastTimeEntry( uri, token );
        }

        /// <summary>
        /// Starts a time entry on the bound session, passing the last time entry and notes as well;
        /// the updated session is returned.
        /// </summary>
        public Task<TechnicianModeSession> StartTime(
            string ticketGroupId,
            string ticketTypeId,
            string ticketStatusId,
            string ticketId,
            string agreementId,
            string teamId,
            string ticketSubject,
            TimeEntry lastTimeEntry,
            string timeEntryNotes )
        {
            var uri = this.apiEndpoint.API_TECHNICIAN_MODE_SESSION_START_TIME_ENDPOINT( this.sessionId );
            var token = this.getAuthToken();
            return Lib.TechnicianModeSessions.StartTime(
                uri,
                token,
                ticketGroupId,
                ticketTypeId,
                ticketStatusId,
                ticketId,
                agreementId,
                teamId,
                ticketSubject,
                lastTimeEntry,
                timeEntryNotes );
        }

        public Task<TechnicianModeSession> StopTime( string ticketStatusId, string ticketSubject, string timeEntryNotes )
        {
            var uri = apiEndpoint.API_TECHNICIAN_MODE_SESSION_STOP_TIME_ENDPOINT( sessionId );
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.StopTime( uri, token, ticketStatusId, ticketSubject, timeEntryNotes );
        }

        public Task<TechnicianModeSession> CreateNote( string text, bool isPrivate )
        {
            var uri = apiEndpoint.API_TECHNICIAN_MODE_SESSION_CREATE_NOTE_ENDPOINT( sessionId );
            var token = getAuthToken();
            return Lib.TechnicianModeSessions.CreateNote( uri, token, text, isPrivate );
        }
    }
}
