/*
 * Talks to the agent update request REST API. Create posts the agent update id and current
 * version, then deserializes the returned request and remembers its id. UpdateStatus posts status
 * changes to a path built from that remembered id, so Create must run on the same instance first.
 * Both calls add the common headers with the stored token.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using QuaroMex.Lib;
using Lib = FenvoTo.Lib;

namespace FenvoTo.Adapters.AgentUpdateRequests
{
	class Rest : IStore
	{
		string apiBaseUrl;
		string authToken;
		/// <summary>
		/// Set by Create and placed in every status URL that UpdateStatus builds.
		/// </summary>
		string agentUpdateRequestId;

		public Rest(string apiBaseUrl, string authToken)
		{
			this.apiBaseUrl = apiBaseUrl;
			this.authToken = authToken;
		}

		public Lib.AgentUpdateRequests.Entity Create(string agentUpdateId, string currentVersion)
		{
			var payloadObject = new { agentUpdateId = agentUpdateId, currentVersion = currentVersion };
			var payload = JsonConvert.SerializeObject(payloadObject);

			var webClient = new WebClient();
			webClient.AddCommonHeaders(authToken);

			Lib.AgentUpdateRequests.Entity output = JsonConvert.DeserializeObject<Lib.AgentUpdateRequests.Entity>(webClient.UploadString(apiBaseUrl + "/api/agentUpdateRequests", payload));
			agentUpdateRequestId = output.Id;
			return output;
		}

		public void UpdateStatus(Lib.AgentUpdateRequests.Status status, string errorMessage = null)
		{
			var errorMessagePayloadObject = new { errorMessage = errorMessage };
			// With no error message the body is an empty JSON object, otherwise it is an object
			// with a single errorMessage field.
			string payload = errorMessage != null ? JsonConvert.SerializeObject(errorMessagePayloadObject) : JsonConvert.SerializeObject(new { });

			Dictionary<Lib.AgentUpdateRequests.Status, string> statuses = new Dictionary<Lib.AgentUpdateRequests.Status, string>();
			statuses.Add(Lib.AgentUpdateRequests.Status.DownloadStarted, "/downloadStarted");
			statuses.Add(Lib.AgentUpdateRequests.Status.DownloadFailed, "/downloadFailed");
			statuses.Add(Lib.AgentUpdateRequests.Status.VerificationFailed, "/verificationFailed");
			statuses.Add(Lib.AgentUpdateRequests.Status.Started, "/started");
			statuses.Add(Lib.AgentUpdateRequests.Status.Completed, "/completed");
			statuses.Add(Lib.AgentUpdateRequests.Status.Failed, "/failed");
			
			var webClient = new WebClient();
			webClient.AddCommonHeaders(authToken);
			string statusString;
			// For Completed the URL becomes apiBaseUrl + "/api/agentUpdateRequests/" + id +
			// "/completed". A status without an entry leaves statusString null, which adds
			// nothing, so the URL ends at the id.
			statuses.TryGetValue(status, out statusString);
			string url = apiBaseUrl + "/api/agentUpdateRequests/" + agentUpdateRequestId + statusString;
			webClient.UploadString(url, payload);
		}
	}
}
