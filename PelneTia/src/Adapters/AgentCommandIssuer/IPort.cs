/*
 * Contract for three void commands: state refresh, launcher relaunch given a data path, and local
 * setup.
 */
#region Using Directives

using System;

#endregion

namespace PelneTia.Adapters.AgentCommandIssuer
{
	public interface IPort
	{
		void RequestSendStateRefresh();
		void RequestTechnicianModeLauncherRelaunch(String commonDataPath);
		void EnsureLocalCommandInfrastructure();
	}
}
