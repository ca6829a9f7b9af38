/*
 * Holds the settings of a search set function: a single Text or a list of Texts combined by
 * TextsCombinator, plus the property, case handling, level bounds and whether calculated members
 * are included. It converts these to and from a search element. Scalar settings travel as
 * attributes, while Text and Texts are written as child variables and recognised by their names on
 * reading. Inherited set-function data is handed to the base class in both directions.
 */
using System;
using System.Xml;
using System.Globalization;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Create a pick list for a hierarchy.
    /// </summary>
    public class Search : SetFunction
    {
        public Search()
        {
            // These defaults apply to anything the XML omits: case-insensitive, Contains, no
            // calculated members, no level bounds and terms combined with And.
            CaseSensitivity = CaseSensitivities.Insensitive;
            AddCalculatedMembers = false;
            SearchStringType = SearchStringTypes.Contains;
            MinimumLevel = null;
            MaximumLevel = null;
            TextsCombinator = LogicalTypes.And;
        }

        /// <summary>
        /// The string used for searching.
        /// </summary>
        public IVariable<string> Text { get; set; }

        /// <summary>
        /// The strings used for searching.
        /// </summary>
        public IVariable<string[]> Texts { get; set; }

        /// <summary>
        /// Boolean operator used to combine the terms
        /// </summary>
        public LogicalTypes TextsCombinator { get; set; }

        /// <summary>
        /// The property to search on.
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// How to treat case in a search.
        /// </summary>
        public CaseSensitivities CaseSensitivity { get; set; }

        /// <summary>
        /// Whether or not to include calculated members in the pick list.
        /// </summary>
        public bool AddCalculatedMembers { get; set; }

        /// <summary>
        /// The type of search to perform.
        /// </summary>
        public SearchStringTypes SearchStringType { get; set; }

        /// <summary>
        /// The minimum level allowed through the filter.
        /// </summary>
        public string MinimumLevel { get; set; }

        /// <summary>
        /// The maximum level allowed through the filter.
        /// </summary>
        public string MaximumLevel { get; set; }

        public override string ToString()
        {
            // Falls back to the fixed label when Text is null or its value is null or empty; Texts
            // is not consulted.
            if (!string.IsNullOrEmpty(Text?.Value))
            {
                return Text.Value;
            }
            else
            {
                return "Search";
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("search");
            writer.WriteAttributeString("prop", Property);
            // Enumerations are stored as their integer values, so renumbering CaseSensitivities,
            // SearchStringTypes or LogicalTypes changes how stored XML reads back.
            writer.WriteAttributeString("casesensitivity", ((int)CaseSensitivity).ToString());
            writer.WriteAttributeString("addcalcs", SerialisableObject.BoolToString(AddCalculatedMembers));
            writer.WriteAttributeString("searchstringtype", ((int)SearchStringType).ToString());

            // Level bounds are omitted when null or empty, which reads back as null.
            if (!string.IsNullOrEmpty(MinimumLevel))
                writer.WriteAttributeString("minlvl", MinimumLevel);
            if (!string.IsNullOrEmpty(MaximumLevel))
                writer.WriteAttributeString("maxlvl", MaximumLevel);
            writer.WriteAttributeString("textscomb", ((int)TextsCombinator).ToString(CultureInfo.InvariantCulture));

            // Each variable writes its own child element under the given name; ReadXml matches
            // these names to reassign Text and Texts.
            Text?.WriteXml(writer, "text");
            Texts?.WriteXml(writer, "texts");

            base.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "search")
                throw new Exception("Unexpected Node");

            // Must be read while the reader is still on the element, before the attribute loop
            // moves it onto attribute nodes.
            bool isempty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                // Unknown attribute names are ignored.
                switch (reader.Name)
                {
                    case "prop":
                        Property = reader.Value;
                        break;
                    // older ignorecase is still here because of caches that may exist
                    case "ignorecase":
                        // The older ignorecase flag maps true to Insensitive and anything else to
                        // Sensitive. If casesensitivity also appears, whichever attribute comes
                        // later wins.
                        CaseSensitivity = SerialisableObject.IsTrue(reader.Value) ? CaseSensitivities.Insensitive : CaseSensitivities.Sensitive;
                        break;
                    case "casesensitivity":
                        CaseSensitivity = (CaseSensitivities)Convert.ToInt32(reader.Value);
                        break;
                    case "addcalcs":
                        AddCalculatedMembers = SerialisableObject.IsTrue(reader.Value);
                        break;
                    case "searchstringtype":
                        SearchStringType = (SearchStringTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "minlvl":
                        MinimumLevel = reader.Value;
                        break;
                    case "maxlvl":
                        MaximumLevel = reader.Value;
                        break;
                    case "textscomb":
                        TextsCombinator = (LogicalTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (isempty)
            {
                reader.Read();
                return;
            }

            // The loop ends only at the closing search tag. A setfunc child goes to the base
            // class, and any other child is read as an unknown element.
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "search":
                        reader.Read();
                        return;
                    case "setfunc":
                        base.ReadXml(reader);
                        break;
                    default:
                        // Children that are not variables, or that are variables with another
                        // name, are dropped. A variable of the wrong generic type makes the as
                        // cast yield null, leaving Text or Texts null.
                        IVariable iVar = base.ReadUnknownElement(reader) as IVariable ;

                        if (iVar != null)
                        {
                            switch (iVar.Name)
                            {
                                case "text":
                                    Text = iVar as IVariable<string>;
                                    break;
                                case "texts":
                                    Texts = iVar as IVariable<string[]>;
                                    break;
                            }
                        }
                        break;
                }
            }
        }
    }
}
