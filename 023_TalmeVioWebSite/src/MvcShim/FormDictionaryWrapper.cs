/*
 * Presents a NameValueCollection of form fields as a read-only string dictionary by indexing the
 * collection directly per key.
 */
using System.Collections.Specialized;
using TalmeVio.Collections;

namespace TalmeVio.Web.Site.MvcShim
{
	public class FormDictionaryWrapper : IReadOnlyDictionary<string, string>
	{
		readonly NameValueCollection m_Form;

		public FormDictionaryWrapper(NameValueCollection Form)
		{
			m_Form = Form;
		}

		public string this[string key]
		{
			get { return m_Form[key]; }
		}
	}
}
