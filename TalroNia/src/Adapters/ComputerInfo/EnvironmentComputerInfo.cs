using System;
using System.Management.Instrumentation;

namespace TalroNia.Adapters.ComputerInfo
{
    class EnvironmentComputerInfo : IPort
    {
        /// <summary>
        /// Despite the name, this returns the machine name.
        /// </summary>
        public string GetDomain()
        {
            return Environment.MachineName;
        }
    }
}
