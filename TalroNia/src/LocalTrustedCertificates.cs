/*
 * Exposes local trusted certificate queries as delegates that forward to
 * TalroNia.Lib.LocalTrustedCertificates. Each filtered query fetches its input through
 * Core.GetCore() when it is called, so it uses whichever GetAll or GetAllValid delegate the core's
 * instance holds, not this object's own fields.
 */
using System;
using System.Collections.Generic;

namespace TalroNia
{
    public class LocalTrustedCertificates
    {
        public Func<List<Lib.LocalTrustedCertificate>> GetAll;
        public Func<List<Lib.LocalTrustedCertificate>> GetAllValid;
        public Func<List<Lib.LocalTrustedCertificate>> GetAllInvalid;
        public Func<List<Lib.LocalTrustedCertificate>> GetAllUnknown;
        public Func<List<Lib.LocalTrustedCertificate>> GetAllDisallowed;

        public LocalTrustedCertificates()
        {
            GetAll = () => { return TalroNia.Lib.LocalTrustedCertificates.GetAll(); };

            GetAllValid = () => { return TalroNia.Lib.LocalTrustedCertificates.GetAllValid(
                Core.GetCore().LocalTrustedCertificates.GetAll()); };

            GetAllInvalid = () => { return TalroNia.Lib.LocalTrustedCertificates.GetAllInvalid(
                Core.GetCore().LocalTrustedCertificates.GetAll()); };

            // Unknown and disallowed results compare the valid local certificates against root
            // certificates, so they depend on the list that RootCertificates.GetAllAndCache
            // stores.
            GetAllUnknown = () => { return TalroNia.Lib.LocalTrustedCertificates.GetAllUnknown(
                Core.GetCore().RootCertificates.GetAllAllowed(), Core.GetCore().LocalTrustedCertificates.GetAllValid()); };

            GetAllDisallowed = () => { return TalroNia.Lib.LocalTrustedCertificates.GetAllDisallowed(
                Core.GetCore().RootCertificates.GetAllDisallowed(), Core.GetCore().LocalTrustedCertificates.GetAllValid()); };
        }
    }
}
