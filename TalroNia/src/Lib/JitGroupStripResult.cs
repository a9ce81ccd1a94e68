/*
 * Outcomes of removing a user from a group: removed, not a member, group gone, or error.
 */
using System.ServiceProcess;

namespace TalroNia.Lib {
    public enum JitGroupStripResult {
        Removed,
        NotMember,
        GroupGone,
        Error,
    }
}
