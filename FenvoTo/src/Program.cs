/*
 * Entry point: exits silently unless a non-empty first argument is given. It decrypts the stored
 * auth token and builds a Core backed by a REST store and a Raygun reporter. It then runs an
 * uninstall when the first argument is "uninstall", or otherwise the update with that id, using
 * the second argument as the current version.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenvoTo.Adapters.AgentUpdateRequests;
using FenvoTo.Adapters.ErrorReporter;
using Mindscape.Raygun4Net;


namespace FenvoTo
{
	static class Program
	{
		private static RaygunClient _raygunClient = new RaygunClient("RAYGUN_API_KEY_PLACEHOLDER");

		[STAThread]
		static void Main(string[] args)
		{
			// Registered first, so exceptions thrown during setup are also sent to Raygun.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			string agentUpdateId = args.Length > 0 ? args[0] : null;
			if (agentUpdateId == null || agentUpdateId == "")
			{
				return;
			}

			QuaroMex.Adapters.Encryption.IPort encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);

			string apiBaseUrl = new QuaroMex.Entities.ApiEndpoint().Deployment;
			string authToken = encryption.DecryptString(Properties.Settings.Default.AgentAuthToken);
			Raygun errorReporter = new Raygun(_raygunClient);

			Core core = new Core(new Rest(apiBaseUrl, authToken), errorReporter);
			// Read without a length check, so a single argument throws here and reaches the
			// unhandled-exception handler.
			string currentVersion = args[1];

			if (agentUpdateId == "uninstall")
			{
				core.StartUninstall(currentVersion);
			}
			else
			{
				core.StartUpdate(agentUpdateId, currentVersion);
			}
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			_raygunClient.Send(e.ExceptionObject as Exception);
		}
	}
}
