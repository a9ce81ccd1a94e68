/*
 * Holds the rules for just-in-time group grants that must later be taken away: queueing a granted
 * user, telling a grant's timer whether a newer grant replaced it, stripping at the deadline, and
 * a periodic sweep over the queue. Directory operations and the log writer come in as delegates,
 * so the class keeps no state, and the caller owns the per-user generation dictionary.
 * QueueForRemoval removes and then re-adds a user's queue entry, and StripGrant leaves that entry
 * in place, so Sweep is what dequeues a user after a successful strip. ParseMemberQueuedAt and
 * LatestQueuedAt turn replication metadata into per-member add times.
 */
using AEDomainControllerAgent.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AEDomainControllerAgent.Lib
{
	public static class JitGroupRemoval
	{
		// Matches a <pszName>content</pszName> pair so its content can be escaped.
		private static readonly Regex NameElement = new Regex(@"<(psz\w+)>(.*?)</\1>", RegexOptions.Singleline);

		/// <summary>
		/// Due once the delay has fully passed, inclusive: an entry queued at 1000 with a delay of
		/// 500 is due at 1500 but not at 1499.
		/// </summary>
		public static bool IsDue(long queuedAtUnixMs, long removalDelayMs, long nowUnixMs)
		{
			return queuedAtUnixMs + removalDelayMs <= nowUnixMs;
		}

		/// <summary>
		/// Picks the earliest-created group and breaks ties by ObjectGuid, so the same set of
		/// groups always yields the same choice. Returns null for a null, empty or all-null input.
		/// </summary>
		public static RemovalQueueGroup SelectCanonicalQueueGroup(IEnumerable<RemovalQueueGroup> groups)
		{
			if (groups == null)
			{
				return null;
			}

			return groups.Where(group => group != null)
				.OrderBy(group => group.WhenCreated)
				.ThenBy(group => group.ObjectGuid)
				.FirstOrDefault();
		}

		/// <summary>
		/// Maps each present member DN, compared case-insensitively, to the Unix milliseconds of
		/// its last originating change. Skips entries for other attributes, entries without a DN,
		/// and entries whose ftimeDeleted year is past 1601. A later entry for the same DN
		/// overwrites an earlier one. An entry that fails to parse, including one missing a
		/// timestamp element, is dropped without a log line.
		/// </summary>
		public static Dictionary<string, long> ParseMemberQueuedAt(IEnumerable<string> replValueMetaData)
		{
			var queuedAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

			foreach (var entry in replValueMetaData ?? Enumerable.Empty<string>())
			{
				try
				{
					var value = ParseValueMetaData(entry);
					var memberDn = (string)value.Element("pszObjectDn");

					if (!string.Equals((string)value.Element("pszAttributeName"), "member", StringComparison.OrdinalIgnoreCase)
						|| string.IsNullOrEmpty(memberDn)
						|| ParseUtc((string)value.Element("ftimeDeleted")).Year > 1601)
					{
						continue;
					}

					queuedAt[memberDn] = ParseUtc((string)value.Element("ftimeLastOriginatingChange")).ToUnixTimeMilliseconds();
				}
				catch (Exception)
				{
				}
			}

			return queuedAt;
		}

		/// <summary>
		/// Tries a plain parse first and escapes the text inside psz elements only when that fails.
		/// &amp; is replaced before &lt; and &gt;, so the entities just added are not escaped
		/// again; CN=A&amp;B becomes CN=A&amp;amp;B.
		/// </summary>
		private static XElement ParseValueMetaData(string xml)
		{
			try
			{
				return XElement.Parse(xml);
			}
			catch (System.Xml.XmlException)
			{
				// The content of psz elements may hold unescaped markup characters.
				return XElement.Parse(NameElement.Replace(xml, match => "<" + match.Groups[1].Value + ">" + match.Groups[2].Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</" + match.Groups[1].Value + ">"));
			}
		}

		/// <summary>
		/// Timestamps with no offset are read as UTC, and any offset that is given is converted to
		/// UTC.
		/// </summary>
		private static DateTimeOffset ParseUtc(string value)
		{
			return DateTimeOffset.Parse(
				value,
				CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}

		// Returns the latest entry time, or 0 when any entry has no timestamp.
		public static long LatestQueuedAt(IEnumerable<long?> entryTimes)
		{
			// Starts at 0, so a null or empty input also gives 0 and negative times never win: {5,
			// 9, 7} gives 9, and {5, null} gives 0.
			long latest = 0;

			foreach (var entryTime in entryTimes ?? Enumerable.Empty<long?>())
			{
				if (!entryTime.HasValue)
				{
					return 0;
				}

				latest = Math.Max(latest, entryTime.Value);
			}

			return latest;
		}

		public static bool QueueForRemoval(
			Func<bool> EnsureRemovalQueueGroup,
			Func<string, bool> RemoveFromRemovalQueue,
			Func<string, bool> AddToRemovalQueue,
			Action<string> WriteLineLog,
			string userName)
		{
			if (string.IsNullOrEmpty(userName))
			{
				WriteLineLog("QueueForRemoval: username can not be null or empty");
				return false;
			}

			// The queue group must exist before an entry can be removed or added. Each step ends
			// the whole call at its first failure.
			if (!EnsureRemovalQueueGroup())
			{
				WriteLineLog("QueueForRemoval: could not ensure the removal queue group exists; abandoning grant for [" + userName + "]");
				return false;
			}

			// Drop any older queue entry first so the fresh grant time decides the removal,
			// never the time of an earlier grant.
			if (!RemoveFromRemovalQueue(userName))
			{
				WriteLineLog("QueueForRemoval: could not refresh [" + userName + "] in the removal queue; abandoning grant");
				return false;
			}

			// A grant that is not queued is never picked up by the sweep, so a failed add
			// fails the request.
			if (!AddToRemovalQueue(userName))
			{
				WriteLineLog("QueueForRemoval: could not add [" + userName + "] to the removal queue; abandoning grant");
				return false;
			}

			WriteLineLog("Queued [" + userName + "] for JIT admin-group removal");
			return true;
		}

		// Numbers grant requests per user so a stale timer can tell it was superseded by a
		// regrant and stand down.
		public static int NextGrantGeneration(ConcurrentDictionary<string, int> grantGenerations, string userName)
		{
			// The first grant for a user gets 1, and each later grant gets the previous value plus
			// one. A timer holding 1 after a regrant that got 2 sees IsLatestGrant return false.
			return grantGenerations.AddOrUpdate(userName, 1, (_, generation) => generation + 1);
		}

		public static bool IsLatestGrant(ConcurrentDictionary<string, int> grantGenerations, string userName, int generation)
		{
			// Also false when the user has no entry in the dictionary.
			return grantGenerations.TryGetValue(userName, out int latest) && latest == generation;
		}

		// Timed strip. Best effort: a failed strip leaves the queue entry for the sweep.
		public static void StripGrant(
			Func<string, bool> RemoveUserFromGroups,
			Func<bool> IsSuperseded,
			Action<string> WriteLineLog,
			string userName)
		{
			// Checked before group membership is touched, so a superseded timer changes nothing.
			if (IsSuperseded())
			{
				WriteLineLog("Grant timer for [" + userName + "] superseded by a later grant; leaving the strip to that grant's timer");
				return;
			}

			try
			{
				// Even a successful strip leaves the queue entry; only Sweep removes it.
				WriteLineLog(RemoveUserFromGroups(userName)
					? "Stripped [" + userName + "] at its grant deadline"
					: "Strip failed for [" + userName + "] at its grant deadline; it stays queued for the sweep");
			}
			catch (Exception e)
			{
				WriteLineLog("Error stripping [" + userName + "] at its grant deadline: " + e.Message + "; it stays queued for the sweep");
			}
		}

		// Periodic safety net: strips every queued account once its delay has passed, then
		// removes it from the queue on success.
		public static void Sweep(
			Func<List<QueuedRemoval>> ListRemovalQueue,
			Func<string, bool> RemoveUserFromGroups,
			Func<string, bool> RemoveFromRemovalQueue,
			Action<string> WriteLineLog,
			long removalDelayMs,
			long nowUnixMs)
		{
			List<QueuedRemoval> queued;
			try
			{
				// A null list counts as empty; a listing error ends this sweep after one log line.
				queued = ListRemovalQueue() ?? new List<QueuedRemoval>();
			}
			catch (Exception e)
			{
				WriteLineLog("JIT removal sweep: could not list the removal queue: " + e.Message);
				return;
			}

			WriteLineLog(string.Format("JIT removal sweep: {0} account(s) queued", queued.Count));

			foreach (QueuedRemoval removal in queued)
			{
				if (removal == null || string.IsNullOrEmpty(removal.Username))
				{
					continue;
				}

				if (!IsDue(removal.QueuedAtUnixMs, removalDelayMs, nowUnixMs))
				{
					WriteLineLog("[" + removal.Username + "] not yet due; leaving queued");
					continue;
				}

				try
				{
					// The entry is dequeued only after a successful strip, so a failed strip or a
					// failed dequeue leaves it for the next sweep, which strips again. Exceptions
					// are caught per entry, so one account's failure does not stop the rest.
					if (RemoveUserFromGroups(removal.Username))
					{
						if (RemoveFromRemovalQueue(removal.Username))
						{
							WriteLineLog("Stripped and dequeued [" + removal.Username + "]");
						}
						else
						{
							WriteLineLog("Stripped [" + removal.Username + "] but could not remove from queue; will retry on the next sweep");
						}
					}
					else
					{
						WriteLineLog("Strip failed for [" + removal.Username + "]; leaving queued for a later sweep");
					}
				}
				catch (Exception e)
				{
					WriteLineLog("Error sweeping [" + removal.Username + "]: " + e.Message + "; leaving queued for a later sweep");
				}
			}
		}
	}
}
