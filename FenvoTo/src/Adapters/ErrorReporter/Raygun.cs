/*
 * Reports exceptions through the Raygun client, sending them in the background so the caller does
 * not wait.
 */
using System;

namespace FenvoTo.Adapters.ErrorReporter
{
	class Raygun : IPort
	{
		Mindscape.Raygun4Net.RaygunClient raygunClient;

		public Raygun(Mindscape.Raygun4Net.RaygunClient raygunClient)
		{
			this.raygunClient = raygunClient;
		}

		public void Send(Exception err)
		{
			raygunClient.SendInBackground(err);
		}
	}
}
