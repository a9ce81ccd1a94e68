/*
 * Declares a port with one call that returns a maximum version as a string.
 */
namespace TalroNia.Adapters.DotNetVersion {
    interface IPort {
        string GetMaxVersion();
    }
}
