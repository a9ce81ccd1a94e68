// Stand-in for the error-reporting service client (not served by any package registry). It does
// not talk to a service: each exception is appended, with the time, to a local log file.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        private static readonly object fileLock = new object();
        private readonly string apiKey;

        /// <summary>
        /// The log file: RAYGUN_LOG_FILE if set, else raygun-errors.log in the temp directory.
        /// </summary>
        public static string LogFilePath =>
            Environment.GetEnvironmentVariable("RAYGUN_LOG_FILE") ?? Path.Combine(Path.GetTempPath(), "raygun-errors.log");

        public RaygunClient(string apiKey)
        {
            this.apiKey = apiKey;
        }

        public void Send(Exception exception)
        {
            if (exception == null)
                return;
            lock (fileLock)
                File.AppendAllText(LogFilePath, $"{DateTime.UtcNow:o} [{apiKey}] {exception}{Environment.NewLine}");
        }

        public void SendInBackground(Exception exception)
        {
            Task.Run(() => Send(exception));
        }
    }
}
