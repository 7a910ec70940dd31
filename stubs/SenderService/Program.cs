/*
 * Hosts one StandInSender instance, shared by concurrent calls, at the address SenderBinding
 * builds from the queue settings file, until Ctrl+C. SendMailAsync answers synchronously through
 * SendMail, which reports any exception as GeneralFailure with its message.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.ServiceModel;

namespace Rendario.Mail.Stubs
{
	/// <summary>
	/// A stand-in for the Sender Service, the other program that sends the mail: it hosts the
	/// Queue Service's contract where the settings file says, and writes each mail it takes as an
	/// .eml file into a folder instead of sending it.
	/// Run as: mono SenderService.exe settings-file mail-folder
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class StandInSender : ISenderContract
	{
		private readonly string mailFolder;

		public StandInSender(string inMailFolder)
		{
			mailFolder = inMailFolder;
		}

		public bool IsReady()
		{
			return true;
		}

		public SendResult SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
		{
			return SendMail(recipients, subject, bodyFormat, body, attachments);
		}

		public SendResult SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
		{
			try
			{
				using (MailMessage message = new MailMessage())
				using (SmtpClient client = new SmtpClient())
				{
					message.From = new MailAddress("sender@localhost");
					foreach (string recipient in recipients)
					{
						message.To.Add(recipient);
					}
					message.Subject = subject;
					message.IsBodyHtml = bodyFormat == MessageBodyFormat.Html;
					message.Body = body;
					foreach (Attachment attachment in attachments ?? new Attachment[0])
					{
						message.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(attachment.Content), attachment.Name));
					}
					client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
					client.PickupDirectoryLocation = mailFolder;
					client.Send(message);
				}
				Console.WriteLine("Mail \"{0}\" written to {1}.", subject, mailFolder);
				return new SendResult { Result = OperationResult.Success };
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Mail \"{0}\" failed. {1}", subject, e.Message);
				return new SendResult { Result = OperationResult.GeneralFailure, ResultString = e.Message };
			}
		}

		public static void Main(string[] args)
		{
			SenderServerSettings settings = QueueConfigurator.LoadSettings(args[0]).SenderServerSettings;
			string address;
			ServiceHost host = new ServiceHost(new StandInSender(Directory.CreateDirectory(args[1]).FullName));
			host.AddServiceEndpoint(typeof(ISenderContract), SenderBinding.Create(settings, out address), address);
			host.Open();
			Console.WriteLine("The Sender Service stand-in listens at {0}; press Ctrl+C to stop it.", address);
			Program.WaitForCancelKeyPress();
			host.Close();
		}
	}
}
