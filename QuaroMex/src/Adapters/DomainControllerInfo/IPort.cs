using System.Collections.Generic;

namespace QuaroMex.Adapters.DomainControllerInfo
{
    /// <summary>
    /// Directory details of the computer's domain. "Connected" is the domain controller this
    /// computer binds to; "Local" is this computer acting as a domain controller.
    /// </summary>
    public interface IPort
    {
        List<string> GetAllDomainGroups();
        List<string> GetAllOrganizationalUnits();
        string GetConnectedDomainControllerGuid();
        string GetDomainName();
        string GetDomainGuid();
        string GetLocalDomainControllerGuid();
        string GetLocalDomainName();
        string GetLocalDomainGuid();
        bool? GetLocalDomainControllerIsWriteable();
    }
}
