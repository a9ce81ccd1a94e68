/*
 * Looks up certificate authority public keys kept as .pem files in one directory, by default a
 * certificates folder beside the running assembly. A key file is matched by the first 16
 * characters of a fingerprint at the end of its file name.
 */
using System;
using System.IO;
using System.Linq;

namespace AEDomainControllerAgent.Adapters.CertificateAuthorityStore
{
	public class FileSystem : IPort
	{
		public const string DIRECTORY_NAME = "certificates";

		private const int FINGERPRINT_PREFIX_LENGTH = 16;

		private readonly string _directoryPath;

		public FileSystem()
			: this(Path.Combine(Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), DIRECTORY_NAME))
		{
		}

		public FileSystem(string directoryPath)
		{
			_directoryPath = directoryPath;
		}

		public bool HasAny()
		{
			try
			{
				if (!Directory.Exists(_directoryPath))
					return false;

				return Directory.EnumerateFiles(_directoryPath, "*.pem", SearchOption.TopDirectoryOnly).Any();
			}
			catch (Exception)
			{
				// On error, assume certificates are present.
				return true;
			}
		}

		/// <summary>
		/// Returns the text of the single top-level file whose name ends in the fingerprint's first
		/// 16 characters plus .pem, so a fingerprint starting 0123456789abcdef finds
		/// ca-0123456789abcdef.pem. Returns null when the fingerprint is shorter than 16
		/// characters, the directory is missing, or zero or several files match.
		/// </summary>
		public string GetPublicKeyByFingerprint(string certificateAuthorityFingerprint)
		{

			if (string.IsNullOrEmpty(certificateAuthorityFingerprint))
				return null;

			if (certificateAuthorityFingerprint.Length < FINGERPRINT_PREFIX_LENGTH)
				return null;

			if (!Directory.Exists(_directoryPath))
				return null;

			string fingerprintFirst16 = certificateAuthorityFingerprint.Substring(0, FINGERPRINT_PREFIX_LENGTH);

			var keyFiles = Directory.EnumerateFiles(_directoryPath, $"*{fingerprintFirst16}.pem", SearchOption.TopDirectoryOnly);

			if (keyFiles.Count() != 1)
				return null;

			return File.ReadAllText(keyFiles.ElementAt(0));
		}
	}
}
