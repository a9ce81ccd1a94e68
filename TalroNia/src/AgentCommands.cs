using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace TalroNia
{
    /// <summary>
    /// Requests the agent's own programs leave in the common data directory, one line each: Base64
    /// of a UTF-8 JSON object. launchCredentialInput.txt and launchTechnicianModeLauncher.txt
    /// ({"sessionId": n}) ask for that program as LocalSystem in the session; sendStateRefresh.txt
    /// asks the agent to send its state on. A handled file is deleted.
    /// </summary>
    public sealed class AgentCommands : IDisposable
    {
        private readonly FileSystemWatcher watcher;
        private readonly Dictionary<string, Action<Dictionary<string, long>>> commands;
        private readonly Action<string> log;

        public AgentCommands(string commonDataPath, Action<int> launchCredentialInput, Action<int> launchTechnicianModeLauncher,
            Action sendStateRefresh, Action<string> log)
        {
            this.log = log;
            commands = new Dictionary<string, Action<Dictionary<string, long>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "launchCredentialInput.txt", command => launchCredentialInput((int)command["sessionId"]) },
                { "launchTechnicianModeLauncher.txt", command => launchTechnicianModeLauncher((int)command["sessionId"]) },
                { "sendStateRefresh.txt", command => sendStateRefresh() }
            };
            Directory.CreateDirectory(commonDataPath);
            watcher = new FileSystemWatcher(commonDataPath, "*.txt");
            watcher.Created += (sender, e) => Handle(e.FullPath);
            watcher.Changed += (sender, e) => Handle(e.FullPath);
            watcher.EnableRaisingEvents = true;
        }

        private void Handle(string path)
        {
            Action<Dictionary<string, long>> command;
            if (!commands.TryGetValue(Path.GetFileName(path), out command))
                return;
            try
            {
                string line;
                lock (commands)
                {
                    if (!File.Exists(path)) return;
                    line = File.ReadAllText(path).Trim();
                    File.Delete(path);
                }
                command(JsonConvert.DeserializeObject<Dictionary<string, long>>(Encoding.UTF8.GetString(Convert.FromBase64String(line))));
            }
            catch (Exception ex)
            {
                // A file still being written is read again on its next change.
                try { log("Command " + Path.GetFileName(path) + " failed: " + ex.GetType().Name + " - " + ex.Message); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            watcher.Dispose();
        }
    }
}
