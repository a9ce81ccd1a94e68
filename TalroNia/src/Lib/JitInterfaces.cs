/*
 * Declares two contracts: a store that maps a user SID to a list of group SIDs, and a disposable
 * logon preparer with Start for an attempt Guid and Prepare with authentication and a cancellation
 * token.
 */
using QuaroMex.Entities;
using System.Collections.Generic;

namespace TalroNia.Lib {
    public interface IJitGroupStripRecords {
        List<string> Sids();
        List<string> Get(string userSid);
        void Set(string userSid, List<string> groupSids);
        void Delete(string userSid);
    }

    public interface IJitLogonPreparation : System.IDisposable {
        JitLogonStart Start(System.Guid attemptId);
        JitLogonCredential Prepare(JitLogonAuthentication authentication, System.Threading.CancellationToken cancellation);
    }
}
