/*
 * Launcher entry point: it applies the theme, builds the shared Core, and shows the window only
 * when the process runs as the local SYSTEM account.
 */
using DaldeZo;
using QuaroMex.Lib;
using System.Security.Principal;
using System.Windows;

namespace PelneTia
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            RalleLor.DetectAndApplySystemColorScheme();
            RalleLor.ApplyWindowsAccentBrushes();

            base.OnStartup(e);

            var core = Core.GetCore();

            bool isSystem;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                isSystem = identity.IsSystem;
            }

            // A non-SYSTEM instance shows no UI. It only asks for a relaunch and then shuts down.
            if (!isSystem)
            {
                core.UseCases.Launcher.RequestTechnicianModeLauncherRelaunchFromNonSystemProcess();
                Shutdown();
                return;
            }

            core.UseCases.Launcher.EnsureLocalAgentCommandInfrastructure();

            var window = new LauncherWindow(core);
            MainWindow = window;
            window.Show();
        }
    }
}
