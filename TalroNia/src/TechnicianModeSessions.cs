/*
 * Reaches technician-mode sessions on the server through a REST gateway built once in the
 * constructor. Both delegates read their endpoint from Core.GetCore().ApiEndpoint at call time,
 * and the gateway is given a function that reads the auth token from State, so a token stored
 * after construction is still used.
 */
using QuaroMex.Lib;
using System;

namespace TalroNia
{
    public class TechnicianModeSessions
    {
        public Func<string, QuaroMex.Entities.TechnicianModeSession> CreateFromOperatingSystemLogInRequest;
        public Func<string, QuaroMex.Entities.TechnicianModeSession> GetById;

        
        public TechnicianModeSessions()
        {
            {
                var webClient = new QuaroMex.Adapters.GatewayProtocol.WebClient();

                var gateway = new QuaroMex.Adapters.TechnicianModeSessionsGateway.REST(
                    () => Core.GetCore().State.GetAuthToken()
                    , webClient.Get
                    , webClient.Send
                );
                
                CreateFromOperatingSystemLogInRequest = operatingSystemLogInRequestId =>
                    gateway.CreateFromOperatingSystemLogInRequest(Core.GetCore().ApiEndpoint.API_CREATE_TECHNICIAN_MODE_SESSION_ENDPOINT, operatingSystemLogInRequestId);

                // The endpoint is built from the id on each call, so every id gets its own request
                // address.
                GetById = id =>
                    gateway.GetById(Core.GetCore().ApiEndpoint.API_GET_TECHNICIAN_MODE_SESSION_ENDPOINT(id));
                
            }
        }
    }
}
