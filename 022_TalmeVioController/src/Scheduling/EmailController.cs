/*
 * Converts stored body text into an HTML body plus inline attachments, for either a GemBox
 * MailMessage or an Exchange Web Services EmailMessage. Both PrepareHtmlBodyText overloads call
 * ExtractEmailInfo, which parses MIME text and relinks its attachments, then copy the result into
 * their own message type. Text that is not MIME becomes the HTML body with no attachments.
 */
using GemBox.Email;
using GemBox.Email.Mime;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalmeVio.Controller.Scheduling
{
    public static class EmailController
    {
        private class Email
        {
            public string BodyHtml { get; set; }
            public List<Attachment> Attachments { get; } = new List<Attachment>();
        }

        private class Attachment
        {
            public string Name { get; set; }
            public byte[] Content { get; set; }
            public string ContentId{get;set;}
            public string ContentType{get;set;}
        }

        public static void PrepareHtmlBodyText(string bodyText, MailMessage msg)
        {
            var email = ExtractEmailInfo(bodyText);
            msg.BodyHtml = email.BodyHtml;

            foreach (var att in email.Attachments)
            {
                using (var stream = new MemoryStream(att.Content))
                {
                    // Each extracted part becomes an inline attachment whose ContentId matches the
                    // cid reference written into the HTML.
                    var gbAtt = new GemBox.Email.Attachment((MediaType)att.ContentType, stream, att.Name)
                    {
                        ContentId = att.ContentId
                    };
                    msg.Attachments.AddInline(gbAtt);
                }
            }
        }

        public static void PrepareHtmlBodyText(string bodyText, EmailMessage msg)
        {
            var email = ExtractEmailInfo(bodyText);
            msg.Body = new MessageBody(BodyType.HTML, email.BodyHtml);
            foreach (var att in email.Attachments)
            {
                FileAttachment ewsAtt = msg.Attachments.AddFileAttachment(att.Name, att.Content);
                ewsAtt.ContentId = att.ContentId;
                ewsAtt.ContentType = att.ContentType;
                // Marking the file attachment inline, with the same ContentId, lets the HTML's cid
                // links resolve to it.
                ewsAtt.IsInline = true;
            }
        }

        private static Email ExtractEmailInfo(string bodyText)
        {
            // Only text that starts with a MIME-Version header, in any letter case, is parsed as
            // MIME; leading whitespace sends it to the plain branch.
            if (bodyText.StartsWith("MIME-Version", StringComparison.InvariantCultureIgnoreCase))
            {
                MailMessage msg;
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(bodyText)))
                    msg = MailMessage.Load(stream, MailMessageFormat.Mime);

                var email = new Email() { BodyHtml = msg.BodyHtml };
                // The counter renames attachments attach0, attach1 and so on, and each one gets a
                // fresh content id of "@" plus a new GUID.
                int c = 0;
                foreach (var att in msg.Attachments)
                {
                    var attachment = new Attachment
                    {
                        Name = "attach" + c++,
                        Content = att.Data.ToArray(),
                        ContentId = "@" + Guid.NewGuid().ToString(),
                        ContentType = att.MimeEntity.ContentType
                    };
                    email.Attachments.Add(attachment);
                    //Best effort replace for server generated strings
                    var location = att.MimeEntity.Headers["Content-Location"];
                    // When the part has a Content-Location, every occurrence of that location in
                    // the HTML becomes "cid:" plus the new id, tying the reference to the inline
                    // attachment.
                    if (!string.IsNullOrEmpty(location?.Body))
                        email.BodyHtml = email.BodyHtml?.Replace(location.Body, "cid:" + attachment.ContentId);
                }
                return email;
            }
            else
            {
                //DEPRECATED: Do not attempt to extract the attachments, just use the entire content
                return new Email()
                {
                    BodyHtml = bodyText
                };
            }
        }
    }
}
