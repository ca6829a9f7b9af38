// Stand-in for the MSHTML interop assembly (Microsoft.mshtml): the document, form and input members read after a
// sign-in page, as plain objects.
using System.Collections.Generic;

namespace mshtml
{
    public class HTMLDocument
    {
        public HTMLElementCollection forms { get; } = new HTMLElementCollection();
    }

    public class HTMLElementCollection : List<object>
    {
        public int length => Count;
        public object item(object index) => this[System.Convert.ToInt32(index)];
    }

    public class HTMLFormElement
    {
        public HTMLElementCollection elements { get; } = new HTMLElementCollection();
    }

    public class HTMLInputElement
    {
        public string name { get; set; }
        public string defaultValue { get; set; }
    }
}
