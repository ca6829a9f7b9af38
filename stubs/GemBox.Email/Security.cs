// Stand-in for GemBox.Email connection security (namespace GemBox.Email.Security).
namespace GemBox.Email.Security
{
	public enum ConnectionSecurity { Auto, None, Ssl, StartTls }
}
