// Stand-in for the Exchange Web Services managed API (Microsoft.Exchange.WebServices.Data). A message is built in
// memory; no Exchange server can be reached from here, so Send throws ServiceRequestException, as the API does when
// the server cannot be reached.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data
{
	public enum BodyType { HTML = 0, Text = 1 }

	public enum ConnectingIdType { PrincipalName = 0, SID = 1, SmtpAddress = 2 }

	public class ServiceRequestException : Exception
	{
		public ServiceRequestException(string message) : base(message) { }
	}

	public abstract class ExchangeCredentials { }

	public class OAuthCredentials : ExchangeCredentials
	{
		public OAuthCredentials(string token) { Token = token; }
		internal string Token { get; }
	}

	public class ImpersonatedUserId
	{
		public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
		public ConnectingIdType IdType { get; set; }
		public string Id { get; set; }
	}

	/// <summary>
	/// ExchangeService here only holds its settings: nothing contacts a server, and only Send reads
	/// Url, for its exception message. The managed API sends its requests to Url with these
	/// credentials, impersonation and headers.
	/// </summary>
	public class ExchangeService
	{
		public Uri Url { get; set; }
		public ExchangeCredentials Credentials { get; set; }
		public ImpersonatedUserId ImpersonatedUserId { get; set; }
		public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();
	}

	public class EmailAddress
	{
		public EmailAddress(string smtpAddress) { Address = smtpAddress; }
		public EmailAddress(string name, string smtpAddress) { Name = name; Address = smtpAddress; }
		public string Name { get; set; }
		public string Address { get; set; }
		public static implicit operator EmailAddress(string smtpAddress) { return new EmailAddress(smtpAddress); }
	}

	public class EmailAddressCollection : Collection<EmailAddress>
	{
		public EmailAddress Add(string name, string smtpAddress)
		{
			var a = new EmailAddress(name, smtpAddress);
			Add(a);
			return a;
		}
	}

	public class MessageBody
	{
		public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
		public BodyType BodyType { get; set; }
		public string Text { get; set; }
	}

	public abstract class Attachment
	{
		public string Name { get; set; }
		public string ContentId { get; set; }
		public string ContentType { get; set; }
		public bool IsInline { get; set; }
	}

	public class FileAttachment : Attachment
	{
		public byte[] Content { get; internal set; }
	}

	public class AttachmentCollection : Collection<Attachment>
	{
		public FileAttachment AddFileAttachment(string name, byte[] content)
		{
			var a = new FileAttachment { Name = name, Content = content };
			Add(a);
			return a;
		}
	}

	public class EmailMessage
	{
		public EmailMessage(ExchangeService service) { Service = service; }
		public ExchangeService Service { get; }
		public EmailAddress From { get; set; }
		public string Subject { get; set; }
		public MessageBody Body { get; set; }
		public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
		public EmailAddressCollection BccRecipients { get; } = new EmailAddressCollection();
		public AttachmentCollection Attachments { get; } = new AttachmentCollection();

		public void Send()
		{
			throw new ServiceRequestException("The request failed. The Exchange server at " + Service?.Url + " cannot be reached from this stand-in.");
		}
	}
}
