/*
 * Holds one instance of each service, reached through GetCore, which the other classes' delegates
 * call when invoked rather than while being built.
 */
using QuaroMex.Entities;
using QuaroMex.Lib;

namespace RalraRio
{
    class Core
    {
        public ApiEndpoint ApiEndpoint = new ApiEndpoint();
        public AppSecurityInfo AppSecurityInfo = new AppSecurityInfo();
        public AutoBlockerGateway AutoBlockerGateway = new AutoBlockerGateway();
        public AutoBlockerLog AutoBlockerLog = new AutoBlockerLog();
        public State State = new State();
        public ProcessBlocker ProcessBlocker = new ProcessBlocker();

        public EventLogging EventLogging = new EventLogging();
        
        /// <summary>
        /// Built during static initialization; the services above only store lambdas in their
        /// constructors, so their GetCore calls run later, once this field is set.
        /// </summary>
        private static readonly Core _core = new Core();

        private Core()
        {
        }

        public static Core GetCore()
        {
            return _core;
        }
    }
}
