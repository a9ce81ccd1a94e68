/*
 * Declares a port that returns a list of Rule entries for a given Endpoint.
 */
using QuaroMex.Entities;
using System.Collections.Generic;

namespace TalroNia.Adapters.RulesGateway {
    interface IPort {
        List<Rule> GetAll(Endpoint endpoint);
    }
}
