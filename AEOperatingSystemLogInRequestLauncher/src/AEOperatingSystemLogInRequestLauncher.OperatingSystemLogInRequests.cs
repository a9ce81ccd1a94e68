/*
 * Client for the server's operating-system login-request API: create, fetch by id, ask for
 * approval and withdraw. One WebClient and one REST gateway are built in the constructor and
 * shared by all four delegates, and each call resolves its URL from Core's ApiEndpoint when
 * invoked.
 */
using System;
using System.Collections.Generic;
using QuaroMex.Adapters.GatewayProtocol;
using QuaroMex.Adapters.OperatingSystemLogInRequestsGateway;
using QuaroMex.Entities;

namespace AEOperatingSystemLogInRequestLauncher
{
    public class OperatingSystemLogInRequests
    {
        public Func<List<string>, bool, Action<string>, OperatingSystemLogInRequest> Create;
        public Func<string, OperatingSystemLogInRequest> GetById;
        public Func<string, OperatingSystemLogInApprovalRequestResult> RequestApproval;
        public Action<string> Withdraw;

        public OperatingSystemLogInRequests() {
            {
                var webClient = new WebClient();

                // The token lambda reads State on each gateway request, so a renewed token is
                // used; Get and Send are each passed twice as method groups, bound to whatever
                // delegate type REST declares for each slot.
                var gateway = new REST(
                    () => Core.GetCore().State.GetAuthToken(), 
                    webClient.Get, 
                    webClient.Get, 
                    webClient.Send, 
                    webClient.Send,
                    webClient.Patch);

                // Domain data is passed as DomainControllerInfo delegates rather than results, so
                // the LDAP queries run only if the gateway invokes them.
                Create = (localGroups, isDomainLogInEnabled, WriteLineLog) => gateway.Create(
                    Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_CREATE_ENDPOINT(),
                    localGroups,
                    Core.GetCore().DomainControllerInfo.GetAllDomainGroups,
                    Core.GetCore().DomainControllerInfo.GetAllOrganizationalUnits,
                    Core.GetCore().DomainControllerInfo.GetDomainControllerGuid,
                    Core.GetCore().DomainControllerInfo.GetDomainControllerName,
                    Core.GetCore().DomainControllerInfo.GetDomainGuid,
                    isDomainLogInEnabled,
                    WriteLineLog);

                // The id serves only to build the endpoint URL; the gateway receives nothing else.
                GetById = id =>
                    gateway.GetById(
                        Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(id));

                RequestApproval = id =>
                    gateway.RequestApproval(
                        Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_REQUEST_APPROVAL_ENDPOINT(id));

                Withdraw = id =>
                    gateway.Withdraw(
                        Core.GetCore().ApiEndpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_WITHDRAW_ENDPOINT(id));
            }
        }
    }
}
