/*
 * Declares queries for whether any user session is active, the console session id, and a session's
 * user name.
 */
using System.DirectoryServices.AccountManagement;

namespace TalroNia.Adapters.SessionInfo {
    public interface IPort {
        bool HasAnyActiveUserSession();
        int? GetActiveConsoleSessionId();
        string GetSessionUserName(int sessionId);
    }
}
