using QuaroMex.Entities;
using System.Collections.Generic;

namespace QuaroMex.Adapters.AutoBlockerGateway
{
    public interface IPort
    {
        List<string> GetAutoBlockerProcessesToMonitor(string endpointUrl);
        List<AutoBlockerRule> GetRules(Endpoint endpoint);
        string SendEvent(string endpointUrl, string data);
    }
}
