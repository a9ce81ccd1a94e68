/*
 * Starts or stops a Windows service by name. It acts only when the service is in the opposite
 * stopped or running state, then waits up to 60 seconds for the target state.
 */
using System;
using System.ServiceProcess;

namespace FenvoTo.Adapters.Services
{
	class DotNetServiceController : IPort
	{
		public void Start(string serviceName)
		{
			var sc = new ServiceController(serviceName);
			if (sc.Status == ServiceControllerStatus.Stopped)
			{
				sc.Start();
				var timeout = new TimeSpan(0, 0, 60); // 60 seconds
				sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
			}
		}

		public void Stop(string serviceName)
		{
			var sc = new ServiceController(serviceName);
			if (sc.Status == ServiceControllerStatus.Running)
			{
				sc.Stop();
				var timeout = new TimeSpan(0, 0, 60); // 60 seconds
				sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
			}
		}
	}
}
