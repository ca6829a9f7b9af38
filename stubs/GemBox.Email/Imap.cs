// Stand-in for GemBox.Email IMAP namespace (GemBox.Email.Imap): imported by the product, nothing in it is called.

namespace GemBox.Email.Imap
{
}
namespace GemBox.Email.Imap { internal static class ImapNamespace { } }
