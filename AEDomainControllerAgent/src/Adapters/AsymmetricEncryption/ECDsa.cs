/*
 * Signs UTF-8 text with an ECDSA private key and verifies signatures with a public key, hashing
 * with SHA-256 through Windows CNG (ECDsaCng). Keys arrive as PEM text. Private keys must be
 * PKCS#8 under a BEGIN PRIVATE KEY header and are imported straight into CNG. Public keys must be
 * SubjectPublicKeyInfo under a BEGIN PUBLIC KEY header; the nested Asn1Reader parses them into a
 * CNG ECC public blob. Signatures travel as base64, and CNG works on the fixed-width r||s (IEEE
 * P1363) form, so DER signatures are unpacked into that form first. Key-loading and DER-parsing
 * failures are caught and become a null or false result.
 */
using QuaroMex.Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace AEDomainControllerAgent.Adapters.AsymmetricEncryption
{
	public class ECDsa : IPort
	{
		/// <summary>
		/// Returns the base64 of a P1363 signature over the UTF-8 bytes of message, which is r then
		/// s, each padded to the coordinate length (64 bytes in all for P-256). Returns null when
		/// either argument is empty or the key does not load as a PKCS#8 PEM.
		/// </summary>
		public string Sign(string message, string privateKey)
		{
			if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(privateKey))
				return null;

			byte[] messageBytes = Encoding.UTF8.GetBytes(message);

			ECDsaCng ecdsaCng;
			try
			{
				// Passing true selects the private-key loader, so a PEM under any other header,
				// such as BEGIN EC PRIVATE KEY, throws NotSupportedException and ends here as
				// null.
				ecdsaCng = LoadFromPem(privateKey, true);
			}
			catch (Exception)
			{
				return null;
			}

			// SignData(byte[]) hashes the message with this algorithm; both verify methods set the
			// same SHA-256 so their hash matches.
			ecdsaCng.HashAlgorithm = CngAlgorithm.Sha256;

			byte[] signature = ecdsaCng.SignData(messageBytes);

			return StringHelper.ByteArrayToBase64(signature);
		}

		/// <summary>
		/// Verifies a DER-encoded signature as per RFC 3279.
		/// </summary>
		public bool VerifySignatureDer(string message, string signatureBase64Der, string publicKey)
		{
			// All three inputs are required; an empty one fails verification before any key is
			// loaded.
			if (string.IsNullOrEmpty(message)
				|| string.IsNullOrEmpty(signatureBase64Der)
				|| string.IsNullOrEmpty(publicKey))
			{
				return false;
			}

			byte[] messageBytes = Encoding.UTF8.GetBytes(message);

			byte[] signatureBytes;
			ECDsaCng ecdsaCng;
			try
			{
				byte[] derSignature = Convert.FromBase64String(signatureBase64Der);
				ecdsaCng = LoadFromPem(publicKey);
				// Bytes per coordinate, rounding the curve's bit size up: 256 gives 32, 384 gives
				// 48, and 521 gives (521 + 7) / 8 = 66.
				int coordinateSize = (ecdsaCng.KeySize + 7) / 8;
				// Base64, key-loading and DER-shape errors in this block all become a false result
				// rather than an exception.
				signatureBytes = ConvertDerEcdsaSignatureToP1363(derSignature, coordinateSize);
			}
			catch (Exception)
			{
				return false;
			}

			ecdsaCng.HashAlgorithm = CngAlgorithm.Sha256;

			return ecdsaCng.VerifyData(messageBytes, signatureBytes);
		}

		/// <summary>
		/// Verifies a signature in IEEE P1363 format (base64-encoded, no DER wrapper).
		/// </summary>
		public bool VerifySignatureP1363(string message, string signature, string publicKey)
		{
			if (string.IsNullOrEmpty(message)
				|| string.IsNullOrEmpty(signature)
				|| string.IsNullOrEmpty(publicKey))
				return false;

			byte[] messageBytes = Encoding.UTF8.GetBytes(message);
			// These bytes go to CNG unchanged, so they must already be r||s at the key's
			// coordinate width, like the output of Sign.
			byte[] signatureBytes = Convert.FromBase64String(signature);

			ECDsaCng ecdsaCng;
			try
			{
				ecdsaCng = LoadFromPem(publicKey);
			}
			catch (Exception)
			{
				return false;
			}

			ecdsaCng.HashAlgorithm = CngAlgorithm.Sha256;

			return ecdsaCng.VerifyData(messageBytes, signatureBytes);
		}

		/// <summary>
		/// Unpacks DER SEQUENCE { INTEGER r, INTEGER s } into r||s, each left-padded to
		/// coordinateSize bytes. For P-256, a 33-byte r with a leading 0x00 sign byte and a 31-byte
		/// s become 32 + 32 = 64 bytes. Any wrong tag or out-of-range length throws.
		/// </summary>
		private static byte[] ConvertDerEcdsaSignatureToP1363(byte[] derSignature, int coordinateSize)
		{
			int offset = 0;

			if (derSignature.Length < 2 || derSignature[offset++] != 0x30)
				throw new Exception("Invalid DER signature: expected SEQUENCE");

			int sequenceLength = ReadAsn1Length(derSignature, ref offset);

			// The sequence length is checked only against the buffer; no bytes after s are read.
			if (offset + sequenceLength > derSignature.Length)
				throw new Exception("Invalid DER signature length");

			// Read r
			if (offset >= derSignature.Length || derSignature[offset++] != 0x02)
				throw new Exception("Invalid DER signature: expected INTEGER r");

			int rLength = ReadAsn1Length(derSignature, ref offset);

			if (offset + rLength > derSignature.Length)
				throw new Exception("Invalid DER signature: r length out of bounds");

			byte[] rBytes = new byte[rLength];
			Buffer.BlockCopy(derSignature, offset, rBytes, 0, rLength);
			offset += rLength;

			// Read s
			if (offset >= derSignature.Length || derSignature[offset++] != 0x02)
				throw new Exception("Invalid DER signature: expected INTEGER s");

			int sLength = ReadAsn1Length(derSignature, ref offset);

			if (offset + sLength > derSignature.Length)
				throw new Exception("Invalid DER signature: s length out of bounds");

			byte[] sBytes = new byte[sLength];
			Buffer.BlockCopy(derSignature, offset, sBytes, 0, sLength);

			// A new array is all zeros, which supplies the left padding for short integers.
			byte[] p1363 = new byte[coordinateSize * 2];
			CopyUnsignedIntegerToFixedSize(rBytes, p1363, 0, coordinateSize);
			CopyUnsignedIntegerToFixedSize(sBytes, p1363, coordinateSize, coordinateSize);

			return p1363;
		}

		/// <summary>
		/// Reads a DER length at offset and moves offset past it. In short form, a single byte
		/// below 0x80 is the length, so 0x45 gives 69. In long form, 0x80 plus a count of 1 to 4 is
		/// followed by that many big-endian bytes, so 0x81 0xC8 gives 200.
		/// </summary>
		private static int ReadAsn1Length(byte[] data, ref int offset)
		{
			if (offset >= data.Length)
				throw new Exception("Invalid ASN.1 length");

			int firstByte = data[offset++];

			if ((firstByte & 0x80) == 0)
				return firstByte;

			int lengthBytes = firstByte & 0x7F;

			if (lengthBytes == 0 || lengthBytes > 4)
				throw new Exception("Unsupported ASN.1 length encoding");

			if (offset + lengthBytes > data.Length)
				throw new Exception("Invalid ASN.1 length bytes");

			int length = 0;
			for (int i = 0; i < lengthBytes; i++)
			{
				length = (length << 8) | data[offset++];
			}

			return length;
		}

		/// <summary>
		/// Writes a big-endian unsigned integer right-aligned into size bytes of destination
		/// starting at destinationOffset. The bytes to its left are not written, so they stay zero
		/// in the caller's fresh array.
		/// </summary>
		private static void CopyUnsignedIntegerToFixedSize(byte[] value, byte[] destination, int destinationOffset, int size)
		{
			// Strip leading zero byte(s) used for positive sign in DER
			int srcOffset = 0;
			// Stops one byte short of the end, so a zero value keeps a single 0x00: 00 00 7F
			// becomes 7F, and a lone 00 stays 00.
			while (srcOffset < value.Length - 1 && value[srcOffset] == 0)
				srcOffset++;

			int srcLength = value.Length - srcOffset;

			// An integer longer than the coordinate after stripping cannot fit, for example 33
			// significant bytes for P-256.
			if (srcLength > size)
				throw new Exception("ECDSA integer exceeds expected coordinate size");

			// Left-pad with zeros to fixed size
			Buffer.BlockCopy(value, srcOffset, destination, destinationOffset + (size - srcLength), srcLength);
		}

		/// <summary>
		/// Loads a public key only, from a PEM under a BEGIN PUBLIC KEY header. The body is
		/// base64-decoded before the header is checked, so bad base64 throws FormatException even
		/// when the header is unsupported.
		/// </summary>
		public static ECDsaCng LoadFromPem(string pem)
		{
			byte[] der = DecodePem(pem);

			// Determine correct loader
			if (pem.Contains("BEGIN PUBLIC KEY"))
			{
				return LoadPublicKeyFromSpki(der);
			}

			throw new NotSupportedException("Unsupported PEM format");
		}

		/// <summary>
		/// With usePrivateKeyPemFormat false this is the public-key loader; with true, only a BEGIN
		/// PRIVATE KEY (PKCS#8) PEM is accepted.
		/// </summary>
		public static ECDsaCng LoadFromPem(string pem, bool usePrivateKeyPemFormat)
		{
			if (!usePrivateKeyPemFormat)
				return LoadFromPem(pem);

			byte[] der = DecodePem(pem);

			// Determine correct loader
			if (pem.Contains("BEGIN PRIVATE KEY"))
			{
				return LoadPrivateKeyFromPkcs8(der);
			}

			throw new NotSupportedException("Unsupported private PEM format");
		}

		private static ECDsaCng LoadPrivateKeyFromPkcs8(byte[] der)
		{
			// CNG can directly import PKCS#8 PRIVATE KEY
			var key = CngKey.Import(der, CngKeyBlobFormat.Pkcs8PrivateBlob);
			return new ECDsaCng(key);
		}

		/// <summary>
		/// Walks SubjectPublicKeyInfo: SEQUENCE { SEQUENCE { OID ecPublicKey, OID curve }, BIT
		/// STRING point }. ReadSequence consumes only a tag and a length, so each call steps into
		/// the sequence rather than over it, and the next read lands on its first element.
		/// </summary>
		private static ECDsaCng LoadPublicKeyFromSpki(byte[] der)
		{
			var reader = new Asn1Reader(der);

			reader.ReadSequence();               // SubjectPublicKeyInfo
			reader.ReadSequence();               // AlgorithmIdentifier
			reader.ReadOid();                    // id-ecPublicKey

			string curveOid = reader.ReadOid();  // curve
			// Any curve other than P-256, P-384 or P-521 is rejected before the point is read.
			int keySize = GetKeySizeFromCurveOid(curveOid);

			byte[] publicKey = reader.ReadBitString();

			// Points with a 0x02 or 0x03 prefix are rejected, because the blob below needs both X
			// and Y.
			if (publicKey[0] != 0x04)
				throw new Exception("Only uncompressed EC points supported");

			// 0x04 | X | Y
			int coordLen = (publicKey.Length - 1) / 2;

			// For a 65-byte P-256 point, coordLen is (65 - 1) / 2 = 32, so X is bytes 1 to 32 and
			// Y is bytes 33 to 64.
			byte[] x = publicKey.Skip(1).Take(coordLen).ToArray();
			byte[] y = publicKey.Skip(1 + coordLen).Take(coordLen).ToArray();

			// Build CNG blob
			byte[] blob = BuildEccPublicBlob(x, y, keySize);

			var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
			return new ECDsaCng(key);
		}

		/// <summary>
		/// Drops each line that starts with five dashes (the BEGIN and END lines) and trims the
		/// rest, which also strips the \r of CRLF endings, then decodes the joined base64.
		/// </summary>
		private static byte[] DecodePem(string pem)
		{
			var lines = pem
				.Split('\n')
				.Where(l => !l.StartsWith("-----"))
				.Select(l => l.Trim());

			string base64 = string.Join("", lines);
			return Convert.FromBase64String(base64);
		}

		private static int GetKeySizeFromCurveOid(string oid)
		{
			switch (oid)
			{
				case "1.2.840.10045.3.1.7": return 256; // prime256v1
				case "1.3.132.0.34": return 384;       // secp384r1
				case "1.3.132.0.35": return 521;       // secp521r1
				default:
					throw new NotSupportedException("Unsupported curve OID: " + oid);
			}
		}

		/// <summary>
		/// Lays out the CNG ECC public blob as the 8-byte header followed by X and Y back to back,
		/// so a P-256 key gives 8 + 32 * 2 = 72 bytes. The coordinate length is taken from x, so y
		/// must be the same length.
		/// </summary>
		private static byte[] BuildEccPublicBlob(byte[] x, byte[] y, int keySize)
		{
			int coordLen = x.Length;
			int total = 8 + coordLen * 2;

			byte[] blob = new byte[total];

			// Header
			WriteHeader(blob, keySize, isPrivate: false);

			// X || Y
			Buffer.BlockCopy(x, 0, blob, 8, coordLen);
			Buffer.BlockCopy(y, 0, blob, 8 + coordLen, coordLen);

			return blob;
		}

		/// <summary>
		/// Same layout as the public blob with the private scalar d appended, so P-256 gives 8 + 32
		/// * 3 = 104 bytes.
		/// </summary>
		private static byte[] BuildEccPrivateBlob(byte[] x, byte[] y, byte[] d, int keySize)
		{
			int coordLen = x.Length;
			int total = 8 + coordLen * 3;

			byte[] blob = new byte[total];

			WriteHeader(blob, keySize, isPrivate: true);

			Buffer.BlockCopy(x, 0, blob, 8, coordLen);
			Buffer.BlockCopy(y, 0, blob, 8 + coordLen, coordLen);
			Buffer.BlockCopy(d, 0, blob, 8 + coordLen * 2, coordLen);

			return blob;
		}

		/// <summary>
		/// Fills the first 8 bytes of the blob. These are a 4-byte magic chosen by key size and by
		/// whether the key is private, then the coordinate length in bytes (66 for 521).
		/// BitConverter writes both in the machine's byte order. A key size other than 256, 384 or
		/// 521 leaves the magic at 0.
		/// </summary>
		private static void WriteHeader(byte[] blob, int keySize, bool isPrivate)
		{
			uint magic = 0;

			if (keySize == 256)
				magic = isPrivate ? 0x32534345U : 0x31534345U;
			else if (keySize == 384)
				magic = isPrivate ? 0x34534345U : 0x33534345U;
			else if (keySize == 521)
				magic = isPrivate ? 0x36534345U : 0x35534345U;

			BitConverter.GetBytes(magic).CopyTo(blob, 0);
			BitConverter.GetBytes((keySize + 7) / 8).CopyTo(blob, 4);
		}

		/// <summary>
		/// Forward-only DER reader over one byte array. Each Read method checks the expected tag,
		/// reads the length and advances the shared offset, so calls must follow the order of the
		/// encoded structure.
		/// </summary>
		private class Asn1Reader
		{
			private readonly byte[] _data;
			private int _offset;

			public Asn1Reader(byte[] data)
			{
				_data = data;
				_offset = 0;
			}

			public void ReadSequence()
			{
				ReadTag(0x30);
				ReadLength();
			}

			public int ReadInteger()
			{
				ReadTag(0x02);
				int length = ReadLength();

				int value = 0;
				for (int i = 0; i < length; i++)
				{
					value = (value << 8) | _data[_offset++];
				}

				return value;
			}

			public byte[] ReadOctetString()
			{
				ReadTag(0x04);
				int length = ReadLength();

				byte[] result = new byte[length];
				Buffer.BlockCopy(_data, _offset, result, 0, length);
				_offset += length;

				return result;
			}

			/// <summary>
			/// Returns the content after the unused-bits byte, so a 66-byte BIT STRING yields 65
			/// bytes.
			/// </summary>
			public byte[] ReadBitString()
			{
				ReadTag(0x03);
				int length = ReadLength();

				_offset++; // skip unused bits count

				byte[] result = new byte[length - 1];
				Buffer.BlockCopy(_data, _offset, result, 0, length - 1);
				_offset += length - 1;

				return result;
			}

			/// <summary>
			/// Turns an OBJECT IDENTIFIER into dotted text. The first byte packs two arcs as 40 * a
			/// + b, so 0x2A gives 1.2. Each later arc is base-128 with the high bit marking
			/// continuation, so 0x86 0x48 gives 6 * 128 + 72 = 840.
			/// </summary>
			public string ReadOid()
			{
				ReadTag(0x06);
				int length = ReadLength();

				int end = _offset + length;

				byte first = _data[_offset++];
				int a = first / 40;
				int b = first % 40;

				string oid = $"{a}.{b}";

				long value = 0;

				while (_offset < end)
				{
					byte part = _data[_offset++];
					value = (value << 7) | (part & 0x7F);

					if ((part & 0x80) == 0)
					{
						oid += $".{value}";
						value = 0;
					}
				}

				return oid;
			}

			public void ReadTagged(byte expectedTag)
			{
				ReadTag(expectedTag);
				ReadLength();
			}

			public byte PeekTag()
			{
				return _data[_offset];
			}

			private void ReadTag(byte expected)
			{
				byte tag = _data[_offset++];
				if (tag != expected)
					throw new Exception($"ASN.1 tag mismatch. Expected 0x{expected:X2}, got 0x{tag:X2}");
			}

			/// <summary>
			/// Reads the same short and long DER length forms as ReadAsn1Length.
			/// </summary>
			private int ReadLength()
			{
				byte first = _data[_offset++];

				if ((first & 0x80) == 0)
					return first;

				int lengthBytes = first & 0x7F;
				int length = 0;

				for (int i = 0; i < lengthBytes; i++)
				{
					length = (length << 8) | _data[_offset++];
				}

				return length;
			}
		}
	}
}
