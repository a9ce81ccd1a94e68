using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace QuaroMex.Adapters.AsymmetricEncryption
{
    /// <summary>
    /// RSA with OAEP-SHA256 padding (RFC 8017) in managed code, for runtimes whose RSACng is not
    /// implemented (Mono). It reads and writes the same XML keys and ciphertexts as RSACng.
    /// </summary>
    internal sealed class ManagedRsa : RSA
    {
        private RSAParameters parameters;
        private bool hasKey;

        /// <summary>
        /// RSACng where the runtime has it, this class elsewhere.
        /// </summary>
        internal static RSA Create()
        {
            try
            {
                return new RSACng();
            }
            catch (Exception e) when (e is NotImplementedException || e is PlatformNotSupportedException)
            {
                return new ManagedRsa();
            }
        }

        public override string SignatureAlgorithm => "RSA";
        public override string KeyExchangeAlgorithm => "RSA-OAEP";

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (!hasKey)
            {
                // Like RSACng, a new instance makes its 2048-bit key on first use.
                using (var generator = new RSACryptoServiceProvider(2048))
                    ImportParameters(generator.ExportParameters(true));
            }
            var result = new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };
            if (includePrivateParameters)
            {
                if (parameters.D == null)
                    throw new CryptographicException("The key has no private part.");
                result.D = parameters.D; result.P = parameters.P; result.Q = parameters.Q;
                result.DP = parameters.DP; result.DQ = parameters.DQ; result.InverseQ = parameters.InverseQ;
            }
            return result;
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            this.parameters = parameters;
            hasKey = true;
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            CheckPadding(padding);
            var key = ExportParameters(false);
            int k = key.Modulus.Length, hLen = 32;
            if (data.Length > k - 2 * hLen - 2)
                throw new CryptographicException("The data is too long for the key.");
            using (var sha256 = SHA256.Create())
            using (var random = RandomNumberGenerator.Create())
            {
                // DB = lHash || zeros || 0x01 || message, masked by the seed and the seed by DB.
                var db = new byte[k - hLen - 1];
                sha256.ComputeHash(new byte[0]).CopyTo(db, 0);
                db[db.Length - data.Length - 1] = 1;
                data.CopyTo(db, db.Length - data.Length);
                var seed = new byte[hLen];
                random.GetBytes(seed);
                Xor(db, Mgf1(sha256, seed, db.Length));
                Xor(seed, Mgf1(sha256, db, hLen));
                var encoded = new byte[k];
                seed.CopyTo(encoded, 1);
                db.CopyTo(encoded, 1 + hLen);
                return ToBytes(BigInteger.ModPow(ToInteger(encoded), ToInteger(key.Exponent), ToInteger(key.Modulus)), k);
            }
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            CheckPadding(padding);
            var key = ExportParameters(true);
            int k = key.Modulus.Length, hLen = 32;
            var encoded = ToBytes(BigInteger.ModPow(ToInteger(data), ToInteger(key.D), ToInteger(key.Modulus)), k);
            using (var sha256 = SHA256.Create())
            {
                var seed = encoded.Skip(1).Take(hLen).ToArray();
                var db = encoded.Skip(1 + hLen).ToArray();
                Xor(seed, Mgf1(sha256, db, hLen));
                Xor(db, Mgf1(sha256, seed, db.Length));
                int separator = Array.IndexOf(db, (byte)1, hLen);
                if (encoded[0] != 0 || !db.Take(hLen).SequenceEqual(sha256.ComputeHash(new byte[0]))
                    || separator < 0 || db.Skip(hLen).Take(separator - hLen).Any(b => b != 0))
                    throw new CryptographicException("The data could not be decrypted with this key.");
                return db.Skip(separator + 1).ToArray();
            }
        }

        private static void CheckPadding(RSAEncryptionPadding padding)
        {
            if (padding != RSAEncryptionPadding.OaepSHA256)
                throw new CryptographicException("Only OAEP-SHA256 padding is supported.");
        }

        private static byte[] Mgf1(HashAlgorithm hash, byte[] seed, int length)
        {
            var mask = new byte[length];
            for (int counter = 0, offset = 0; offset < length; counter++, offset += 32)
            {
                var block = hash.ComputeHash(seed.Concat(BitConverter.GetBytes(counter).Reverse()).ToArray());
                Array.Copy(block, 0, mask, offset, Math.Min(block.Length, length - offset));
            }
            return mask;
        }

        private static void Xor(byte[] target, byte[] mask)
        {
            for (int i = 0; i < target.Length; i++)
                target[i] ^= mask[i];
        }

        private static BigInteger ToInteger(byte[] bigEndian)
        {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }

        private static byte[] ToBytes(BigInteger value, int length)
        {
            var littleEndian = value.ToByteArray();
            var result = new byte[length];
            for (int i = 0; i < Math.Min(length, littleEndian.Length); i++)
                result[length - 1 - i] = littleEndian[i];
            return result;
        }
    }
}
