/*
 * Maps the JSON fields of an agent update: its id, version, installer download URL and expected
 * payload hash.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenvoTo.Lib.AgentUpdates
{
	class Entity
	{
		[JsonProperty("id")]
		public string Id;

		[JsonProperty("version")]
		public string Version;

		[JsonProperty("payloadUrl")]
		public string PayloadURL;

		[JsonProperty("payloadHash")]
		public string PayloadHash;
	}
}
