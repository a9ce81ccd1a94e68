/*
 * Asynchronous contract for fetching tickets in pages, plus agreements and teams, from remote
 * sources.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaroMex.Entities;
using PelneTia.Lib.Common;

namespace PelneTia.Adapters.TechnicianModeSessionsGateway
{
	interface IPort
	{
		/// <summary>
		/// skip offsets the page; ticketGroupId may be omitted, in which case it is null.
		/// </summary>
		Task<TicketsPaginationResponse> GetTickets(Endpoint endpoint, bool showTicketsForAllCompanies, int skip, string ticketGroupId = null);
		Task<List<TicketAgreement>> GetAgreements(string url);
		Task<List<TicketTeam>> GetTeams(string url, string ticketGroupId);
	}
}
