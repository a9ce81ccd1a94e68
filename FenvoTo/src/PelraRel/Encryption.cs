using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace PelraRel
{
	class Encryption
	{
		public static string EncryptString(string toEncrypt, string encryptionKey)
		{
			if (string.IsNullOrEmpty(toEncrypt))
				throw new ArgumentException("toEncrypt");

			if (string.IsNullOrEmpty(encryptionKey))
				throw new ArgumentException("encryptionKey");

			Rfc2898DeriveBytes derivedKeyGenerator = new Rfc2898DeriveBytes(encryptionKey, Encoding.UTF8.GetBytes("ENCRYPTION_SALT_PLACEHOLDER"));
			byte[] plaintextBytes = Encoding.UTF8.GetBytes(toEncrypt);

			using (AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider())
			{
				cryptoProvider.Key = derivedKeyGenerator.GetBytes(cryptoProvider.KeySize / 8); // Set key to 32 bytes
				cryptoProvider.Mode = CipherMode.CBC; // Set CBC mode
				cryptoProvider.Padding = PaddingMode.PKCS7; // Set Padding to PKCS7

				using (ICryptoTransform encryptor = cryptoProvider.CreateEncryptor(cryptoProvider.Key, cryptoProvider.IV))
				{
					using (MemoryStream ms = new MemoryStream())
					{
						ms.Write(cryptoProvider.IV, 0, 16); // cryptoProvider.IV has 16 bytes, write it out so decryption can read it back

						using (CryptoStream cs = new CryptoStream(ms,
							encryptor,
							CryptoStreamMode.Write))
						{
							cs.Write(plaintextBytes, 0, plaintextBytes.Length); // write out the actual data stream
							cs.FlushFinalBlock();
						}

						return Convert.ToBase64String(ms.ToArray());  // return encrypted string
					}
				}
			}
		}

		public static string DecryptString(string encryptedString, string encryptionKey)
		{
			if (string.IsNullOrEmpty(encryptionKey))
				throw new ArgumentException("encryptionKey");

			Rfc2898DeriveBytes derivedKeyGenerator = new Rfc2898DeriveBytes(encryptionKey, Encoding.UTF8.GetBytes("ENCRYPTION_SALT_PLACEHOLDER"));
			using (AesCryptoServiceProvider cryptoProvider = new AesCryptoServiceProvider())
			{
				cryptoProvider.Key = derivedKeyGenerator.GetBytes(cryptoProvider.KeySize / 8); // Set key to 32 bytes

				using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptedString)))
				{
					byte[] iv = new byte[16];
					ms.Read(iv, 0, 16); // read the IV from the stream first
					cryptoProvider.IV = iv; //set CSP IV to the value we read from the stream

					using (ICryptoTransform decryptor = cryptoProvider.CreateDecryptor())
					{
						using (CryptoStream cs = new CryptoStream(ms,
							decryptor,
							CryptoStreamMode.Read))
						{
							using (StreamReader reader = new StreamReader(cs))
							{
								return reader.ReadToEnd();
							}
						}
					}
				}
			}
		}
	}
}
