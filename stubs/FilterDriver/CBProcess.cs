// Stand-in for the process filter of the CBFS Filter kernel driver. The driver is a device and is
// not rebuilt; this plain stand-in watches /proc on this machine instead. Each new process (or
// exec) whose file name is filtered is held (SIGSTOP) while OnProcessCreation decides, then let
// run (SIGCONT) or, when the handler set a non-zero ResultCode, ended (SIGKILL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace callback.CBFSFilter
{
    public class CBProcess
    {
        const int SIGKILL = 9;
        const int SIGCONT = 18;
        const int SIGSTOP = 19;

        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        private readonly HashSet<string> _filteredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Thread _thread;
        private volatile bool _active;

        public event EventHandler<CbprocessProcessCreationEventArgs> OnProcessCreation;

        public bool Active => _active;

        public void AddFilteredProcessByName(string processName)
        {
            lock (_filteredNames) _filteredNames.Add(processName);
        }

        public void DeleteFilteredProcessByName(string processName)
        {
            lock (_filteredNames) _filteredNames.Remove(processName);
        }

        /// <summary>
        /// Processes already running are not reported, only those created from now on.
        /// </summary>
        public void StartFilter()
        {
            if (_active) return;
            _active = true;
            var known = ReadExecutables();
            _thread = new Thread(() =>
            {
                while (_active)
                {
                    var current = ReadExecutables();
                    foreach (var process in current)
                    {
                        if (known.TryGetValue(process.Key, out var exe) && exe == process.Value) continue;
                        if (IsFiltered(process.Value)) Report(process.Key, process.Value);
                    }
                    known = current;
                    Thread.Sleep(10);
                }
            }) { IsBackground = true, Name = "CBProcess" };
            _thread.Start();
        }

        public void StopFilter()
        {
            _active = false;
        }

        private bool IsFiltered(string exe)
        {
            lock (_filteredNames) return _filteredNames.Contains(Path.GetFileName(exe));
        }

        private void Report(int pid, string exe)
        {
            if (kill(pid, SIGSTOP) != 0) return;
            var e = new CbprocessProcessCreationEventArgs(pid, ReadParentId(pid), exe, ReadCommandLine(pid));
            try
            {
                OnProcessCreation?.Invoke(this, e);
            }
            finally
            {
                kill(pid, e.ResultCode != 0 ? SIGKILL : SIGCONT);
            }
        }

        /// <summary>
        /// Process id to executable path, for the processes whose executable can be read.
        /// </summary>
        private static Dictionary<int, string> ReadExecutables()
        {
            var result = new Dictionary<int, string>();
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(directory), out var pid)) continue;
                var buffer = new byte[4096];
                var length = readlink(directory + "/exe", buffer, (IntPtr)buffer.Length).ToInt64();
                if (length > 0) result[pid] = Encoding.UTF8.GetString(buffer, 0, (int)length);
            }
            return result;
        }

        private static int ReadParentId(int pid)
        {
            try
            {
                // The command name in brackets may hold spaces, so fields are counted after its ')'.
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static string ReadCommandLine(int pid)
        {
            try
            {
                return string.Join(" ", File.ReadAllText($"/proc/{pid}/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
