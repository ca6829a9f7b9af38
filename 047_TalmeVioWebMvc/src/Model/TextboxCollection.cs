/*
 * Collection of Textbox items, passing "textboxes" to its serialisable base.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
  public class TextboxCollection : SerialisableObjectCollection<Textbox>
  {
    public TextboxCollection() : base("textboxes")
    {
    }
  }
}
