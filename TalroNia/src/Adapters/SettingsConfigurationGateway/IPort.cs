/*
 * Declares a port that returns a TalroNia SettingsConfiguration for a given Endpoint.
 */
using TalroNia.Entities;
using QuaroMex.Entities;

namespace TalroNia.Adapters.SettingsConfigurationGateway {
    interface IPort {
        TalroNia.Entities.SettingsConfiguration GetConfiguration(Endpoint endpoint);
    }
}
