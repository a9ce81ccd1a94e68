/*
 * Wraps the Ably server-sent events adapter so that subscriptions use this computer's ID and the
 * adapter's messages go to the realtime events log. Subscribe and Unsubscribe share one adapter
 * instance.
 */
using System;
using System.Threading.Tasks;

namespace TalroNia
{
    public class RealtimeEvents
    {
        public Func<Action<string>, string, Task<bool>> Subscribe;
        public Action Unsubscribe;

        public RealtimeEvents()
        {
            var events = new Adapters.RealtimeEvents.AblyServerSentEvents(
                msg => Core.GetCore().RealtimeEventsLog.WriteLine(msg));

            Subscribe = async (handler, encryptedRealtimeEventsApiKey) =>
                await events.Subscribe(
                    handler,
                    Core.GetCore().State.GetComputerId(),
                    encryptedRealtimeEventsApiKey);

            Unsubscribe = () => events.Unsubscribe();
        }
    }
}
