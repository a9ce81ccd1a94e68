/*
 * Reports exceptions by handing them to the injected RaygunClient's SendInBackground, so Send does
 * not wait for the report to be delivered.
 */
using Mindscape.Raygun4Net;
using System;

namespace QuaroMex.Adapters.ErrorReporting
{
    public class Raygun : IPort
    {
        readonly RaygunClient raygunClient;

        public Raygun(RaygunClient raygunClient)
        {
            this.raygunClient = raygunClient;
        }

        public void Send(Exception err)
        {
            raygunClient.SendInBackground(err);
        }
    }
}
