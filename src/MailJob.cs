using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Rendario.Mail
{
	/// <summary>
	/// A mail job as its job file holds it (see README.md for an example).
	/// </summary>
	public class MailJob
	{
		public class Attachment
		{
			// The name the mail shows
			[XmlAttribute]
			public string Name { get; set; }

			// The file that holds the attachment's bytes
			[XmlAttribute]
			public string FileName { get; set; }
		}

		private DateTime creationDateTimeUtc;

		public DateTime CreationDateTimeUtc
		{
			get
			{
				return creationDateTimeUtc;
			}
			set
			{
				// A time with a zone is converted to UTC; a time without one is taken as UTC.
				creationDateTimeUtc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
			}
		}

		[XmlArrayItem("Recipient")]
		public string[] Recipients { get; set; }

		public string Subject { get; set; }

		public bool IsHtmlBody { get; set; }

		public string Body { get; set; }

		public List<Attachment> Attachments { get; set; } = new List<Attachment>();

		// A file that is not a job throws InvalidOperationException
		public static MailJob ReadJobFromFile(string fileName)
		{
			using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				return (MailJob)new XmlSerializer(typeof(MailJob)).Deserialize(stream);
			}
		}
	}
}
