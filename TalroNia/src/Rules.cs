/*
 * Fetches check-in rules over REST through one gateway built at construction. The gateway gets a
 * token callback, so the auth token is read from state whenever the gateway asks for it instead of
 * being fixed at construction.
 */
using QuaroMex.Entities;
using System;
using System.Collections.Generic;

namespace TalroNia
{
    public class Rules
    {
        public Func<List<Rule>> GetAll;

        public Rules()
        {
            var webClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();

            var gateway = new Adapters.RulesGateway.REST(
                () => Core.GetCore().State.GetAuthToken(),
                webClient.Get,
                webClient.Send);

            GetAll = () => gateway.GetAll(Core.GetCore().ApiEndpoint.API_CHECKIN_RULES_ENDPOINT);
        }
    }
}
