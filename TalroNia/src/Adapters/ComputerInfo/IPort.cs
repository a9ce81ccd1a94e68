/*
 * Declares a port with one call that returns a domain as a string.
 */
namespace TalroNia.Adapters.ComputerInfo {
    interface IPort {
        string GetDomain();
    }
}
