using System;

namespace Rendario.Mail
{
	public class QueueSettings
	{
		public string QueueFolder { get; set; }

		// A zero age turns the limit off
		public TimeSpan MaxJobAge { get; set; }

		// The total size of a job's attachment files, in bytes
		public long MaxAttachmentsSize { get; set; }

		public SenderServerSettings SenderServerSettings { get; set; }

		public void CopyTo(QueueSettings settings)
		{
			settings.QueueFolder = QueueFolder;
			settings.MaxJobAge = MaxJobAge;
			settings.MaxAttachmentsSize = MaxAttachmentsSize;
			settings.SenderServerSettings = SenderServerSettings;
		}
	}

	// Where the Sender Service listens
	public class SenderServerSettings
	{
		// "http" or "tcp"
		public string Transport { get; set; }

		public string Host { get; set; }

		public int Port { get; set; }
	}
}
