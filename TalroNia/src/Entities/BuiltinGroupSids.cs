/*
 * String SIDs in the builtin S-1-5-32 domain, named for the Administrators and Users groups.
 */
namespace TalroNia.Entities {
    public static class BuiltinGroupSids {
        public const string Administrators = "S-1-5-32-544";
        public const string Users = "S-1-5-32-545";
    }
}
