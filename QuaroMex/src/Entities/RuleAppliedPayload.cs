using System;
using QuaroMex.Entities;

namespace QuaroMex.Entities
{
	/// <summary>
	/// Top-level record for one applied elevation rule. Every field is public and mutable, and no
	/// constructor checks anything, so any field may be null.
	/// </summary>
	public class RuleAppliedPayload
	{
		public string RuleId;
		public string EventId;
		public string ElevationMode;
		public RuleAppliedPayloadData Data;
	}

	public class RuleAppliedPayloadData
	{
		public string RawPath;
		public RuleAppliedTrigger Trigger;
		public RuleAppliedUser User;
		public bool WasApproved;
		public bool WasIgnored;
		public string ElevationType;
		/// <summary>
		/// The field keeps the name spelled "Identifcation". Renaming it changes the member name,
		/// which code referring to it by name would no longer find.
		/// </summary>
		public RuleIdentificationCriteria IdentifcationCriteria;

		/// <summary>
		/// Assigns each argument to its field unchanged. Null references and any combination of
		/// WasApproved and WasIgnored, including both true, are accepted.
		/// </summary>
		public RuleAppliedPayloadData(string rawPath, RuleAppliedTrigger trigger, RuleAppliedUser user, bool wasApproved, bool wasIgnored, string elevationType, RuleIdentificationCriteria identifcationCriteria)
		{
			RawPath = rawPath;
			Trigger = trigger;
			User = user;
			WasApproved = wasApproved;
			WasIgnored = wasIgnored;
			ElevationType = elevationType;
			IdentifcationCriteria = identifcationCriteria;
		}
	}

	public class RuleAppliedTrigger
	{
		public string FilePath;
		public string FileName;
		public string OriginalFileName;
		public string FileVersion;
		public long FileSize;
		public string ProductName;
		public string ProductVersion;
		public string ProductCompany;
		public string FileDescription;
		public string FileHash;
		public bool IsPublisherCertVerified;
		public bool IsSigned;
		public string Icon;
		public string ClassId;
		public string UacTitle;
		public string Arguments;
		public PublisherCertInfo PublisherCertInfo;
		public int Version;
		/// <summary>
		/// The parameters are in the same order as the fields. Several adjacent ones are strings,
		/// so swapped arguments still compile.
		/// </summary>
		public RuleAppliedTrigger(string filePath, string fileName, string originalFileName, string fileVersion, long fileSize, string productName, string productVersion, string productCompany, string fileDescription, string fileHash, bool isPublisherCertVerified,
			bool isSigned, string icon, string classId, string uacTitle, string arguments, PublisherCertInfo publisherCertInfo, int version)
		{
			FilePath = filePath;
			FileName = fileName;
			OriginalFileName = originalFileName;
			FileVersion = fileVersion;
			FileSize = fileSize;
			ProductName = productName;
			ProductVersion = productVersion;
			ProductCompany = productCompany;
			FileDescription = fileDescription;
			FileHash = fileHash;
			IsPublisherCertVerified = isPublisherCertVerified;
			IsSigned = isSigned;
			Icon = icon;
			ClassId = classId;
			UacTitle = uacTitle;
			Arguments = arguments;
			PublisherCertInfo = publisherCertInfo;
			Version = version;
		}
	}

	public class RuleAppliedUser
	{
		public string Name;
		public string Domain;

		public RuleAppliedUser(string name, string domain)
		{
			Name = name;
			Domain = domain;
		}
	}
}
