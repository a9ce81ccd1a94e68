using System.Security.Cryptography;
using System.Text;

namespace QuaroMex.Adapters.PasswordGenerator
{
    /// <summary>
    /// Random passwords from the cryptographic random number generator.
    /// </summary>
    public class RNGCrypto
    {
        private const string Characters =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&()*+,-./:;<=>?@[]^_{|}~";

        public string Generate(int length)
        {
            var password = new StringBuilder(length);
            var buffer = new byte[1];
            using (var rng = new RNGCryptoServiceProvider())
            {
                while (password.Length < length)
                {
                    rng.GetBytes(buffer);
                    // Bytes past the last whole multiple of the set size are dropped, so every
                    // character is equally likely.
                    if (buffer[0] >= 256 - 256 % Characters.Length)
                        continue;
                    password.Append(Characters[buffer[0] % Characters.Length]);
                }
            }
            return password.ToString();
        }
    }
}
