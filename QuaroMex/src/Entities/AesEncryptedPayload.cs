/*
 * Carries ciphertext, an encrypted key and an IV as byte arrays, with no logic.
 */
using System;

namespace QuaroMex.Entities
{
    public class AesEncryptedPayload
    {
        public Byte[] EncryptedData { get; set; }
        public Byte[] EncryptedKey { get; set; }
        public Byte[] IV { get; set; }
    }
}
