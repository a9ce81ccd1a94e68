/*
 * Runs one agent update or uninstall. StartUpdate asks the store-backed request use cases to
 * create a request, passes its update to the update use cases, then goes through an installed
 * check, download, hash check and launch. It reports each stage back through the request use
 * cases. On any exception it sends the error to the reporter, records the failure and stops.
 * StartUninstall finds the uninstall registry key whose DisplayName is "ValnoRio" and whose
 * DisplayVersion matches, first in the native view and then in WOW6432Node, and runs msiexec with
 * that key name.
 */
using System;
using System.IO;
using Microsoft.Win32;
using FenvoTo.Lib.AgentUpdates;
using FenvoTo.Lib.AgentUpdateRequests;
using FenvoTo.Adapters.AgentUpdateRequests;
using FenvoTo.Adapters.ErrorReporter;
using TalroNia;
using System.Threading;

namespace FenvoTo
{
	class Core
	{
		public Lib.AgentUpdateRequests.UseCases agentUpdateRequests;
		public Lib.AgentUpdates.UseCases agentUpdates;
		Adapters.ErrorReporter.IPort errorReporter;

		public Core(IStore agentUpdateRequestsStore, Adapters.ErrorReporter.IPort errorReporter)
		{
			agentUpdateRequests = new Lib.AgentUpdateRequests.UseCases(agentUpdateRequestsStore);
			agentUpdates = new Lib.AgentUpdates.UseCases();
			this.errorReporter = errorReporter;
		}

		public void StartUpdate(string agentUpdateId, string currentVersion)
		{
			var agentUpdateRequest = agentUpdateRequests.Create(agentUpdateId, currentVersion);
			// A request with no update means there is nothing to do, so no stage is reported.
			if (agentUpdateRequest.AgentUpdate == null)
			{
				return;
			}

			agentUpdates.AgentUpdate = agentUpdateRequest.AgentUpdate;

			// If the payload reports itself installed for currentVersion, the request is marked
			// completed after a 30-second wait and the payload is deleted, with no download.
			if (agentUpdates.VerifyPayloadInstalled(currentVersion))
			{
				Thread.Sleep(30 * 1000);
				agentUpdateRequests.Completed();
				agentUpdates.DeletePayload();
				return;
			}

			agentUpdateRequests.DownloadStarted();

			try
			{
				agentUpdates.DownloadPayload();
			}
			catch (Exception err)
			{
				errorReporter.Send(err);
				agentUpdateRequests.DownloadFailed(err.Message);
				return;
			}

			// A thrown exception and a plain false result are both reported as verification
			// failures, but only the exception goes to the error reporter; false gets a fixed
			// hash-mismatch message.
			bool verified = false;

			try
			{
				verified = agentUpdates.VerifyPayload();
			}
			catch (Exception err)
			{
				errorReporter.Send(err);
				agentUpdateRequests.VerificationFailed(err.Message);
				return;
			}

			if (!verified)
			{
				agentUpdateRequests.VerificationFailed("The payload hash did not match the supplied hash.");
				return;
			}

			// Started is reported only after download and verification both succeed; a launch
			// failure is then recorded as Failed with a "Launch Payload: " prefix.
			agentUpdateRequests.Started();

			try
			{
				agentUpdates.LaunchPayload();
			}
			catch (Exception err)
			{
				errorReporter.Send(err);
				agentUpdateRequests.Failed("Launch Payload: " + err.Message);
			}
		}

		public void StartUninstall(string currentVersion)
		{
			string uninstallCode = String.Empty;

			// Cuts at the last dot so the value matches DisplayVersion, e.g. "1.2.3" becomes
			// "1.2"; a version with no dot makes Remove throw.
			currentVersion = currentVersion.Remove(currentVersion.LastIndexOf('.')); // Remove the build version ( The third seperator )

			// search the 32-bit registry on a 32-bit system & 64-bit registry on a 64-bit system for ValnoRio keys
			try
			{
				string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
				RegistryKey registryUninstallKeys = Registry.LocalMachine.OpenSubKey(key);
				// If the key cannot be opened, OpenSubKey returns null and this call throws, which
				// the catch below reports.
				foreach (string UninstallKeyName in registryUninstallKeys.GetSubKeyNames())
				{
					RegistryKey UninstallKey = registryUninstallKeys.OpenSubKey(UninstallKeyName);
					if (UninstallKey != null
						&& string.Equals(Convert.ToString(UninstallKey.GetValue("DisplayName")), "ValnoRio", StringComparison.CurrentCultureIgnoreCase)
						&& string.Equals(Convert.ToString(UninstallKey.GetValue("DisplayVersion")), currentVersion, StringComparison.CurrentCultureIgnoreCase))
					{
						uninstallCode = UninstallKeyName; // The ProductCode or GUID of this installation.
						break;
					}
				}
			}
			catch (Exception err)
			{
				errorReporter.Send(err);
			}

			// If no ValnoRio key was found above, search the WOW6432Node registry
			if (uninstallCode == "")
			{
				try
				{
					string key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
					var registryUninstallKeys = Registry.LocalMachine.OpenSubKey(key);
					foreach (string UninstallKeyName in registryUninstallKeys.GetSubKeyNames())
					{
						var UninstallKey = registryUninstallKeys.OpenSubKey(UninstallKeyName);
						if (UninstallKey != null
							&& string.Equals(Convert.ToString(UninstallKey.GetValue("DisplayName")), "ValnoRio", StringComparison.CurrentCultureIgnoreCase)
							&& string.Equals(Convert.ToString(UninstallKey.GetValue("DisplayVersion")), currentVersion, StringComparison.CurrentCultureIgnoreCase))
						{
							uninstallCode = UninstallKeyName; // The ProductCode or GUID of this installation.
							break;
						}
					}
				}
				catch (Exception err)
				{
					errorReporter.Send(err);
				}
			}

			// Use the installation GUID found above to uninstall ValnoRio & create an uninstall log
			try
			{
				Directory.CreateDirectory(Path.GetTempPath() + @"\ValnoRio");
				// With key name K this gives "/qn /x K /l*v "<temp>\ValnoRio\AEUninstallLog.log"":
				// a quiet uninstall with a verbose log; it still runs when uninstallCode is empty.
				string uninstallCommand = string.Format("{0} {1} {2} \"{3}\\ValnoRio\\AEUninstallLog.log\"", "/qn /x", uninstallCode, "/l*v", Path.GetTempPath());
				ApplicationLoader.StartProcessOnSessionZero("msiexec.exe", uninstallCommand);
			}
			catch (Exception err)
			{
				errorReporter.Send(err);
			}
		}
	}
}
