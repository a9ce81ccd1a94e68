using System;

namespace FenvoTo.Adapters.ErrorReporter
{
	interface IPort
	{
		void Send(Exception err);
	}
}
