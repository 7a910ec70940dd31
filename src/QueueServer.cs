/*
 * Moves mail jobs from a queue folder to the Sender Service. Start launches a QueueHandler thread
 * and then a JobFolderMonitor. Each job file the monitor reports is parsed on the monitor thread,
 * dropped if outdated, and enqueued. The handler thread then loads the job's attachments, sends
 * the job through the client, and deletes the job and attachment files once the send succeeds. A
 * job whose send fails or is cut short keeps its file, so a later folder scan queues it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Rendario.Mail
{
	public class QueueServer : Stoppable
	{
		internal const string UnexpectedCriticalErrorEventLogMessage = "Please, restart the Queue Service to continue operation.";
		private const string CheckSettingsEventLogMessage = "Please, check the Queue Service configuration settings and data folder permissions.";
		private const string UnexpectedErrorEventLogMessage = "You may need to restart the Queue Service to continue operation.";
		private const string CheckConnectionWithSenderEventLogMessage =
			"Please, check the Queue Service uses correct settings to communicate with the Sender Service, the Sender Service is running and its configuration is correct.";
		/// <summary>
		/// Wait before the first retry when the Sender Service is busy or not ready; the second
		/// retry waits five seconds.
		/// </summary>
		const int SenderBusyFirstTimeoutSeconds = 1;
		const int SenderBusySecondTimeoutSeconds = 5;

		/// <summary>
		/// From the third retry on, the wait is 20 plus random.Next(19) + 1 - 10 seconds: Next
		/// gives 0 to 18, so the wait falls between 11 and 29 seconds.
		/// </summary>
		const int SenderBusyBaseTimeoutSeconds = 20;
		const int SenderBusyRandomTimeoutSeconds = 10;

		const int DefaultRescanTimeoutSeconds = 300;

		private JobFolderMonitor jobFolderMonitor;
		private QueueHandler queueHandler;
		private bool isStarted;
		private readonly ILogger logger;
		private ISenderContractClient client;
		/// <summary>
		/// TimeSpan.Zero turns off discarding by age.
		/// </summary>
		private TimeSpan maxJobAge;
		private QueueSettings queueSettings;
		private Random random;

		public QueueServer(ILogger inLogger)
		{
			logger = inLogger ?? new SilentLogger();
			queueSettings = new QueueSettings();
			random = new Random();
		}

		public ILogger Logger
		{
			get
			{
				return logger;
			}
		}

		/// <summary>
		/// The handler is started before the monitor because the monitor's first scan enqueues at
		/// once, and Enqueue ignores jobs while the handler isn't started. If the monitor fails to
		/// start, the handler is stopped and the exception rethrown, so isStarted stays false.
		/// </summary>
		public void Start(QueueSettings settings, ISenderContractClient inClient, int rescanTimeoutSeconds)
		{
			if (isStarted)
			{
				throw new QueueServerException("Queue Server was started already.");
			}
			settings.CopyTo(queueSettings);
			maxJobAge = settings.MaxJobAge;
			client = inClient;
			ResetStop();
			queueHandler = new QueueHandler(Logger);
			queueHandler.Start(OnNewMailJob);
			try
			{
				jobFolderMonitor = new JobFolderMonitor(rescanTimeoutSeconds);
				jobFolderMonitor.Start(settings.QueueFolder, OnNewJobFile);
			}
			catch
			{
				queueHandler.Stop(int.MaxValue);
				throw;
			}
			isStarted = true;
		}

		public void Start(QueueSettings settings, ISenderContractClient inClient)
		{
			Start(settings, inClient, DefaultRescanTimeoutSeconds);
		}

		/// <summary>
		/// SetStop comes first so that callbacks already running give up at their next IsStopped
		/// check. Then no new files are reported, the handler thread is joined within the timeout,
		/// and the client's channel factory is closed. The method returns true in every case.
		/// </summary>
		public bool Stop(int millisecondsTimeout)
		{
			if (isStarted)
			{
				SetStop();
				jobFolderMonitor.Stop();
				queueHandler.Stop(millisecondsTimeout);
				client.Stop();
				isStarted = false;
			}
			return true;
		}

		/// <summary>
		/// Does not close the client; WaitStopped does that once the handler thread has ended, and
		/// isStarted stays true until then.
		/// </summary>
		public void StopAsync()
		{
			if (isStarted)
			{
				SetStop();
				queueHandler.StopAsync();
				jobFolderMonitor.Stop();
			}
		}

		public bool WaitStopped(int millisecondsTimeout)
		{
			if (queueHandler.WaitStopped(millisecondsTimeout))
			{
				client.Stop();
				isStarted = false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs on the monitor thread. An IOException, such as a file still being written, is
		/// retried up to 8 times with a 1 ms sleep between attempts. Any other exception ends the
		/// attempt at once. A file that can't be read stays in the folder and is tried again on the
		/// next scan.
		/// </summary>
		private void OnNewJobFile(string fileName)
		{
			if (IsStopped())
			{
				return;
			}
			Logger.Log(LogLevel.Detailed, "The mail job detected ({0}).", Path.GetFileName(fileName));
			MailJob mailJob = null;
			try
			{
				for (int retry = 0; retry < 8; retry++)
				{
					try
					{
						mailJob = MailJob.ReadJobFromFile(fileName);
						break;
					}
					catch (IOException e)
					{
						Logger.Log(LogLevel.Quiet, "I/O error reading a mail job file (attempt {0}). {1}", retry + 1, e.Message);
					}
					Thread.Sleep(1);
				}
			}
			catch (Exception e)
			{
				Logger.LogError(LogLevel.Normal, "Could not read the mail job file \"{0}\". " + CheckSettingsEventLogMessage, Path.GetFileName(fileName));
				Logger.Log(LogLevel.Quiet, e.Message);
				return;
			}
			if (mailJob != null)
			{
				if (!DiscardOutdatedMailJob(mailJob, fileName))
				{
					// Enqueue drops a file name that is already queued or in hand, so rescans of a
					// waiting job add nothing.
					queueHandler.Enqueue(mailJob, fileName);
				}
			}
			else
			{
				Logger.LogError(LogLevel.Normal, "Could not read the mail job file \"{0}\". " + CheckSettingsEventLogMessage, Path.GetFileName(fileName));
			}
		}

		/// <summary>
		/// Returns true when the job was deleted. For example, with a one-hour limit a job created
		/// 90 minutes ago has an age of 1:30 and is deleted, while an age of exactly 1:00 is kept.
		/// </summary>
		private bool DiscardOutdatedMailJob(MailJob mailJob, string fileName)
		{
			if (maxJobAge == TimeSpan.Zero)
			{
				return false;
			}
			TimeSpan age = DateTime.UtcNow - mailJob.CreationDateTimeUtc;
			if (age > maxJobAge)
			{
				Logger.Log(LogLevel.Quiet, "Discarding the outdated mail job ({0}). The job age is {1}.", Path.GetFileName(fileName), age);
				DeleteMailJob(mailJob, fileName);
				return true;
			}
			return false;
		}

		private void DiscardMailJob(MailJob mailJob, string fileName)
		{
			// Something's gone wrong, discard the mail job in any case
			Logger.Log(LogLevel.Quiet, "Discarding the mail job ({0}).", Path.GetFileName(fileName));
			DeleteMailJob(mailJob, fileName);
		}

		/// <summary>
		/// The job file goes first, then each attachment. A failed deletion is logged and does not
		/// stop the rest.
		/// </summary>
		private void DeleteMailJob(MailJob mailJob, string fileName)
		{
			DeleteMailJobFile(fileName);
			foreach (var attachment in mailJob.Attachments)
			{
				DeleteMailJobFile(attachment.FileName);
			}
		}

		private void DeleteMailJobFile(string fileName)
		{
			try
			{
				File.Delete(fileName);
			}
			catch (Exception e)
			{
				Logger.LogError(LogLevel.Normal, "Unable to remove the mail job file \"{0}\". " + CheckSettingsEventLogMessage, fileName);
				Logger.Log(LogLevel.Quiet, e.Message);
			}
		}

		/// <summary>
		/// Runs on the queue handler thread. Age is checked again because the job may have waited
		/// in the queue. The result starts as a general failure, so any path that leaves without
		/// sending never deletes the files.
		/// </summary>
		private void OnNewMailJob(MailJob mailJob, string fileName)
		{
			Logger.Log(LogLevel.Verbose, "Processing the mail job ({0}).", Path.GetFileName(fileName));
			if (IsStopped())
			{
				return;
			}
			if (DiscardOutdatedMailJob(mailJob, fileName))
			{
				return;
			}
			SendResult result = SendResult.GeneralFailure();
			try
			{
				Attachment[] attachments;
				try
				{
					attachments = ReadAttachments(mailJob.Attachments);
				}
				catch (Exception e)
				{
					Logger.LogError(LogLevel.Normal, "Unable to read a mail job attachment file. " + CheckSettingsEventLogMessage);
					Logger.Log(LogLevel.Quiet, e.Message);
					// An attachment that can't be read, or that passes the size limit, deletes the
					// whole job rather than leaving it to be retried.
					DiscardMailJob(mailJob, fileName);
					return;
				}
				if (IsStopped())
				{
					return;
				}
				uint retry = 0;
				while (true)
				{
					try
					{
						// When the service isn't ready, no send is made and the loop waits the
						// same backoff as for a busy reply.
						if (client.IsReady())
						{
							if (IsStopped())
							{
								return;
							}
							result = client.SendMailAsync(
								mailJob.Recipients, mailJob.Subject, mailJob.IsHtmlBody
								? MessageBodyFormat.Html : MessageBodyFormat.PlainText,
								mailJob.Body, attachments);
							if (result.Result != OperationResult.ClientIsBusy)
							{
								break;
							}
						}
					}
					catch (Exception e)
					{
						Logger.LogError(LogLevel.Normal, "Unable to send a mail job to the Sender Service (file \"{0}\"). " + CheckConnectionWithSenderEventLogMessage,
							Path.GetFileName(fileName));
						Logger.Log(LogLevel.Quiet, e.Message);
						// The job file stays, so the next folder scan queues it again.
						return;
					}
					int timeout;
					switch (retry)
					{
						case 0:
							timeout = SenderBusyFirstTimeoutSeconds;
							break;
						case 1:
							timeout = SenderBusySecondTimeoutSeconds;
							break;
						default:
							timeout = SenderBusyBaseTimeoutSeconds + random.Next(2 * SenderBusyRandomTimeoutSeconds - 1) + 1 - SenderBusyRandomTimeoutSeconds;
							break;
					}
					// A stop request ends the wait early and leaves the job unsent.
					if (base.WaitStopped(timeout * 1000))
					{
						return;
					}
					++retry;
				}
			}
			catch (Exception e)
			{
				Logger.LogError(LogLevel.Normal, "Unable to process a mail job (file \"{0}\"). " + UnexpectedErrorEventLogMessage,
					Path.GetFileName(fileName));
				Logger.Log(LogLevel.Quiet, e.Message);
				return;
			}
			finally
			{
				// Releases the channel after every job, including the early returns.
				client.Close();
			}
			if (result.Succeeded)
			{
				DeleteMailJob(mailJob, fileName);
				Logger.Log(LogLevel.Detailed, "Mail job sent to the Sender Service ({0}).", Path.GetFileName(fileName));
			}
			else
			{
				Logger.LogError(LogLevel.Normal, "Unable to send a mail job to the Sender Service (file \"{0}\"). Reason: {1}. " + CheckConnectionWithSenderEventLogMessage,
					Path.GetFileName(fileName), result.ResultString);
			}
		}

		/// <summary>
		/// Returns null for a missing or empty list, and also when a stop interrupts reading, which
		/// the caller catches with its own IsStopped check. The size limit applies to the running
		/// total: with a 10 MB limit, two 6 MB files throw on the second. Files are read in chunks
		/// of 32768 bytes, so a 70000-byte file takes reads of 32768, 32768 and 4464 bytes. A file
		/// of zero bytes passes with one read of zero bytes.
		/// </summary>
		private Attachment[] ReadAttachments(List<MailJob.Attachment> jobAttachments)
		{
			if (jobAttachments == null)
			{
				return null;
			}
			int count = jobAttachments.Count;
			if (count == 0)
			{
				return null;
			}
			Attachment[] attachments = new Attachment[count];
			long totalSize = 0;
			for (int index = 0; index < count; index++)
			{
				if (IsStopped())
				{
					return null;
				}
				MailJob.Attachment jobAttachment = jobAttachments[index];
				byte[] fileContent;
				using (Stream stream = new FileStream(jobAttachment.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					long fileSize = stream.Length;
					totalSize += fileSize;
					if (totalSize > queueSettings.MaxAttachmentsSize)
					{
						throw new QueueServerException(String.Format("The total size of attachment files exceeds the limit ({0} bytes).", queueSettings.MaxAttachmentsSize));
					}
					fileContent = new byte[fileSize];
					const int chunkSize = 0x8000;
					int startIndex = 0;
					int bytesToRead = (int)fileSize;
					do
					{
						if (IsStopped())
						{
							return null;
						}
						int bytesToReadThisTime = Math.Min(chunkSize, bytesToRead);
						int bytesRead = stream.Read(fileContent, startIndex, bytesToReadThisTime);
						if (bytesRead != bytesToReadThisTime)
						{
							throw new QueueServerException(String.Format("Error reading the attachment file \"{0}\".", jobAttachment.FileName));
						}
						startIndex += bytesRead;
						bytesToRead -= bytesRead;
					}
					while (bytesToRead > 0);
				}
				attachments[index] = new Attachment(jobAttachment.Name, fileContent);
			}
			return attachments;
		}
	}

	/// <summary>
	/// Thrown for queue-specific failures, such as a second Start or an attachment that breaks the
	/// size rule.
	/// </summary>
	public class QueueServerException : System.ApplicationException
	{
		public QueueServerException()
		{
		}

		public QueueServerException(string message)
			: base(message)
		{
		}

		public QueueServerException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
