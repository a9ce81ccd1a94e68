/*
 * Exposes each step of an agent update request as a named method that forwards a matching status
 * to the store; the three failure steps also pass an error message.
 */
using System;
using Newtonsoft.Json;
using FenvoTo.Adapters.AgentUpdateRequests;

namespace FenvoTo.Lib.AgentUpdateRequests
{
	class UseCases
	{
		IStore store;
		public Func<string, string, Entity> Create;

		public UseCases(IStore store)
		{
			this.store = store;
			// Bound straight to the store's method, so callers invoke Create as a delegate with
			// agent update id and current version.
			Create = store.Create;
		}

		public void DownloadStarted()
		{
			store.UpdateStatus(Status.DownloadStarted);
		}

		public void DownloadFailed(string errorMessage)
		{
			store.UpdateStatus(Status.DownloadFailed, errorMessage);
		}

		public void VerificationFailed(string errorMessage)
		{
			store.UpdateStatus(Status.VerificationFailed, errorMessage);
		}

		public void Started()
		{
			store.UpdateStatus(Status.Started);
		}

		public void Completed()
		{
			store.UpdateStatus(Status.Completed);
		}

		public void Failed(string errorMessage)
		{
			store.UpdateStatus(Status.Failed, errorMessage);
		}
	}
}
