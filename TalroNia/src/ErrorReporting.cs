using System;
using Mindscape.Raygun4Net;

namespace TalroNia
{
    /// <summary>
    /// Sends exceptions to Raygun through the QuaroMex adapter.
    /// </summary>
    public class ErrorReporting
    {
        public Action<System.Exception> Send;

        public ErrorReporting()
        {
            // A single client is created per instance and shared by every Send call made on it.
            var RaygunClient = new RaygunClient("YOUR_RAYGUN_API_KEY");
            var errorReporter = new QuaroMex.Adapters.ErrorReporting.Raygun(RaygunClient);
            Send = (ex) => errorReporter.Send(ex);
        }
    }
}
