/*
 * Describes custom web areas by type, name, area and CSS class, and looks one up with a fallback
 * from a named entry to a type-wide one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace TalmeVio.Model
{
    [DebuggerDisplay("{Type} - {Name} - {Area} - {CssClass}")]
    public class WebCustomArea
    {
        /// <summary>
        /// The setters are internal, so code outside this assembly can only read an area after
        /// construction.
        /// </summary>
        public string Type { get; internal set; }

        public string Name { get; internal set; }

        public string Area { get; internal set; }

        public string CssClass { get; internal set; }

        public WebCustomArea(string type, string name, string area, string cssClass)
        {
            this.Type = type;
            this.Name = name;
            this.Area = area;
            this.CssClass = cssClass;
        }
    }

    public class WebCustomAreaCollection: System.Collections.Generic.List<WebCustomArea>
    {
        /// <summary>
        /// First matches case-insensitively on Type, Name and Area. Failing that, it takes the
        /// first entry with the same Type and Area and a null or empty Name, which serves any name;
        /// otherwise it returns null. For example, a request for ("grid", "Sales", "header") with
        /// only ("Grid", "", "Header") present returns that entry.
        /// </summary>
        public WebCustomArea this[string Type, string Name, string Area]
        {
            get
            {
                WebCustomArea retVal;

                retVal = this.FirstOrDefault(a => string.Equals(a.Type, Type, StringComparison.OrdinalIgnoreCase) &&
                                                  string.Equals(a.Name, Name, StringComparison.OrdinalIgnoreCase) &&
                                                  string.Equals(a.Area, Area, StringComparison.OrdinalIgnoreCase));

                if (retVal != null)
                    return retVal;

                retVal = this.FirstOrDefault(a => string.Equals(a.Type, Type, StringComparison.OrdinalIgnoreCase) &&
                                                  string.IsNullOrEmpty(a.Name) && 
                                                  string.Equals(a.Area, Area, StringComparison.OrdinalIgnoreCase));

                return retVal;
            }
        }
    }   
}
