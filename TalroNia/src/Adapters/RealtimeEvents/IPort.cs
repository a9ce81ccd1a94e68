/*
 * Declares a port that subscribes a string handler for a computer id and key, and unsubscribes it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TalroNia.Adapters.RealtimeEvents {
    interface IPort {
        Task<bool> Subscribe(Action<string> handler, string computerId, string encryptedRealtimeEventsApiKey);
        void Unsubscribe();
    }
}
