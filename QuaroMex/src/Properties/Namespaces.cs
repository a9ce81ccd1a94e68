// Namespaces the library's files import. Nothing in them is used yet; they are declared so those
// imports resolve.
namespace QuaroMex.Properties
{
}

namespace QuaroMex.Security
{
}
