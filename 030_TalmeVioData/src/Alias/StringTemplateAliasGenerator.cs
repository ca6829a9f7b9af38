/*
 * Fills a template's {NAME} placeholders from a member's properties to make its alias.
 * GetRequiredProperties lists the properties a caller must fetch, TryResolve fills them in, and
 * only Template is kept, saved as one XML attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.Alias
{
    /// <summary>
    /// Builds an alias from a template in which {NAME} stands for the member property NAME, e.g.
    /// "{MEMBER_CAPTION} ({KEY})"; MEMBER_UNIQUE_NAME and MEMBER_CAPTION are always available.
    /// </summary>
    public class StringTemplateAliasGenerator : SerialisableObject, IAliasGenerator
    {
        /// <summary>
        /// Captures the text inside a brace pair that holds no braces; "{}" is not matched, and in
        /// "{{A}}" only the inner "{A}" is.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{([^{}]+)\}");

        public string Template { get; set; }

        public IEnumerable<string> GetRequiredProperties()
        {
            // A null template needs nothing. Otherwise each distinct placeholder name is listed
            // except the two TryResolve takes as arguments, so "{MEMBER_CAPTION} ({KEY})" gives
            // just KEY.
            return Template == null
                ? Enumerable.Empty<string>()
                : Placeholder.Matches(Template).Cast<Match>().Select(m => m.Groups[1].Value)
                    .Where(p => p != "MEMBER_UNIQUE_NAME" && p != "MEMBER_CAPTION").Distinct().ToList();
        }

        public bool TryResolve(IDictionary<string, string> obj, out string val)
        {
            return TryResolve(obj["MEMBER_UNIQUE_NAME"], obj["MEMBER_CAPTION"], obj, out val);
        }

        /// <summary>
        /// False when there is no template or a property it names is missing.
        /// </summary>
        public bool TryResolve(string uniqueName, string caption, IDictionary<string, string> props, out string val)
        {
            val = null;
            if (string.IsNullOrEmpty(Template))
                return false;

            // Every match is still replaced after one is missing, but one missing name discards
            // the whole text: without KEY, "{MEMBER_CAPTION} ({KEY})" returns false, not "North
            // ({KEY})".
            bool missing = false;
            string result = Placeholder.Replace(Template, m =>
            {
                string name = m.Groups[1].Value;
                if (name == "MEMBER_UNIQUE_NAME") return uniqueName;
                if (name == "MEMBER_CAPTION") return caption;
                if (props != null && props.TryGetValue(name, out var v)) return v;
                missing = true;
                return m.Value;
            });
            if (missing)
                return false;

            val = result;
            return true;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("StringTemplateAliasGenerator");
            if (Template != null)
                writer.WriteAttributeString("template", Template);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "StringTemplateAliasGenerator")
                throw new Exception("Unexpected Node");

            Template = reader.GetAttribute("template");
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // Reads past the start tag, skips any child content up to the end tag, then reads past
            // it so the reader ends after the element.
            reader.Read();
            while (reader.LocalName != "StringTemplateAliasGenerator")
                reader.Skip();
            reader.Read();
        }
    }
}
