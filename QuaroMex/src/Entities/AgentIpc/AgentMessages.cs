/*
 * Envelope types for agent IPC. Payloads stay raw JSON tokens, so each operation converts them to
 * its own type.
 */
using Newtonsoft.Json.Linq;

namespace QuaroMex.Entities.AgentIpc
{
    public sealed class AgentRequest
    {
        public string Operation { get; set; }
        public JToken Payload { get; set; }
    }

    public sealed class AgentResponse
    {
        public AgentResponseError Error { get; set; }
        public JToken Payload { get; set; }
    }
}
