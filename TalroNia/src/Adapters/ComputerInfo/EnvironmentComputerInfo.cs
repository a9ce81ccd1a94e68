using System;
using System.Management.Instrumentation;

namespace TalroNia.Adapters.ComputerInfo
{
    class EnvironmentComputerInfo : IPort
    {
        /// <summary>
        /// The DNS domain the computer is joined to; empty when it is joined to none.
        /// </summary>
        public string GetDomain()
        {
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }
    }
}
