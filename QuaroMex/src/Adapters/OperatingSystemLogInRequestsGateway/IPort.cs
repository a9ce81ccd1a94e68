using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroMex.Adapters.OperatingSystemLogInRequestsGateway
{
    public interface IPort
    {
        void BypassTechnicianModeSession(string endpointUrl);
        OperatingSystemLogInRequest Create(string endpointUrl, List<string> localGroups, Func<List<string>> GetAllDomainGroups, Func<List<string>> GetAllOrganizationalUnits, Func<string> GetDomainControllerGuid, Func<string> GetDomainControllerName, Func<string> GetDomainGuid, bool isDomainLogInEnabled, Action<string> WriteLineLog);
        List<OperatingSystemLogInRequest> GetAllAuthenticatedProcessingRequests(Endpoint endpoint, string domainControllerGuid);
        OperatingSystemLogInRequest GetById(string endpointUrl);
        OperatingSystemLogInApprovalRequestResult RequestApproval(string endpointUrl);
        void Withdraw(string endpointUrl);
        Task NotifyRequestProcessed(Endpoint endpoint, string jsonData);
        Task NotifyRequestFailed(Endpoint endpoint);
    }
}
