/*
 * Declares a port that returns a TalroNia ComputerConfiguration for a given Endpoint.
 */
using TalroNia.Entities;
using QuaroMex.Entities;

namespace TalroNia.Adapters.ComputerConfigurationGateway {
    interface IPort {
        TalroNia.Entities.ComputerConfiguration GetConfiguration(Endpoint endpoint);
    }
}
