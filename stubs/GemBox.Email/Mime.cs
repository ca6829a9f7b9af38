// Stand-in for GemBox.Email MIME types (namespace GemBox.Email.Mime): a media type and a part's headers.
using System.Collections.Generic;
using System.Linq;

namespace GemBox.Email.Mime
{
	public class MediaType
	{
		readonly string _value;
		MediaType(string value) { _value = value; }
		public static explicit operator MediaType(string value) => value == null ? null : new MediaType(value);
		public override string ToString() => _value;
	}

	public class Header
	{
		internal Header(string name, string body) { Name = name; Body = body; }
		public string Name { get; }
		public string Body { get; }
	}

	public class HeaderCollection : List<Header>
	{
		/// <summary>The header of the name; an empty one when absent.</summary>
		public Header this[string name] => this.FirstOrDefault(h => string.Equals(h.Name, name, System.StringComparison.OrdinalIgnoreCase)) ?? new Header(name, "");
		public void Add(string name, string body) => Add(new Header(name, body));
	}

	public class MimeEntity
	{
		public string ContentType { get; set; }
		public HeaderCollection Headers { get; } = new HeaderCollection();
	}
}
