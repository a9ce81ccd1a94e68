using System.Collections.Generic;

namespace QuaroMex.Adapters.LogonUi
{
    public interface IPort
    {
        Dictionary<string, string> GetLastLoggedOnUser();
        void SetLastLoggedOnUser(Dictionary<string, string> lastLoggedOnUser);
    }
}
