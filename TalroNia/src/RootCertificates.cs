/*
 * Fetches root certificates from the API with the current auth token and caches them for the allow
 * and disallow filters. GetAllAllowed, GetAllDisallowed and GetAllNotPresent read the cached field
 * instead of calling the API, so they see whatever the last successful GetAllAndCache stored, or
 * null before that. GetAllNotPresent compares the allowed roots with the valid local trusted
 * certificates.
 */
using QuaroMex.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalroNia
{
    public class RootCertificates
    {
        public Func<Task<List<Lib.RootCertificate>>> GetAll;
        public Action GetAllAndCache;
        public Func<List<Lib.RootCertificate>> GetAllAllowed;
        public Func<List<Lib.RootCertificate>> GetAllDisallowed;
        public Func<List<Lib.RootCertificate>> GetAllNotPresent;

        public List<Lib.RootCertificate> rootCertificates;

        public RootCertificates()
        {
            GetAll = () => { return TalroNia.Lib.RootCertificates.GetAll(Core.GetCore().ApiEndpoint.API_GET_ROOT_CERTIFICATES_ENDPOINT, Core.GetCore().State.GetAuthToken()); };
            // This is an async lambda stored as an Action, so callers cannot await it, and the
            // cache changes only when the fetch completes. Any exception is swallowed and leaves
            // the previous list in place.
            GetAllAndCache = async () =>
            {
                try
                {
                    rootCertificates = await Core.GetCore().RootCertificates.GetAll();
                }
                catch (Exception) { }
            };
            GetAllAllowed = () => { return TalroNia.Lib.RootCertificates.GetAllAllowed(rootCertificates); };
            GetAllDisallowed = () => { return TalroNia.Lib.RootCertificates.GetAllDisallowed(rootCertificates); };
            GetAllNotPresent = () => { return TalroNia.Lib.RootCertificates.GetAllNotPresent(Core.GetCore().RootCertificates.GetAllAllowed(), 
                Core.GetCore().LocalTrustedCertificates.GetAllValid()); };
        }
    }
}
