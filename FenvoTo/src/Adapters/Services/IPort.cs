namespace FenvoTo.Adapters.Services
{
	interface IPort
	{
		void Start(string serviceName);

		void Stop(string serviceName);
	}
}
