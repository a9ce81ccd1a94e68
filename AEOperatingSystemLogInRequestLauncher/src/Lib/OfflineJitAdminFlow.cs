namespace AEOperatingSystemLogInRequestLauncher.Lib
{
    /// <summary>
    /// The JIT log-in side of the offline challenge/response (the technician mode launcher has
    /// its own, with purpose code 1).
    /// </summary>
    public static class OfflineJitAdminFlow
    {
        /// <summary>
        /// Purpose code 2 marks the challenge as a JIT log-in.
        /// </summary>
        public const int PURPOSE_JIT_LOG_IN = 2;

        public static (string challenge, string responseCodePlaintext) GenerateChallenge(string computerId, string offlinePublicKey)
        {
            return QuaroMex.Lib.OfflineChallengeResponse.GenerateChallenge(computerId, PURPOSE_JIT_LOG_IN, offlinePublicKey);
        }

        public static bool ValidateResponse(string responseCodePlaintext, string userInput)
        {
            return QuaroMex.Lib.OfflineChallengeResponse.ValidateResponse(responseCodePlaintext, userInput);
        }
    }
}
