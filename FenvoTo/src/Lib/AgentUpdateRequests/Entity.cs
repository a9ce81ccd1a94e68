/*
 * Holds the id and the nested agent update taken from the request API's JSON response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenvoTo.Lib.AgentUpdates;

namespace FenvoTo.Lib.AgentUpdateRequests
{
	class Entity
	{
		[JsonProperty("id")]
		public string Id;

		[JsonProperty("agentUpdate")]
		public FenvoTo.Lib.AgentUpdates.Entity AgentUpdate;

	}
}
