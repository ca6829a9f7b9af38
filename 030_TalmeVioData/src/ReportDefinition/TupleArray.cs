/*
 * A selection item whose tuples come from a two-dimensional string variable and whose
 * dimensionality comes from a string-array variable. It also carries an orientation, an optional
 * custom member mode and a blank-handling setting. The scalar settings are saved as attributes of
 * a "tuplearray" element and the variables as child elements. InvalidTupleIndexes is not saved,
 * read or copied here.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace TalmeVio.Data.ReportDefinition
{
    public class TupleArray : SelectionItem
    {
        public IVariable<string[]> Dimensionality { get; set; }
        public IVariable<string[,]> Tuples { get; set; }
        public CustomSelectionItem.MemberModes? CustomSelectionItemMemberMode { get; set; }
        public CustomSelectionItem.BlankHandling BlankHandling { get; set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tuplearray");

            writer.WriteAttributeString("un", UniqueName);
            writer.WriteAttributeString("cap", Caption);
            // Enum values are written as invariant-culture integers, which ReadXml parses back
            // with int.Parse.
            writer.WriteAttributeString("orient", ((int)Orientation).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A null mode is written as an empty attribute, and ReadXml turns an empty value back
            // into null.
            writer.WriteAttributeString("custSelItemMemMode", CustomSelectionItemMemberMode == null ? "" : ((int)CustomSelectionItemMemberMode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("blankHandling", ((int)BlankHandling).ToString(System.Globalization.CultureInfo.InvariantCulture));

            Dimensionality?.WriteXml(writer, "dimensionality");
            // Tuples is always written, while Dimensionality is written only when set.
            Tuples.WriteXml(writer, "tuples");

            writer.WriteEndElement();
        }

        /// <summary>
        /// Unknown attributes are ignored. A malformed number makes int.Parse throw
        /// FormatException.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tuplearray")
                throw new Exception("Unexpected Node");

            // IsEmptyElement must be read here, before MoveToNextAttribute moves the reader onto
            // attribute nodes, where it reports false.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "un":
                        UniqueName = reader.Value;
                        break;

                    case "cap":
                        Caption = reader.Value;
                        break;

                    case "orient":
                        Orientation = (Axes)(int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
                        break;

                    case "custSelItemMemMode":
                        if (reader.Value.IsNullOrEmpty())
                        {
                            CustomSelectionItemMemberMode = null;
                        }
                        else
                        {
                            CustomSelectionItemMemberMode = (CustomSelectionItem.MemberModes)(int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        break;

                    case "blankHandling":
                        BlankHandling = (CustomSelectionItem.BlankHandling)(int.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
                        break;

                    default:
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "tuplearray":
                        reader.Read();
                        return;

                    default:
                        {
                            // Child variables are assigned by name; a variable of the wrong type
                            // becomes null through the as cast, and unmatched names are ignored.
                            if (ReadUnknownElement(reader) is IVariable v)
                            {
                                switch (v.Name)
                                {
                                    case "dimensionality":
                                        Dimensionality = v as IVariable<string[]>;
                                        break;

                                    case "tuples":
                                        Tuples = v as IVariable<string[,]>;
                                        break;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the orientation, mode, blank handling and variable references. The variables are
        /// shared with the source, and the unique name and caption are left as they are.
        /// </summary>
        internal void CopyFrom(TupleArray tupleArray)
        {
            Orientation = tupleArray.Orientation;
            Dimensionality = tupleArray.Dimensionality;
            CustomSelectionItemMemberMode = tupleArray.CustomSelectionItemMemberMode;
            BlankHandling = tupleArray.BlankHandling;
            Tuples = tupleArray.Tuples;
        }

        /// <summary>
        /// A missing orient attribute leaves a fresh instance oriented to Columns.
        /// </summary>
        public Axes Orientation { get; set; } = Axes.Columns;

        public List<int> InvalidTupleIndexes { get; private set; } = new List<int>();
    }
}
