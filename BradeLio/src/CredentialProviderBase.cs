/*
 * Implements the COM credential provider interfaces on top of a CredentialView that a subclass
 * builds in Initialize. SetUsageScenario stores the view and the scenario, and the later field and
 * credential queries read them. GetCredentialCount and GetCredentialAt change their answers for
 * CredUI and for logon auto logon, based on two virtual flags. Advise stores the events sink and
 * its context under eventsSync, so RaiseCredentialsChanged gets a matching pair even when a
 * session calls it from a background task. UnAdvise clears the sink and, outside CredUI, lowers
 * the failed-load counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BradeLio.Interop;
using QuaroMex;
using QuaroMex.Adapters.Logging;
using QuaroMex.Entities;
using QuaroMex.Lib;

namespace BradeLio
{
    public abstract class CredentialProviderBase : ICredentialProvider, ICredentialProviderSetUserArray
    {
        /// <summary>
        /// This is not set here. A subclass must assign it before the host calls in, because every
        /// method below logs through it; Program does this in its constructor.
        /// </summary>
        protected Core core;
        /// <summary>
        /// Guards events and adviseContext together, so a reader never pairs one Advise's sink with
        /// another Advise's context.
        /// </summary>
        private readonly object eventsSync = new object();
        private ICredentialProviderEvents events;
        private nuint adviseContext;

        protected CredentialProviderBase()
        {
        }

        protected abstract CredentialView Initialize(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags);
        private CredentialView view;
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage;
        private List<ICredentialProviderUser> providerUsers;

        /// <summary>
        /// Null unless a subclass overrides it; Program returns its current session.
        /// </summary>
        internal virtual JitLogonSession JitLogon => null;

        /// <summary>
        /// Both flags default to false. A subclass that leaves them alone never auto-submits in
        /// CredUI and never auto logs on at logon.
        /// </summary>
        protected virtual bool ShouldAutoSubmitCredential => false;
        protected virtual bool ShouldAutoLogonDefaultCredential => false;

        public virtual bool TrySerializeUacElevationCredential(Func<UacElevationApprovedCredential, bool> pack) => false;

        /// <summary>
        /// Must be called before the field and credential queries, since they all read view. An
        /// inactive view answers E_NOTIMPL, so the provider stays out of that scenario.
        /// </summary>
        public virtual int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            view = Initialize(cpus, dwFlags);

            usage = cpus;

            return (view.Active ? HRESULT.S_OK : HRESULT.E_NOTIMPL);
        }

        /// <summary>
        /// Only logs the authentication package id and accepts. The serialization itself is not
        /// kept.
        /// </summary>
        public virtual int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            core.CredentialProviderLog.WriteLine("Method called: \"SetSerialization\"");
            core.CredentialProviderLog.WriteLine(string.Format("Authentication Package ID: {0}", pcpcs.ulAuthenticationPackage));

            return HRESULT.S_OK;
        }

        public virtual int Advise(ICredentialProviderEvents pcpe, nuint upAdviseContext)
        {
            core.CredentialProviderLog.WriteTitleLine("Method called on Credential Provider: \"Advise\"");
            core.CredentialProviderLog.WriteLine(string.Format("upAdviseContext: {0}", upAdviseContext));
            lock (eventsSync)
            {
                events = pcpe;
                adviseContext = upAdviseContext;
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Copies the sink and context under the lock, then calls the host outside it, so a slow or
        /// re-entrant CredentialsChanged does not hold eventsSync. It returns true only when a sink
        /// exists and the call returns a success HRESULT (zero or above). Exceptions are logged and
        /// reported as false.
        /// </summary>
        protected bool RaiseCredentialsChanged()
        {
            ICredentialProviderEvents current;
            nuint context;
            lock (eventsSync)
            {
                current = events;
                context = adviseContext;
            }
            try { return current != null && current.CredentialsChanged(context) >= 0; }
            catch (Exception e)
            {
                core.CredentialProviderLog.WriteLine("Could not refresh UAC credentials: " + e.Message);
                return false;
            }
        }

        public virtual int UnAdvise()
        {
            core.CredentialProviderLog.WriteTitleLine("Method called on Credential Provider: \"UnAdvise\"");
            lock (eventsSync)
            {
                // Only the sink is cleared. adviseContext stays, but it is unused while events is
                // null.
                events = null;
            }

            // CredUI is skipped because Initialize only raises the counter outside CredUI. For
            // example, 2 becomes 1, while 0 stays 0 so the stored count never goes negative.
            if (usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                int failedCount = core.CredentialProviderFailedCount.Get();
                core.CredentialProviderLog.WriteLine("Decrementing CredentialProviderFailedCount by 1");
                core.CredentialProviderFailedCount.Set(failedCount > 0 ? failedCount - 1 : failedCount);
            }

            return HRESULT.S_OK;
        }

        public virtual int GetFieldDescriptorCount(out uint pdwCount)
        {
            core.CredentialProviderLog.WriteTitleLine("Get Field Descriptor Count");

            // The descriptor count comes straight from the view that SetUsageScenario stored.
            pdwCount = (uint)view.DescriptorCount;
            core.CredentialProviderLog.WriteLine(string.Format("Field descriptor count: {0}", pdwCount));
            core.CredentialProviderLog.WriteTitleLine("");

            return HRESULT.S_OK;
        }

        public virtual int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            // GetField writes the descriptor through ppcpfd. A false result, such as an index the
            // view lacks, becomes E_INVALIDARG.
            return view.GetField((int)dwIndex, ppcpfd) ? HRESULT.S_OK : HRESULT.E_INVALIDARG;
        }

        public virtual int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            core.CredentialProviderLog.WriteTitleLine("Get Credential Count");

            // These are the view's counts with no auto logon. Only the two scenarios below change
            // them.
            pdwCount = (uint)view.CredentialCount;
            pdwDefault = (uint)view.DefaultCredential;
            pbAutoLogonWithDefault = 0;

            // In CredUI the view's count is replaced entirely. With an approved credential the
            // host sees one credential at index 0 with auto logon. Otherwise it sees zero
            // credentials and a default of uint.MaxValue, the no-default value, which the log
            // below prints as -1.
            if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                bool autoSubmit = ShouldAutoSubmitCredential;
                pdwCount = autoSubmit ? 1u : 0;
                pdwDefault = autoSubmit ? 0u : uint.MaxValue;
                pbAutoLogonWithDefault = autoSubmit ? 1 : 0;
            }
            else if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON && view.Active && ShouldAutoLogonDefaultCredential)
            {
              // At logon, an active view that wants auto logon makes index 0 the default and
              // submits it without user input.
              pdwDefault = 0;
              pbAutoLogonWithDefault = 1;
            }

            core.CredentialProviderLog.WriteLine(string.Format("Credential count: {0}", pdwCount));
            core.CredentialProviderLog.WriteLine(string.Format("Default credential index: {0}", (int)pdwDefault));
            core.CredentialProviderLog.WriteLine(string.Format("Auto logon with default credential?: {0}", pbAutoLogonWithDefault != 0));

            return HRESULT.S_OK;
        }

        public virtual int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            core.CredentialProviderLog.WriteLine(string.Format("Getting credential at index {0}", dwIndex));

            // Matches GetCredentialCount. In CredUI only index 0 exists, and only while
            // auto-submitting, so any other request gets E_INVALIDARG before the view is asked to
            // create a credential.
            if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI && (dwIndex != 0 || !ShouldAutoSubmitCredential))
            {
                ppcpc = null;
                return HRESULT.E_INVALIDARG;
            }

            ppcpc = view.CreateCredential((int)dwIndex);
            return HRESULT.S_OK;
        }

        public virtual _CREDENTIAL_PROVIDER_USAGE_SCENARIO GetUsage()
        {
          return usage;
        }

        public virtual int SetUserArray(ICredentialProviderUserArray users)
        {
            core.CredentialProviderLog.WriteTitleLine("Method called: \"SetUserArray\"");

            // Each call replaces the previous list, so GetUserSid indexes follow the latest user
            // array.
            providerUsers = new List<ICredentialProviderUser>();

            uint userCount;
            users.GetCount(out userCount);
            CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS AccountOptions;
            users.GetAccountOptions(out AccountOptions);
            core.CredentialProviderLog.WriteLine(string.Format("User count: {0}, Account options: {1}", userCount, AccountOptions));

            for (uint i = 0; i < userCount; i++)
            {
                ICredentialProviderUser user;
                users.GetAt(i, out user);
                Guid userProviderID;
                user.GetProviderID(out userProviderID);
                string userSid;
                user.GetSid(out userSid);
                // Every user is kept whatever their provider id. The provider id and SID are read
                // only for the log line.
                providerUsers.Add(user);

                core.CredentialProviderLog.WriteLine(string.Format("Found user. Provider ID: {0}, SID: {1}", userProviderID, userSid));
            }

            return HRESULT.S_OK;
        }

        public virtual string GetUserSid(int dwIndex)
        {
            core.CredentialProviderLog.WriteLine("Method called: \"GetUserSid\"");
            // Returns null before SetUserArray or when the index is past the end. For example,
            // with 2 users, index 2 gives 2 < 3 and returns null.
            if (providerUsers == null || providerUsers.Count < dwIndex + 1) return null;

            string sid;
            providerUsers[dwIndex].GetSid(out sid);

            return sid;
        }
    }
}
