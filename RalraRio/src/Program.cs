/*
 * Starts the program in one of three ways chosen by the command line: as a Windows service, as a
 * process blocker started with an agent flag, or as a desktop form. The service and agent-flag
 * paths both get the core, enable the agent-service monitoring and invoke the blocker's Start
 * delegate, while the form is given the core's ProcessBlocker. An installer registers the
 * executable as an automatically started LocalSystem service, adding the service argument so a
 * service start reaches the right branch of Main.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace RalraRio
{
    internal class Program : ServiceBase
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Only a single argument is looked at; two or more arguments fall through both checks
            // and the program exits without doing anything.
            if (args.Length == 1)
            {
                switch (args[0])
                {
                    // The install and uninstall flags are accepted but take no action in Main, so
                    // the process just exits.
                    case "-i":
                    case "-install":
                    case "-u":
                    case "-uninstall":
                        break;
                    case "-launched-by-ae-agent":
                        var core = Core.GetCore();
                        core.ProcessBlocker.EnableValnoRioAgentServiceMonitoring();
                        core.ProcessBlocker.Start.Invoke();
                        break;
                    // The argument that the installer's OnBeforeInstall adds to the service
                    // command line.
                    case "-run-as-windows-service":
                        RunAsWindowsService();
                        break;
                    // An unrecognised single argument is ignored and the program exits.
                    default:
						break;
                }
            }

			if (args.Length == 0)
			{
				RunAsFormsApp();
			}
		}

        private static void RunAsFormsApp()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain(Core.GetCore().ProcessBlocker));
        }

        private static void RunAsWindowsService()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Program()
            };
            ServiceBase.Run(ServicesToRun);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Makes the relative logs paths below resolve against the executable's folder
                // rather than the directory the service process started in.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                if (!System.IO.Directory.Exists(@".\logs"))
                {
                    System.IO.Directory.CreateDirectory(@".\logs");
                }
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + "Starting service" + Environment.NewLine);
                var core = Core.GetCore();
                core.ProcessBlocker.EnableValnoRioAgentServiceMonitoring();
                core.ProcessBlocker.Start.Invoke();
                base.OnStart(args);
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + "Service has started" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace, then rethrows so the service start fails
                // instead of running half initialised.
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + "Error: " + ex.Message + Environment.NewLine);
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + ex.StackTrace + Environment.NewLine);
                throw ex;
            }
        }

        /// <summary>
        /// Writes the text as given, adding no newline, to one file per machine per UTC hour, named
        /// from the machine name and a yyyy-MM-dd_HH stamp. The relative path resolves against the
        /// current directory, which OnStart sets to the executable's folder.
        /// </summary>
        public void OnLog_Handler(string strLog)
        {
            if (!System.IO.Directory.Exists(@".\logs"))
            {
                System.IO.Directory.CreateDirectory(@".\logs");
            }

            string date = DateTime.UtcNow.ToString("yyyy-MM-dd_HH");
            System.IO.File.AppendAllText(@".\logs\" + Environment.MachineName + "-" + date + ".txt", strLog);
        }

        protected override void OnStop()
        {
            try
            {
                // Reset here too so the stop messages land in the same logs folder as the start
                // messages.
                System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + "Stopping service" + Environment.NewLine);
                base.OnStop();
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + "Service has stopped" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + "Error: " + ex.Message + Environment.NewLine);
                System.IO.File.AppendAllText(@".\logs\service-log.txt", DateTime.UtcNow.ToString() + Environment.NewLine + ex.StackTrace + Environment.NewLine);
                throw ex;
            }
        }
    }

    /// <summary>
    /// Picked up by installer tools through RunInstaller(true); the constructor also creates the
    /// logs folder next to the executable.
    /// </summary>
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (!System.IO.Directory.Exists(@".\logs"))
            {
                System.IO.Directory.CreateDirectory(@".\logs");
            }

            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // The service runs under the LocalSystem account and is set to start automatically
            // with Windows.
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.Description = "ALTEVEL AutoBlocker Windows Service";
            serviceInstaller.DisplayName = "RalraRio";
            serviceInstaller.ServiceName = "RalraRio";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            // Quotes the executable path so a path with spaces stays one token, and appends
            // -run-as-windows-service; without it the service manager would start the program with
            // no arguments and Main would open the form instead.
            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" -run-as-windows-service";
            base.OnBeforeInstall(savedState);
        }

        enum ManageServiceInstallationMode
        {
            Install,
            Uninstall
        }

        /// <summary>
        /// Runs this assembly's installers in a fresh context: install is followed by commit, while
        /// uninstall runs alone.
        /// </summary>
        private static void ManageServiceInstallation(ManageServiceInstallationMode mode)
        {
            using (AssemblyInstaller installer = new AssemblyInstaller(Assembly.GetExecutingAssembly(), null))
            {
                System.Collections.IDictionary state = new System.Collections.Hashtable();
                installer.UseNewContext = true;
                try
                {
                    switch (mode)
                    {
                        case ManageServiceInstallationMode.Install:
                            installer.Install(state);
                            installer.Commit(state);
                            break;
                        case ManageServiceInstallationMode.Uninstall:
                            installer.Uninstall(state);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Attempts a rollback, ignores any error from it, and rethrows the original
                    // failure.
                    try
                    {
                        installer.Rollback(state);
                    }
                    catch { }

                    throw ex;
                }
            }
        }
    }
}
