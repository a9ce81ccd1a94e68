using System;
using System.Linq;
using QuaroMex.Lib;

namespace PelneTia.Lib
{
  /// <summary>
  /// Input rules of the offline response code: 8 characters of the shared alphabet, typed in any
  /// case; wrong codes pause 2 s, and from the 4th miss on 2 min (as the JIT launcher does).
  /// </summary>
  public static class OfflineChallengePolicy
  {
    private const int CooldownAttemptThreshold = 4;
    private static readonly TimeSpan ShortCooldown = TimeSpan.FromMilliseconds(2000);
    private static readonly TimeSpan LongCooldown = TimeSpan.FromMilliseconds(120000);

    public static bool IsResponseCodeChar(char c)
    {
      return OfflineChallengeResponse.ResponseCodeAlphabet.IndexOf(char.ToUpperInvariant(c)) >= 0;
    }

    public static string SanitizeResponseCode(string raw)
    {
      var kept = new string((raw ?? string.Empty).Where(IsResponseCodeChar).Select(char.ToUpperInvariant).ToArray());
      return kept.Length > OfflineChallengeResponse.ResponseCodeLength
        ? kept.Substring(0, OfflineChallengeResponse.ResponseCodeLength)
        : kept;
    }

    public static bool IsResponseCodeComplete(string text)
    {
      return text != null
        && text.Length == OfflineChallengeResponse.ResponseCodeLength
        && text.All(IsResponseCodeChar);
    }

    public static TimeSpan RetryCooldown(int failedAttempts)
    {
      return failedAttempts >= CooldownAttemptThreshold ? LongCooldown : ShortCooldown;
    }
  }
}
