/*
 * Calls the Sender Service through a WCF ChannelFactory built from the sender settings. Each call
 * creates a channel on first use and reuses it until Close, which closes or aborts that channel so
 * the next call opens a fresh one. Stop also closes the factory, ending the client's use.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Rendario.Mail
{
	public interface ISenderContractClient : ISenderContract
	{
		void Close();

		void Stop();
	}

	public class SenderContractClient : ISenderContractClient
	{
		private readonly ILogger logger;
		private ChannelFactory<ISenderContract> channelFactory;
		private ISenderContract sender;

		/// <summary>
		/// Throws when no binding can be made for the configured transport.
		/// </summary>
		public SenderContractClient(SenderServerSettings settings, ILogger inLogger)
		{
			logger = inLogger;
			string address;
			Binding binding = SenderBinding.Create(settings, out address);
			if (binding == null)
			{
				throw new QueueServerException(String.Format("Could not create binding for transport \"{0}\"", settings.Transport));
			}
			channelFactory = new ChannelFactory<ISenderContract>(binding, address);
		}

		public ILogger Logger
		{
			get
			{
				return logger;
			}
		}

		public void Close()
		{
			CloseCommunicationObject(sender as ICommunicationObject, false);
			sender = null;
		}

		public void Stop()
		{
			Close();
			CloseCommunicationObject(channelFactory, true);
			channelFactory = null;
		}

		public SendResult SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
		{
			if (sender == null)
			{
				sender = channelFactory.CreateChannel();
			}
			return sender.SendMail(recipients, subject, bodyFormat, body, attachments);
		}

		public bool IsReady()
		{
			if (sender == null)
			{
				sender = channelFactory.CreateChannel();
			}
			return sender.IsReady();
		}

		public SendResult SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments)
		{
			if (sender == null)
			{
				sender = channelFactory.CreateChannel();
			}
			return sender.SendMailAsync(recipients, subject, bodyFormat, body, attachments);
		}

		/// <summary>
		/// A close that throws falls back to Abort, and any error from Abort is swallowed. The
		/// failure is logged unless quiet is set, which Stop does for the factory.
		/// </summary>
		protected void CloseCommunicationObject(ICommunicationObject communication, bool quiet)
		{
			if (communication == null)
			{
				return;
			}
			try
			{
				// A faulted channel can't be closed gracefully, so it is released by Abort instead.
				if (communication.State != CommunicationState.Faulted)
				{
					communication.Close();
				}
				else
				{
					communication.Abort();
				}
			}
			catch (Exception e)
			{
				try
				{
					communication.Abort();
				}
				catch
				{
				}
				if (!quiet)
				{
					Logger.LogError(LogLevel.Quiet, "Error closing a communication object. {0}", e.Message);
				}
			}
		}
	}
}
