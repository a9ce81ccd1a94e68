/*
 * Stores, for each user SID, a list of group SID strings as a multi-string registry value under
 * one key, by default under HKEY_LOCAL_MACHINE. Each method opens its own key handle and disposes
 * it before returning. Reads and deletes do nothing when the key is missing, while Set creates the
 * key on first use.
 */
using TalroNia.Lib;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace TalroNia.Adapters
{
    public sealed class JitGroupStripRecords : IJitGroupStripRecords
    {
        public const string KeyPath = @"SOFTWARE\ValnoRio\JitGroupStrips";

        private readonly RegistryKey root;
        private readonly string path;

        public JitGroupStripRecords(RegistryKey root = null, string path = KeyPath)
        {
            this.root = root ?? Registry.LocalMachine;
            this.path = path;
        }

        public List<string> Sids()
        {
            using (var key = root.OpenSubKey(path))
            {
                // Only value names that begin with "S-1-" are returned, so other values under the
                // key are ignored; a missing key gives an empty list rather than null.
                return key?.GetValueNames()
                    .Where(name => name.StartsWith("S-1-", System.StringComparison.Ordinal))
                    .ToList() ?? new List<string>();
            }
        }

        public List<string> Get(string userSid)
        {
            using (var key = root.OpenSubKey(path))
            {
                // Returns null when the key or the value is missing, or when the value is not
                // stored as a string array.
                return (key?.GetValue(userSid) as string[])?.ToList();
            }
        }

        public void Set(string userSid, List<string> groupSids)
        {
            using (var key = root.CreateSubKey(path))
            {
                key.SetValue(userSid, groupSids.ToArray(), RegistryValueKind.MultiString);
            }
        }

        public void Delete(string userSid)
        {
            using (var key = root.OpenSubKey(path, true))
            {
                // Passing false for throwOnMissingValue lets a delete of an absent value pass
                // silently; a missing key is also a no-op.
                key?.DeleteValue(userSid, false);
            }
        }
    }
}
