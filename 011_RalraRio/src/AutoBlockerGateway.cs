using System;
using QuaroMex.Entities;
using QuaroMex.Lib;
using RalraRio.Adapters.FilterDriver;
using Newtonsoft.Json;

namespace RalraRio
{
    /// <summary>
    /// Holds the callback the host agent supplies for reporting events to the management server.
    /// </summary>
    public class AutoBlockerGateway
    {
        /// <summary>
        /// Takes a serialized event and returns the reply text; null until the host assigns it, so
        /// callers must check before invoking.
        /// </summary>
        public Func<string, string> SendEvent;
    }
}
