/*
 * Installs an agent update from its Entity, which must be set through AgentUpdate first.
 * DownloadPayload saves the installer to a temp folder and records the file. VerifyPayload and
 * LaunchPayload read that file, so they run after it. LaunchPayload runs msiexec quietly with a
 * verbose log, DeletePayload removes the file, and VerifyPayloadInstalled compares a reported
 * version with the update's.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace FenvoTo.Lib.AgentUpdates
{
	class UseCases
	{
		PayloadBinary payloadBinary = new PayloadBinary();
		Entity agentUpdate;

		internal Entity AgentUpdate
		{
			set { agentUpdate = value; }
			get { return agentUpdate; }
		}

		public void DownloadPayload()
		{
			Directory.CreateDirectory(Path.GetTempPath() + @"\ValnoRio");
			using (var webClient = new WebClient())
			{
				var payloadFile = new FileInfo(Path.GetTempPath() + @"\ValnoRio\AESetup-" + agentUpdate.Version + "-" + agentUpdate.Id + ".msi");
				webClient.DownloadFile(agentUpdate.PayloadURL, payloadFile.FullName);
				payloadBinary.File = payloadFile;
			}
		}

		public bool VerifyPayload()
		{
			// The hash is lowercase hex without dashes, so PayloadHash must be in that exact form
			// to match.
			string payloadHash = GetMD5FromFile(payloadBinary.File);
			return agentUpdate.PayloadHash == payloadHash;
		}

		public void LaunchPayload()
		{
			var cmdLine = string.Format("/qn /i \"{0}\" /l*v \"{1}\\ValnoRio\\AEInstallLog-{2}-{3}.log\"", payloadBinary.File, Path.GetTempPath(), agentUpdate.Version, agentUpdate.Id);
			TalroNia.ApplicationLoader.StartProcessOnSessionZero("msiexec.exe", cmdLine);
		}

		public void DeletePayload()
		{
			// Rebuilds the path from version and id, the same name DownloadPayload uses, instead
			// of reading the recorded file.
			File.Delete(new FileInfo(Path.GetTempPath() + @"\ValnoRio\AESetup-" + agentUpdate.Version + "-" + agentUpdate.Id + ".msi").ToString());
		}

		public bool VerifyPayloadInstalled(string currentVersion)
		{
			return VersionsMatch(currentVersion, agentUpdate.Version);
		}

		internal static bool VersionsMatch(string leftVersion, string rightVersion)
		{
			Version leftAsVersion;
			Version rightAsVersion;
			if (!Version.TryParse(leftVersion, out leftAsVersion) || !Version.TryParse(rightVersion, out rightAsVersion))
			{
				// If either string is not a parseable version, only exact string equality counts
				// as a match.
				return leftVersion == rightVersion;
			}

			return ZeroUnspecifiedFields(leftAsVersion).Equals(ZeroUnspecifiedFields(rightAsVersion));
		}

		private static Version ZeroUnspecifiedFields(Version version)
		{
			return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
		}

		private string GetMD5FromFile(FileInfo file)
		{
			using (var md5 = MD5.Create())
			{
				using (var stream = file.OpenRead())
				{
					return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
				}
			}
		}
	}
}
