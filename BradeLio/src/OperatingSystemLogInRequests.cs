/*
 * Fetches one operating-system login request by id through a REST gateway built once per instance
 * over a web client. The gateway gets a callback that reads the auth token from core state each
 * time it is invoked. GetById builds the request URL for the id from the core's API endpoint table
 * before calling the gateway.
 */
using QuaroMex.Entities;
using System;

namespace BradeLio
{
    public class OperatingSystemLogInRequests
    {
        public Func<string, OperatingSystemLogInRequest> GetById;

        public OperatingSystemLogInRequests()
        {
            QuaroMex.Adapters.GatewayProtocol.WebClient wsClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();

            QuaroMex.Adapters.OperatingSystemLogInRequestsGateway.REST gateway = new QuaroMex.Adapters.OperatingSystemLogInRequestsGateway.REST(
                () => Core.GetCore().State.GetAuthToken(),
                wsClient.Get,
                wsClient.Get,
                wsClient.Send,
                wsClient.Send,
                wsClient.Patch
            );

            GetById = (id) => gateway.GetById(Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(id));
        }
    }
}
