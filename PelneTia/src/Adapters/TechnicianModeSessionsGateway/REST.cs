using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuaroMex.Entities;
using PelneTia.Lib.Common;

namespace PelneTia.Adapters.TechnicianModeSessionsGateway
{
	/// <summary>
	/// Ticket, agreement and team lookups of a technician-mode session. Each call fetches a token
	/// just before its request; the tickets call also sends the endpoint's version.
	/// </summary>
	public class REST : IPort
	{
		Func<string> GetAuthorizationToken;
		Func<string, string, NameValueCollection, Task<string>> GET;
		Func<string, string, int, NameValueCollection, Task<string>> GET_VERSIONED;

		public REST(
			Func<string> _getAuthorizationToken,
			Func<string, string, NameValueCollection, Task<string>> _get,
			Func<string, string, int, NameValueCollection, Task<string>> _getVersioned)
		{
			GetAuthorizationToken = _getAuthorizationToken;
			GET = _get;
			GET_VERSIONED = _getVersioned;
		}

		public async Task<TicketsPaginationResponse> GetTickets(Endpoint endpoint, bool showTicketsForAllCompanies, int skip, string ticketGroupId = null)
		{
			var query = new NameValueCollection
			{
				{ "skip", skip.ToString() },
				{ "showTicketsForAllCompanies", showTicketsForAllCompanies ? "true" : "false" }
			};
			if (ticketGroupId != null)
				query.Add("ticketGroupId", ticketGroupId);

			var jsonString = await GET_VERSIONED(GetAuthorizationToken(), endpoint.ResourceUrl, endpoint.Version, query);
			var dto = JsonConvert.DeserializeObject<TicketsPageDTO>(jsonString);

			return new TicketsPaginationResponse
			{
				Tickets = dto.Tickets.Select(t => new Ticket
				{
					Id = t.Id,
					DisplayId = t.DisplayId,
					Title = t.Title,
					ContactName = t.ContactName,
					OwnerName = t.OwnerName,
					CreatedAt = t.CreatedAt
				}).ToList(),
				TotalCount = dto.TotalCount
			};
		}

		public async Task<List<TicketAgreement>> GetAgreements(string url)
		{
			var jsonString = await GET(GetAuthorizationToken(), url, null);
			return JsonConvert.DeserializeObject<List<NamedItemDTO>>(jsonString)
				.Select(a => new TicketAgreement { Id = a.Id, Name = a.Name }).ToList();
		}

		public async Task<List<TicketTeam>> GetTeams(string url, string ticketGroupId)
		{
			NameValueCollection query = null;
			if (ticketGroupId != null)
				query = new NameValueCollection { { "ticketGroupId", ticketGroupId } };

			var jsonString = await GET(GetAuthorizationToken(), url, query);
			return JsonConvert.DeserializeObject<List<NamedItemDTO>>(jsonString)
				.Select(t => new TicketTeam { Id = t.Id, Name = t.Name }).ToList();
		}

		class TicketsPageDTO
		{
			[JsonProperty("tickets")]
			public List<Lib.TechnicianModeSessions.TicketDTO> Tickets { get; set; }
			[JsonProperty("totalCount")]
			public int TotalCount { get; set; }
		}

		class NamedItemDTO
		{
			[JsonProperty("id")]
			public string Id { get; set; }
			[JsonProperty("name")]
			public string Name { get; set; }
		}
	}
}
