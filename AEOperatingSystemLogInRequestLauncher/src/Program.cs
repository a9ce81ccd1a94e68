using System;
using System.Windows.Forms;
using QuaroMex.Entities;

namespace AEOperatingSystemLogInRequestLauncher
{
    static class Program
    {
        /// <summary>
        /// The agent starts the launcher for one JIT attempt, passing the attempt id as the only
        /// argument; the parameters of that attempt are then asked of the agent over its pipe.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var core = Core.GetCore();
            core.OperatingSystemLogInRequestLauncherLog.Start();

            var parameters = core.GetJitParameters(new JitLogonAttempt { AttemptId = Guid.Parse(args[0]) });

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(core, parameters));
        }
    }
}
