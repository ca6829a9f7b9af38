using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Alias
{
    /// <summary>
    /// Simple generator to convert a date to a new culture and/or format.
    /// </summary>
    public class DateTimeAliasGenerator : SerialisableObject, IAliasGenerator
    {
        /// <summary>
        /// Culture to parse input with
        /// </summary>
        public CultureInfo InputCulture { get; set; }

        /// <summary>
        /// Format to parse the input with
        /// </summary>
        public string InputFormat { get; set; }

        /// <summary>
        /// Culture to write output with, if null use current culture
        /// </summary>
        public CultureInfo OutputCulture { get; set; }

        /// <summary>
        /// Format to write the output with, if null will default to OutputCulture.DateTimeFormat.ShortDatePattern
        /// </summary>
        public string OutputFormat { get; set; }

        private CultureInfo _currentCulture;
        private CultureInfo CurrentCulture
        {
            get
            {
                if (_currentCulture == null)
                {
                    // Resolved once from the service provider and then cached for the life of this
                    // instance.
                    _currentCulture = ServiceProvider.Current.GetInstance<CultureInfo>();
                }
                return _currentCulture;
            }
        }

        /// <summary>
        /// Return a list of property names we expect to be populated in the props array
        /// </summary>
        /// <returns>List of property names</returns>
        public IEnumerable<string> GetRequiredProperties()
        {
            // No extra properties are needed; the date is taken from the caption.
            return Enumerable.Empty<string>();
        }
        
        /// <summary>
        /// Given the properties of the column provided ion the passed in dictionary parse the date in the Caption according to the given input culture and
        /// format, then format this date as required using the output culture and format.  If Input information is missing or if either error then this
        /// function returns false, else it returns true;
        /// </summary>
        /// <param name="obj">Dictionary of column properties</param>
        /// <param name="val">If return value is true, the resultant string</param>
        /// <returns>true if formatted, false if not</returns>
        public bool TryResolve(IDictionary<string, string> obj, out string val)
        {
            // Both keys must be present, otherwise the indexer throws KeyNotFoundException.
            var memberUniqueName = obj["MEMBER_UNIQUE_NAME"];
            var memberCaption = obj["MEMBER_CAPTION"];
            return TryResolve(memberUniqueName, memberCaption, obj, out val);
        }

        /// <summary>
        /// Given the properties of the column provided ion the passed in dictionary parse the date in the Caption according to the given input culture and
        /// format, then format this date as required using the output culture and format.  If Input information is missing or if either error then this
        /// function returns false, else it returns true;
        /// </summary>
        /// <param name="uniqueName">Unique Name of the cell</param>
        /// <param name="caption">Caption of the cell</param>
        /// <param name="obj">Dictionary of column properties</param>
        /// <param name="val">If return value is true, the resultant string</param>
        /// <returns>true if formatted, false if not</returns>
        public bool TryResolve(string uniqueName, string caption, IDictionary<string, string> obj, out string val)
        {
            // Both input settings are required; nothing is guessed when either is missing.
            if (InputFormat == null || InputCulture == null)
            {
                val = null;
                return false;
            }

            DateTime dt;
            // An exact parse with DateTimeStyles.None, so a caption with surrounding whitespace or
            // any deviation from InputFormat is left unresolved.
            if (!DateTime.TryParseExact(caption, InputFormat, InputCulture, DateTimeStyles.None, out dt))
            {
                val = null;
                return false;
            }

            var culture = OutputCulture ?? CurrentCulture;
            // An empty OutputFormat falls back to the short date pattern, just as null does.
            var format = (OutputFormat.IsNullOrEmpty()) ? culture.DateTimeFormat.ShortDatePattern : OutputFormat;
            val = dt.ToString(format, culture);
            return true;
        }

        #region Serialization

        // FORMAT
        // DateTimeAliasGenerator
        // [DateTimeAliasGenerator ic="inputculture" if="inputformat" oc="outputculture" of="outputformat"]
        // [/DateTimeAliasGenerator]

        /// <summary>
        /// Write out our state
        /// </summary>
        /// <param name="writer">XMLWriter to write into</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("DateTimeAliasGenerator");

            // Only settings that are not null are written. A missing attribute reads back as null.
            if (InputCulture != null)
                writer.WriteAttributeString("ic", InputCulture.Name);
            if (InputFormat != null)
                writer.WriteAttributeString("if", InputFormat);
            if (OutputCulture != null)
                writer.WriteAttributeString("oc", OutputCulture.Name);
            if (OutputFormat != null)
                writer.WriteAttributeString("of", OutputFormat);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Read state.  At exit current Node must be balanced
        /// </summary>
        /// <param name="reader">XmlReader to read from.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "DateTimeAliasGenerator")
            {
                throw new Exception("Unexpected Node");
            }

            // Captured before moving onto the attributes, because IsEmptyElement describes the
            // element node.
            var empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "ic":
                        // CreateSpecificCulture turns a neutral name into a specific culture, so a
                        // neutral input culture may not round-trip exactly.
                        InputCulture = CultureInfo.CreateSpecificCulture(reader.Value);
                        break;
                    case "if":
                        InputFormat = reader.Value;
                        break;
                    case "oc":
                        OutputCulture = CultureInfo.CreateSpecificCulture(reader.Value);
                        break;
                    case "of":
                        OutputFormat = reader.Value;
                        break;
                }
            }

            if (empty)
            {
                // After the attribute loop the reader sits on an attribute. Read moves on to the
                // next node after the element.
                reader.Read();
                return;
            }
            reader.Read();

        // Need to read teh end element to make sure we are balaanced
        while (true)
        {
            // Any child content is skipped until the closing element, so the reader stays
            // balanced.
            if (reader.LocalName == "DateTimeAliasGenerator")
            {
                reader.Read(); //move past end element
                return;
            }
            reader.Skip(); //weird and wonderful, skip it
        }
    }

        #endregion
    }
}
