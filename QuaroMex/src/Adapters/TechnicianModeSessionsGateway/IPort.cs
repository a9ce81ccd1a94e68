using QuaroMex.Entities;

namespace QuaroMex.Adapters.TechnicianModeSessionsGateway
{
    public interface IPort
    {
        TechnicianModeSession CreateFromOperatingSystemLogInRequest(Endpoint endpoint, string operatingSystemLogInRequestId);
        TechnicianModeSession GetById(string url);
    }
}
