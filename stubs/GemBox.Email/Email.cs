// Stand-in for GemBox.Email (namespace GemBox.Email): mail messages and attachments, held as MimeKit messages.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GemBox.Email.Mime;

namespace GemBox.Email
{
	public static class ComponentInfo
	{
		/// <summary>The key is accepted and ignored.</summary>
		public static void SetLicense(string key) { }
	}

	public enum MailMessageFormat { Mime, Eml = Mime }

	public class MailAddress
	{
		public MailAddress(string address, string displayName = null) { Address = address; DisplayName = displayName; }
		public string Address { get; }
		public string DisplayName { get; }
		internal MimeKit.MailboxAddress ToMime() => new MimeKit.MailboxAddress(DisplayName ?? "", Address);
	}

	public class Attachment
	{
		public Attachment(Stream stream, string fileName) : this(null, stream, fileName) { }
		public Attachment(MediaType mediaType, Stream stream, string fileName)
		{
			var ms = new MemoryStream(); stream.CopyTo(ms); ms.Position = 0;
			Data = ms; FileName = fileName;
			MimeEntity = new MimeEntity { ContentType = mediaType?.ToString() ?? MimeKit.MimeTypes.GetMimeType(fileName ?? "") };
		}
		public string FileName { get; }
		public MemoryStream Data { get; }
		public string ContentId { get; set; }
		public MimeEntity MimeEntity { get; }
		internal bool Inline;
	}

	public class AttachmentCollection : List<Attachment>
	{
		public void AddInline(Attachment attachment) { attachment.Inline = true; Add(attachment); }
	}

	public class MailAddressCollection : List<MailAddress> { }

	public class MailMessage
	{
		public MailMessage() { }
		public MailMessage(string from) { From.Add(new MailAddress(from)); }
		public MailAddressCollection From { get; } = new MailAddressCollection();
		public MailAddressCollection To { get; } = new MailAddressCollection();
		public MailAddressCollection Cc { get; } = new MailAddressCollection();
		public MailAddressCollection Bcc { get; } = new MailAddressCollection();
		public string Subject { get; set; }
		public string BodyText { get; set; }
		public string BodyHtml { get; set; }
		public AttachmentCollection Attachments { get; } = new AttachmentCollection();

		/// <summary>Reads a MIME message: its HTML and text bodies and its attachments (inline parts too).</summary>
		public static MailMessage Load(Stream stream, MailMessageFormat format)
		{
			// The format argument is not used and the stream is always parsed as MIME, whereas
			// GemBox.Email parses it by the format given.
			var m = MimeKit.MimeMessage.Load(stream);
			// Only the subject and the two bodies are copied, so From, To and Cc stay empty,
			// whereas GemBox.Email fills them from the loaded message.
			var msg = new MailMessage { Subject = m.Subject, BodyHtml = m.HtmlBody, BodyText = m.TextBody };
			foreach (var part in m.BodyParts.OfType<MimeKit.MimePart>().Where(p => p.IsAttachment || p.ContentId != null || p.ContentLocation != null))
			{
				var ms = new MemoryStream(); part.Content.DecodeTo(ms); ms.Position = 0;
				var a = new Attachment((MediaType)part.ContentType.MimeType, ms, part.FileName) { ContentId = part.ContentId };
				foreach (var h in part.Headers) a.MimeEntity.Headers.Add(h.Field, h.Value);
				msg.Attachments.Add(a);
			}
			return msg;
		}

		internal MimeKit.MimeMessage ToMime()
		{
			var m = new MimeKit.MimeMessage { Subject = Subject ?? "" };
			m.From.AddRange(From.Select(a => a.ToMime())); m.To.AddRange(To.Select(a => a.ToMime()));
			m.Cc.AddRange(Cc.Select(a => a.ToMime())); m.Bcc.AddRange(Bcc.Select(a => a.ToMime()));
			var b = new MimeKit.BodyBuilder { TextBody = BodyText, HtmlBody = BodyHtml };
			foreach (var a in Attachments)
			{
				var e = (a.Inline ? b.LinkedResources : b.Attachments).Add(a.FileName ?? "attachment", a.Data.ToArray(), MimeKit.ContentType.Parse(a.MimeEntity.ContentType));
				if (a.ContentId != null) e.ContentId = a.ContentId;
			}
			m.Body = b.ToMessageBody();
			return m;
		}
	}
}
