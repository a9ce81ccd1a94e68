/*
 * Thin wrappers over QuaroMex.Lib.OfflineChallengeResponse: one builds a challenge code and hash,
 * the other checks user input against a response.
 */
namespace PelneTia.Lib
{
  public static class OfflineTechModeFlow
  {
    public static (string code, string hash) GenerateChallenge(string computerId, string offlinePublicKey)
    {
      return QuaroMex.Lib.OfflineChallengeResponse.GenerateChallenge(computerId, 1, offlinePublicKey);
    }

    public static bool ValidateResponse(string responseCodePlaintext, string userInput)
    {
      return QuaroMex.Lib.OfflineChallengeResponse.ValidateResponse(responseCodePlaintext, userInput);
    }
  }
}
