// Stand-in for GemBox.Email SMTP client (namespace GemBox.Email.Smtp): sends through MailKit to the host the caller
// names (the product's own setting; pointed at 127.0.0.1 here).
using System;
using GemBox.Email.Security;

namespace GemBox.Email.Smtp
{
	public class SmtpClient : IDisposable
	{
		readonly MailKit.Net.Smtp.SmtpClient _client = new MailKit.Net.Smtp.SmtpClient();
		readonly string _host; readonly int _port; readonly ConnectionSecurity _security;
		public SmtpClient(string host, int port = 25, ConnectionSecurity security = ConnectionSecurity.Auto) { _host = host; _port = port; _security = security; }
		public void Connect() => _client.Connect(_host, _port, _security switch
		{
			ConnectionSecurity.None => MailKit.Security.SecureSocketOptions.None,
			ConnectionSecurity.Ssl => MailKit.Security.SecureSocketOptions.SslOnConnect,
			ConnectionSecurity.StartTls => MailKit.Security.SecureSocketOptions.StartTls,
			_ => MailKit.Security.SecureSocketOptions.Auto,
		});
		public void Authenticate(string userName, string password) => _client.Authenticate(userName, password);
		public void SendMessage(MailMessage message) => _client.Send(message.ToMime());
		public void Disconnect() { if (_client.IsConnected) _client.Disconnect(true); }
		public void Dispose() { Disconnect(); _client.Dispose(); }
	}
}
