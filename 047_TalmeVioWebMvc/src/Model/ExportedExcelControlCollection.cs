/*
 * Holds exported controls under the XML node name passed to the base collection, and adds lookup
 * by control name.
 */
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public abstract class ExportedExcelControlCollection<T> :SerialisableObjectCollection<T>
        where T:ExportedExcelControl,new()
    {
        public ExportedExcelControlCollection(String XmlNodeName) : base(XmlNodeName) { }


        public T this[String Name]
        {
            get
            {
                // Scans the controls in order and returns the first whose Name matches, or null if
                // none does.
                foreach (T c in this)
                {
                    if (c.Name == Name)
                        return c;
                }
                return null;
            }
        }
    }
}
