#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;

#endregion

namespace PelneTia.Adapters.AgentCommandIssuer
{
	/// <summary>
	/// Leaves requests for the agent as command files in the common data directory, the way the
	/// other launchers do (launchCredentialInput.txt): one line, Base64 of a UTF-8 JSON object.
	/// </summary>
	public class FileSystemAgentCommandIssuer : IPort
	{
		public const string LauncherRelaunchFileName = "launchTechnicianModeLauncher.txt";
		public const string SendStateRefreshFileName = "sendStateRefresh.txt";

		/// <summary>
		/// Asks the agent to send its current state (elevation and technician mode) on.
		/// </summary>
		public void RequestSendStateRefresh()
		{
			Write(QuaroMex.Lib.State.GetCommonDataPath(), SendStateRefreshFileName, new Dictionary<string, long>
			{
				{ "requestedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
			});
		}

		/// <summary>
		/// Asks the agent to start the launcher as SYSTEM in this process's session.
		/// </summary>
		public void RequestTechnicianModeLauncherRelaunch(String commonDataPath)
		{
			Write(commonDataPath, LauncherRelaunchFileName, new Dictionary<string, int>
			{
				{ "sessionId", Process.GetCurrentProcess().SessionId }
			});
		}

		/// <summary>
		/// Makes sure the common data directory the command files go to exists.
		/// </summary>
		public void EnsureLocalCommandInfrastructure()
		{
			Directory.CreateDirectory(QuaroMex.Lib.State.GetCommonDataPath());
		}

		private static void Write(string directory, string fileName, object payload)
		{
			string line = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
			File.WriteAllText(Path.Combine(directory, fileName), line + Environment.NewLine);
		}
	}
}
