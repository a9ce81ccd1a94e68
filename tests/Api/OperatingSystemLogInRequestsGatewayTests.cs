using Newtonsoft.Json.Linq;
using QuaroMex.Adapters.GatewayProtocol;
using QuaroMex.Adapters.OperatingSystemLogInRequestsGateway;
using QuaroMex.Entities;
using Security.Tests.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HttpStatusCode = System.Net.HttpStatusCode;
using HttpWebResponse = System.Net.HttpWebResponse;
using WebException = System.Net.WebException;
using Xunit;

namespace Security.Tests.Api
{
    /// <summary>
    /// The OS log-in request gateway joined to GatewayProtocol.WebClient and ApiEndpoint the way
    /// 001/003/009 join them, against the stand-in API server.
    /// </summary>
    public class OperatingSystemLogInRequestsGatewayTests : IClassFixture<ApiServerFixture>
    {
        readonly ApiServerFixture api;
        readonly ApiEndpoint endpoint = new ApiEndpoint();
        readonly WebClient web = new WebClient();
        readonly REST gateway;
        readonly string token = "agent-token-" + Guid.NewGuid().ToString("N");

        public OperatingSystemLogInRequestsGatewayTests(ApiServerFixture api)
        {
            this.api = api;
            gateway = new REST(() => token, web.Get, web.Get, web.Send, web.Send, web.Patch);
        }

        OperatingSystemLogInRequest Create() => gateway.Create(
            endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_CREATE_ENDPOINT(),
            new List<string> { "Administrators" },
            () => new List<string>(), () => new List<string>(), () => null, () => null, () => null,
            false,
            _ => { });

        [Fact]
        public void Create_get_approve_then_get_authenticated()
        {
            var created = Create();
            Assert.Equal("pending", created.State);
            Assert.False(created.Expired);
            Assert.Equal(new[] { "Administrators" }, created.Data.SelectedLocalGroups);
            Assert.Equal(OperatingSystemLogInType.Local, created.Data.LogInType);

            var fetched = gateway.GetById(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(created.Id));
            Assert.Equal(created.Id, fetched.Id);
            Assert.Equal("pending", fetched.State);
            Assert.False(gateway.RequestApproval(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_REQUEST_APPROVAL_ENDPOINT(created.Id)).AlreadyAuthenticated);

            api.Post("/stub/requests/" + created.Id + "/approve", new { username = "tech1" });

            var authenticated = gateway.GetById(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(created.Id));
            Assert.Equal("authenticated", authenticated.State);
            Assert.Equal("tech1", authenticated.Data.Username);
            Assert.True(authenticated.Data.IssuedAt > 0);
            Assert.True(gateway.RequestApproval(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_REQUEST_APPROVAL_ENDPOINT(created.Id)).AlreadyAuthenticated);

            // The raw token is the whole Authorization value, with the client headers beside it.
            var calls = api.Get("/stub/calls").Where(c => (string)c["authorization"] == token).ToList();
            Assert.Equal(5, calls.Count);
            Assert.All(calls, c => Assert.Equal("windows-agent", (string)c["clientName"]));
        }

        [Fact]
        public async Task Error_answers_surface_as_WebException_from_the_gateway()
        {
            var missing = Assert.Throws<WebException>(() =>
                gateway.GetById(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT("no-such-request")));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);

            // A denied request can no longer be withdrawn: the server answers 409.
            var created = Create();
            api.Post("/stub/requests/" + created.Id + "/deny");
            Assert.Equal("denied", gateway.GetById(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(created.Id)).State);
            var conflict = Assert.Throws<WebException>(() =>
                gateway.Withdraw(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_WITHDRAW_ENDPOINT(created.Id)));
            Assert.Equal(HttpStatusCode.Conflict, ((HttpWebResponse)conflict.Response).StatusCode);

            // The PATCH path fails as a faulted task.
            var failed = await Assert.ThrowsAsync<WebException>(() =>
                gateway.NotifyRequestFailed(endpoint.API_OPERATING_SYSTEM_LOG_IN_REQUEST_FAILED(created.Id)));
            Assert.Equal(HttpStatusCode.Conflict, ((HttpWebResponse)failed.Response).StatusCode);
        }

        [Fact]
        public async Task Domain_request_is_listed_for_its_controller_then_marked_processed()
        {
            var controllerGuid = Guid.NewGuid().ToString();
            var body = new JObject
            {
                ["selectedLocalGroups"] = new JArray("Administrators"), ["domainName"] = "corp.example",
                ["domainControllerGuid"] = controllerGuid, ["domainGuid"] = Guid.NewGuid().ToString(),
                ["selectedDomainGroups"] = new JArray("Domain Admins"), ["selectedOrganizationalUnit"] = new JArray("OU=Tech")
            };
            var id = (string)JObject.Parse(web.Send(token, endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_CREATE_ENDPOINT(), body.ToString()))["operatingSystemLogInRequest"]["id"];
            api.Post("/stub/requests/" + id + "/approve", new { selectedOrganizationalUnit = "OU=Tech" });

            Assert.Empty(gateway.GetAllAuthenticatedProcessingRequests(endpoint.API_OPERATING_SYSTEM_LOG_IN_REQUESTS_GET_ALL_AUTHENTICATED_PROCESSING_REQUESTS, Guid.NewGuid().ToString()));
            var listed = Assert.Single(gateway.GetAllAuthenticatedProcessingRequests(endpoint.API_OPERATING_SYSTEM_LOG_IN_REQUESTS_GET_ALL_AUTHENTICATED_PROCESSING_REQUESTS, controllerGuid));
            Assert.Equal(id, listed.Id);
            Assert.Equal(OperatingSystemLogInType.Domain, listed.Data.LogInType);
            Assert.Equal("OU=Tech", listed.Data.SelectedOrganizationalUnit);
            Assert.Equal(new[] { "Domain Admins" }, listed.Data.SelectedDomainGroups);

            await gateway.NotifyRequestProcessed(endpoint.API_OPERATING_SYSTEM_LOG_IN_REQUEST_AUTHENTICATED_PROCESSED(id), "{\"encryptedPayload\":\"abc\"}");

            var processed = gateway.GetById(endpoint.API_OPERATING_SYSTEM_LOGIN_REQUESTS_GET_BY_ID_ENDPOINT(id));
            Assert.Equal("authenticatedProcessed", processed.State);
            Assert.Equal("abc", processed.Data.EncryptedPayload);
            Assert.Empty(gateway.GetAllAuthenticatedProcessingRequests(endpoint.API_OPERATING_SYSTEM_LOG_IN_REQUESTS_GET_ALL_AUTHENTICATED_PROCESSING_REQUESTS, controllerGuid));
        }
    }
}
