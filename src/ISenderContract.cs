/*
 * Defines the contract a client calls to send mail through the Sender Service, plus the data
 * contracts carried over it: a send result and an attachment made of a name and its bytes.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Rendario.Mail
{
	/// <summary>
	/// The contract of the Sender Service, which sends the mail.
	/// </summary>
	[ServiceContract]
	public interface ISenderContract
	{
		[OperationContract]
		bool IsReady();

		[OperationContract]
		SendResult SendMail(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments);

		// Hands the mail over to be sent later; a plain operation, not a Task.
		[OperationContract]
		SendResult SendMailAsync(string[] recipients, string subject, MessageBodyFormat bodyFormat, string body, Attachment[] attachments);
	}

	public enum MessageBodyFormat
	{
		PlainText,
		Html
	}

	public enum OperationResult
	{
		Success,
		GeneralFailure,
		ClientIsBusy
	}

	[DataContract]
	public class SendResult
	{
		[DataMember]
		public OperationResult Result { get; set; }

		[DataMember]
		public string ResultString { get; set; }

		/// <summary>
		/// Only Success counts, so GeneralFailure and ClientIsBusy both give false; without
		/// DataMember it is not serialized and is worked out again from Result.
		/// </summary>
		public bool Succeeded
		{
			get
			{
				return Result == OperationResult.Success;
			}
		}

		/// <summary>
		/// Leaves ResultString null.
		/// </summary>
		public static SendResult GeneralFailure()
		{
			return new SendResult { Result = OperationResult.GeneralFailure };
		}
	}

	[DataContract]
	public class Attachment
	{
		public Attachment(string name, byte[] content)
		{
			Name = name;
			Content = content;
		}

		[DataMember]
		public string Name { get; private set; }

		[DataMember]
		public byte[] Content { get; private set; }
	}
}
