using System;
using QuaroMex.Entities;
using QuaroMex.Lib;
using RalraRio.Adapters.FilterDriver;
using Newtonsoft.Json;

namespace RalraRio
{
    /// <summary>
    /// Holds the callback the host agent supplies for reporting events to the management server.
    /// </summary>
    public class AutoBlockerGateway
    {
        /// <summary>
        /// Takes a serialized event and returns the reply text; null until the host assigns it, so
        /// callers must check before invoking.
        /// </summary>
        public Func<string, string> SendEvent;

        /// <summary>
        /// Events are posted through the REST gateway to the AutoBlocker events address. Core is
        /// read inside the lambda, so only after the singleton exists.
        /// </summary>
        public AutoBlockerGateway()
        {
            var webClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();
            QuaroMex.Adapters.AutoBlockerGateway.IPort gateway = new QuaroMex.Adapters.AutoBlockerGateway.REST(
                () => Core.GetCore().State.GetAuthToken(), webClient.Get, webClient.Get, webClient.Send);
            SendEvent = data => Lib.AutoBlockerGateway.SendEvent(gateway.SendEvent, Core.GetCore().ApiEndpoint.API_AUTO_BLOCKER_EVENTS_ENDPOINT, data);
        }
    }
}
