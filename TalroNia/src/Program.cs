using System;
using System.ServiceProcess;
using System.Threading;

namespace TalroNia
{
    static class Program
    {
        /// <summary>
        /// Under the service control manager (or mono-service) the agent runs as the
        /// "ValnoRioAgent" service; started from a console it runs the same service body until
        /// Ctrl+C.
        /// </summary>
        static void Main(string[] args)
        {
            var service = new AgentService();
            // mono-service runs the program in an AppDomain of its own, and Mono never reports a
            // user-interactive process.
            var underServiceHost = Type.GetType("Mono.Runtime") != null
                ? !AppDomain.CurrentDomain.IsDefaultAppDomain()
                : !Environment.UserInteractive;
            if (underServiceHost)
            {
                ServiceBase.Run(service);
                return;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            service.StartAgent();
            Console.WriteLine(AgentService.Name + " is serving pipe " + AgentPipeServer.PipeName + "; Ctrl+C stops it.");
            stopped.WaitOne();
            service.StopAgent();
        }
    }
}
