using System.Net;

namespace QuaroMex.Adapters.Credentials
{
    public interface IPort
    {
        bool Save(string target, string name, string password);
        NetworkCredential GetCredentials(string target);
    }
}
