/*
 * Tests QueueServer end to end. Each test gets its own temporary queue folder, a TestSender hosted
 * over HTTP on a free loopback port, and a QueueServer that logs into the test object itself. A
 * test scripts the sender's replies, writes job XML files into the folder, starts the server, and
 * then polls until files are gone or errors have arrived. Dispose stops the server, aborts the
 * host and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Xunit;

namespace Rendario.Mail.Tests
{
	// The Sender Service as a test hosts it: it gives the answers queued in Answers, then success,
	// and keeps each mail it took as one line.
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class TestSender : ISenderContract
	{
		/// <summary>
		/// Tests fill this before Start; during a run it is read only under its own lock, because
		/// calls can arrive concurrently.
		/// </summary>
		public readonly Queue<SendResult> Answers = new Queue<SendResult>();
		public readonly ConcurrentQueue<string> Mails = new ConcurrentQueue<string>();
		/// <summary>
		/// Counts every call, failed ones included, so tests can wait on it; it is changed only
		/// under the Answers lock.
		/// </summary>
		public int Calls;

		public bool IsReady()
		{
			return true;
		}

		public SendResult SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
		{
			throw new NotSupportedException();
		}

		public SendResult SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
		{
			lock (Answers)
			{
				Calls++;
				// A default SendResult counts as success. With busy then default queued, the first
				// call is busy and every later call succeeds.
				SendResult answer = Answers.Count > 0 ? Answers.Dequeue() : new SendResult();
				if (answer.Succeeded)
				{
					Mails.Enqueue(String.Join(",", recipients) + "|" + subject + "|" + bodyFormat + "|" + body + "|"
						+ String.Join(",", (attachments ?? new Attachment[0]).Select(a => a.Name + "=" + Encoding.UTF8.GetString(a.Content))));
				}
				return answer;
			}
		}
	}

	public class QueueServerTests : ILogger, IDisposable
	{
		/// <summary>
		/// Each test instance gets a new GUID folder, so tests never share a queue.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
		private readonly TestSender sender = new TestSender();
		private readonly QueueSettings settings;
		private readonly ServiceHost host;
		private readonly QueueServer server;

		public QueueServerTests()
		{
			Directory.CreateDirectory(folder);
			// Port 0 lets the OS pick a free port. The listener is stopped at once so the service
			// host can bind to that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			settings = new QueueSettings
			{
				QueueFolder = folder,
				MaxJobAge = TimeSpan.FromHours(1),
				MaxAttachmentsSize = 100,
				SenderServerSettings = new SenderServerSettings { Transport = "http", Host = "127.0.0.1", Port = port }
			};
			string address;
			host = new ServiceHost(sender);
			host.AddServiceEndpoint(typeof(ISenderContract), SenderBinding.Create(settings.SenderServerSettings, out address), address);
			host.Open();
			// The test itself is the logger, so LogError messages land in errors for assertions
			// and Log messages are dropped.
			server = new QueueServer(this);
		}

		void ILogger.Log(LogLevel level, string format, params object[] args)
		{
		}

		void ILogger.LogError(LogLevel level, string format, params object[] args)
		{
			errors.Enqueue(String.Format(format, args));
		}

		public void Dispose()
		{
			// Stops the server, waiting up to 10 s, before the host goes away; Abort closes the
			// host without waiting for pending calls.
			server.Stop(10000);
			host.Abort();
			Directory.Delete(folder, true);
		}

		// Jobs are written before the start, so the rescan at start finds them; unless the test asks
		// for a shorter one, the next rescan comes after the test.
		private void Start(int rescanTimeoutSeconds = 60)
		{
			server.Start(settings, new SenderContractClient(settings.SenderServerSettings, this), rescanTimeoutSeconds);
		}

		// Writes a job whose subject is its name, with an attachment file for each content given
		// (none written for null).
		private void WriteJob(string name, DateTimeOffset created, bool isHtml, params string[] attachmentContents)
		{
			StringBuilder attachments = new StringBuilder();
			for (int index = 0; index < attachmentContents.Length; index++)
			{
				// Attachment files are named after the job plus "-a" and the index, such as
				// job2-a0. A null content leaves the job pointing at a file that does not exist.
				string fileName = Path.Combine(folder, name + "-a" + index);
				if (attachmentContents[index] != null)
				{
					File.WriteAllText(fileName, attachmentContents[index]);
				}
				attachments.AppendFormat("<Attachment Name=\"a{0}.txt\" FileName=\"{1}\" />", index, fileName);
			}
			// The zzz offset, such as +05:00, gives the reader a zoned time that
			// CreationDateTimeUtc converts to UTC. The HTML body is escaped, so the job carries
			// <b>Hi</b> as text.
			File.WriteAllText(Path.Combine(folder, name + ".xml"), String.Format(
				"<MailJob><CreationDateTimeUtc>{0:yyyy-MM-ddTHH:mm:sszzz}</CreationDateTimeUtc><Recipients><Recipient>to@example.com</Recipient><Recipient>cc@example.com</Recipient></Recipients>"
				+ "<Subject>{1}</Subject><IsHtmlBody>{2}</IsHtmlBody><Body>{3}</Body><Attachments>{4}</Attachments></MailJob>",
				created, name, isHtml ? "true" : "false", isHtml ? "&lt;b&gt;Hi&lt;/b&gt;" : "Hi", attachments));
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls up to 200 times at 100 ms, about 20 s. It then asserts once more, so a
			// condition that never holds fails the test.
			for (int wait = 0; wait < 200 && !condition(); wait++)
			{
				Thread.Sleep(100);
			}
			Assert.True(condition());
		}

		private bool FolderIsEmpty()
		{
			return Directory.GetFiles(folder).Length == 0;
		}

		[Fact]
		public void DeliversJobsAndDeletesTheirFiles()
		{
			WriteJob("job1", DateTimeOffset.Now, false);
			WriteJob("job2", DateTimeOffset.Now, true, "first", "second");
			Start();
			WaitFor(FolderIsEmpty);
			// Assert.Equal compares in order, so job1's mail must come before job2's.
			Assert.Equal(new[]
			{
				"to@example.com,cc@example.com|job1|PlainText|Hi|",
				"to@example.com,cc@example.com|job2|Html|<b>Hi</b>|a0.txt=first,a1.txt=second"
			}, sender.Mails);
			Assert.Empty(errors);
		}

		[Fact]
		public void DeletesAnOutdatedJobUnsent()
		{
			// Two hours old, written in another zone than UTC
			WriteJob("job1", DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5)).AddHours(-2), false, "a");
			Start();
			WaitFor(FolderIsEmpty);
			// Two hours is past the one-hour MaxJobAge. The job and its attachment file are
			// deleted and never reach the sender.
			Assert.Equal(0, sender.Calls);
		}

		[Fact]
		public void DiscardsJobsWithOversizedOrMissingAttachments()
		{
			// 60 + 41 = 101 bytes, one over MaxAttachmentsSize of 100. job2's second attachment
			// file is never written.
			WriteJob("job1", DateTimeOffset.Now, false, new string('x', 60), new string('x', 41));
			WriteJob("job2", DateTimeOffset.Now, false, "a", null);
			Start();
			// Waits for both the empty folder and one error per job.
			WaitFor(() => FolderIsEmpty() && errors.Count == 2);
			Assert.Equal(0, sender.Calls);
			Assert.All(errors, error => Assert.StartsWith("Unable to read a mail job attachment file.", error));
		}

		[Fact]
		public void RetriesABusySenderAndStopsAtOnceDuringTheBackOff()
		{
			SendResult busy = new SendResult { Result = OperationResult.ClientIsBusy };
			// job1: busy, then sent after a 1 s back-off; job2: busy, 1 s, busy, then a 5 s back-off
			foreach (SendResult answer in new[] { busy, new SendResult(), busy, busy })
			{
				sender.Answers.Enqueue(answer);
			}
			WriteJob("job1", DateTimeOffset.Now, false);
			WriteJob("job2", DateTimeOffset.Now, false);
			Start();
			// Four calls: job1 busy, job1 sent, job2 busy, job2 busy. After the fourth, the server
			// is in its 5 s back-off.
			WaitFor(() => sender.Calls == 4);
			Stopwatch stopwatch = Stopwatch.StartNew();
			server.Stop(30000);
			// Stop must end the 5 s back-off wait well within 2 s.
			Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 2000);
			Assert.Single(sender.Mails);
			// Only job2's file is left, because its job was never sent and it has no attachments.
			Assert.Equal(new[] { Path.Combine(folder, "job2.xml") }, Directory.GetFiles(folder));
		}

		[Fact]
		public void SendsAJobOnceThoughRescansFindItDuringTheBackOff()
		{
			SendResult busy = new SendResult { Result = OperationResult.ClientIsBusy };
			sender.Answers.Enqueue(busy);
			sender.Answers.Enqueue(busy);
			WriteJob("job1", DateTimeOffset.Now, false);
			// Rescans every second during the 1 s and 5 s back-off waits
			Start(1);
			WaitFor(FolderIsEmpty);
			// Waits another second so that at least one more rescan runs after the send, then
			// checks that the job went out only once.
			Thread.Sleep(1000);
			Assert.Single(sender.Mails);
		}

		[Fact]
		public void KeepsTheFilesOfAFailedOrUnreadableJob()
		{
			sender.Answers.Enqueue(new SendResult { Result = OperationResult.GeneralFailure, ResultString = "Mailbox is full" });
			WriteJob("job1", DateTimeOffset.Now, false, "a");
			// A truncated document that cannot be read as a job.
			File.WriteAllText(Path.Combine(folder, "job2.xml"), "<MailJob>");
			Start();
			WaitFor(() => errors.Count == 2);
			// job1.xml, job1-a0 and job2.xml all stay.
			Assert.Equal(3, Directory.GetFiles(folder).Length);
			Assert.Contains(errors, error => error.Contains("Mailbox is full"));
			Assert.Contains(errors, error => error.StartsWith("Could not read the mail job file \"job2.xml\"."));
		}

		[Fact]
		public void RefusesAnUnknownTransport()
		{
			// SenderBinding.Create gives null for this transport, and the test requires the client
			// constructor to throw QueueServerException.
			settings.SenderServerSettings.Transport = "smtp";
			Assert.Throws<QueueServerException>(() => new SenderContractClient(settings.SenderServerSettings, this));
		}

		[Fact]
		public void ReloadsTheChangedSettingsFile()
		{
			string fileName = Path.Combine(folder, "QueueSettings.xml");
			File.Copy("QueueSettings.xml", fileName);
			Assert.Equal("127.0.0.1", QueueConfigurator.LoadSettings(fileName).SenderServerSettings.Host);
			QueueSettingsMonitor monitor = new QueueSettingsMonitor();
			bool changed = false;
			monitor.SettingsChanged += () => changed = true;
			monitor.Start(fileName);
			// Rewritten as another program would: a write in this process races Mono's sharing check
			// against the monitor's read, so the new file is written under another name and moved.
			File.WriteAllText(fileName + ".new", File.ReadAllText(fileName).Replace("P1D", "PT2H"));
			File.Delete(fileName);
			File.Move(fileName + ".new", fileName);
			// The monitor ignores the delete. The move onto the watched name raises the event that
			// rereads the file, after which Settings must show two hours.
			WaitFor(() => changed && monitor.Settings.MaxJobAge == TimeSpan.FromHours(2));
			monitor.Stop();
		}
	}
}
