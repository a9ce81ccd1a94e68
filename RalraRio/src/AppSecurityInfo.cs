/*
 * Wraps two library file checks as replaceable delegates that pass the singleton's diagnostic
 * WriteLine, so library messages reach the auto-blocker log.
 */
using QuaroMex.Entities;
using System;

namespace RalraRio
{
    public class AppSecurityInfo
    {
        public Func<string, string> CheckMD5;
        public Func<string, FileCertificate> GetPublisherCertInfo;

        public AppSecurityInfo()
        {
            CheckMD5 = (filePath) => QuaroMex.Lib.AppSecurityInfo.CheckMD5(filePath, Core.GetCore().AutoBlockerLog.WriteLine);
            // The file's timestamp is read first and handed to the certificate lookup.
            GetPublisherCertInfo = (filePath) => QuaroMex.Lib.AppSecurityInfo.GetPublisherCertInfo(filePath, QuaroMex.Lib.AppSecurityInfo.GetTimestamp(filePath, false), Core.GetCore().AutoBlockerLog.WriteLine);
        }
    }
}
