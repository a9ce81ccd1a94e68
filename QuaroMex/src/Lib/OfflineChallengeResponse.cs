using System;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Offline challenge/response used when the API cannot be reached. The computer makes a random
    /// response code and seals it, with the purpose and the time, under the organization's offline
    /// public key; only the holder of the private key (the admin's mobile app, through the
    /// server) can read the code back to the user, who types it in.
    /// </summary>
    public static class OfflineChallengeResponse
    {
        /// <summary>
        /// Response codes are 8 characters from this alphabet: capitals and digits without the
        /// look-alikes 0/O and 1/I. 32 symbols, so each random byte maps without bias.
        /// </summary>
        public const string ResponseCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        public const int ResponseCodeLength = 8;

        /// <summary>
        /// Returns the challenge envelope (JSON: version, computer id and the sealed data) and the
        /// response code in plain text, which the caller keeps to check the typed answer.
        /// offlinePublicKeyBase64 is the Base64 of the RSA public key as a .NET XML key string
        /// (the form keys are exchanged in, see AsymmetricEncryption.AesRsa). The sealed data is
        /// RSA-OAEP (SHA-1) of the JSON {code, purpose, issuedAt (Unix ms)}.
        /// </summary>
        public static (string challenge, string responseCodePlaintext) GenerateChallenge(string computerId, int purpose, string offlinePublicKeyBase64)
        {
            var code = new char[ResponseCodeLength];
            var random = new byte[ResponseCodeLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            for (int i = 0; i < code.Length; i++)
            {
                code[i] = ResponseCodeAlphabet[random[i] % ResponseCodeAlphabet.Length];
            }
            var responseCode = new string(code);

            var secret = JsonConvert.SerializeObject(new
            {
                code = responseCode,
                purpose,
                issuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });

            byte[] sealedData;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(StringHelper.Base64ToString(offlinePublicKeyBase64));
                sealedData = rsa.Encrypt(StringHelper.StringToByteArray(secret), true);
            }

            var challenge = JsonConvert.SerializeObject(new
            {
                version = 1,
                computerId,
                data = StringHelper.ByteArrayToBase64(sealedData)
            });
            return (challenge, responseCode);
        }

        /// <summary>
        /// The text put in the challenge QR code: the envelope as Base64 of its UTF-8 bytes.
        /// </summary>
        public static string EncodeOfflineChallengeData(string challenge)
        {
            return StringHelper.StringToBase64(challenge);
        }

        /// <summary>
        /// True when the typed input, ignoring surrounding spaces and letter case, is the response
        /// code. Every character is compared, so the time taken does not tell where a wrong code
        /// differs.
        /// </summary>
        public static bool ValidateResponse(string responseCodePlaintext, string userInput)
        {
            if (string.IsNullOrEmpty(responseCodePlaintext) || userInput == null)
            {
                return false;
            }
            var expected = responseCodePlaintext.ToUpperInvariant();
            var given = userInput.Trim().ToUpperInvariant();
            if (given.Length != expected.Length)
            {
                return false;
            }
            int difference = 0;
            for (int i = 0; i < expected.Length; i++)
            {
                difference |= expected[i] ^ given[i];
            }
            return difference == 0;
        }
    }
}
