using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace Rendario.Mail
{
	public static class SenderBinding
	{
		/// <summary>
		/// Makes the binding and the address of the Sender Service; null for a transport other
		/// than "http" and "tcp". Message size and reader quotas are raised to their maximum, so
		/// attachments up to MaxAttachmentsSize go through.
		/// </summary>
		public static Binding Create(SenderServerSettings settings, out string address)
		{
			switch (settings.Transport)
			{
				case "http":
					address = String.Format("http://{0}:{1}/Sender", settings.Host, settings.Port);
					BasicHttpBinding httpBinding = new BasicHttpBinding();
					httpBinding.MaxReceivedMessageSize = httpBinding.MaxBufferSize = int.MaxValue;
					httpBinding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
					return httpBinding;
				case "tcp":
					address = String.Format("net.tcp://{0}:{1}/Sender", settings.Host, settings.Port);
					NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
					tcpBinding.MaxReceivedMessageSize = tcpBinding.MaxBufferSize = int.MaxValue;
					tcpBinding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
					return tcpBinding;
				default:
					address = null;
					return null;
			}
		}
	}
}
