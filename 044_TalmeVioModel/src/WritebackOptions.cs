/*
 * Holds writeback settings together with the objects used to carry and track writes.
 * WritebackOptions round-trips its flags, colours and calculated-member list through one writeback
 * element, with attributes for the scalar settings and a child list for calculated members.
 * CopyFrom duplicates settings between instances, and ToDataOptions hands the data layer its batch
 * setting. WritebackEventArgs bundles a connection, the options and the value tuples to write.
 * WritebackManager keeps the WritebackTransaction records and reports whether any asynchronous
 * write is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using Enum = TalmeVio.Enum;

namespace TalmeVio.Model
{
    public class WritebackOptions : SerialisableObject
    {
        /// <summary>
        /// These three default to true, so an element lacking their attributes still leaves them on
        /// when read into a new instance; the other flags start false.
        /// </summary>
        public bool DeleteClearsNulls { get; set; } = true;
        public bool UpdateExistingWrites { get; set; } = true;
        public bool FormatOfflineWrites { get; set; } = true;

        public WritebackOptions()
        {
            CalculatedMembers = new List<string>();
        }

        public bool AllowWriteback { get; set; }
        public WritebackEntryMode EntryMode { get; set; }
        public WritebackAtLevel AtLevel { get; set; }
        public bool HighlightMembers { get; set; }
        public bool HighlightData { get; set; }
        public System.Drawing.Color HighlightColour { get; set; }
        public System.Drawing.Color ChangedColour { get; set; }

        public String SpreadMethod { get; set; }
        public String WeightExpression { get; set; }
        public bool WriteToDataMemberInParentChildHierarchies { get; set; }
        public bool AllowWritebackMemberProperties { get; set; }
        public bool UseBatches { get; set; }
        public bool CellMustBeUnlocked { get; set; }
        public List<string> CalculatedMembers { get; private set; }
        public bool WriteOnlyMode { get; set; }
        public bool DeferScan { get; set; }

        /// <summary>
        /// True only when writeback is allowed, entry is offline and DeferScan is set. For example,
        /// DeferScan true with a non-offline EntryMode gives false.
        /// </summary>
        public bool DoDeferScan { get { return AllowWriteback && EntryMode == WritebackEntryMode.Offline && DeferScan; } }

        public override void ReadXml(XmlReader reader)
        {
            // Unlike the other readers in this program, the element name is not checked first; the
            // closing tag is recognised as writeback below.
            bool wasEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    // Unrecognised attributes are ignored, and any attribute left out keeps the
                    // value the object already had.
                    case "allowWriteback":
                        AllowWriteback = IsTrue(reader.Value);
                        break;
                    case "entryMode":
                        EntryMode = Enum.ParseEnum<WritebackEntryMode>(reader.Value);
                        break;
                    case "atLevel":
                        AtLevel = Enum.ParseEnum<WritebackAtLevel>(reader.Value);
                        break;
                    case "highlightMembers":
                        HighlightMembers = IsTrue(reader.Value);
                        break;
                    case "highlightData":
                        HighlightData = IsTrue(reader.Value);
                        break;
                    case "highlightColour":
                        // Colours are stored as OLE integers. A value of 0 is treated as unset and
                        // leaves the current colour in place, and Convert.ToInt32 throws on
                        // non-numeric text.
                        Int32 hnCol = Convert.ToInt32(reader.Value);
                        if (hnCol != 0)
                        {
                            HighlightColour = System.Drawing.ColorTranslator.FromOle(hnCol);
                        }
                        break;
                    case "changedColour":
                        Int32 nCol = Convert.ToInt32(reader.Value);
                        if (nCol != 0)
                        {
                            ChangedColour = System.Drawing.ColorTranslator.FromOle(nCol);
                        }
                        break;
                    case "spreadMethod":
                        SpreadMethod = reader.Value;
                        break;
                    case "weightExpression":
                        WeightExpression = reader.Value;
                        break;
                    case "writetodatamember":
                        WriteToDataMemberInParentChildHierarchies = IsTrue(reader.Value);
                        break;
                    case "allowWritebackMemProps":
                        AllowWritebackMemberProperties = IsTrue(reader.Value);
                        break;
                    case "useBatches":
                        UseBatches = IsTrue(reader.Value);
                        break;
                    case "cellMustBeUnlocked":
                        CellMustBeUnlocked = IsTrue(reader.Value);
                        break;
                    case "writeonlymode":
                        WriteOnlyMode = IsTrue(reader.Value);
                        break;
                    case "deleteclearsnulls":
                        DeleteClearsNulls = IsTrue(reader.Value);
                        break;
                    case "updateexistingwrites":
                        UpdateExistingWrites = IsTrue(reader.Value);
                        break;
                    case "deferscan":
                        DeferScan = IsTrue(reader.Value);
                        break;
                    case "formatofflinewrites":
                        FormatOfflineWrites = IsTrue(reader.Value);
                        break;
                }
            }
            if (wasEmpty)
            {
                reader.Read(); //move to next
            }
            else
            {
                // Moves from the last attribute to the first child. The loop ends at the closing
                // writeback tag and skips any other child whole, and the calculatedmembers branch
                // depends on the list reader moving past that element.
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "writeback":
                            reader.Read(); //move to element end
                            return;
                        case "calculatedmembers":
                        {
                            ((ICollection<string>)CalculatedMembers).ReadXml(reader, "calculatedmembers", "calculatedmember");
                            break;
                        }
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("writeback");
            // Attribute names must match the keys in ReadXml exactly, including their mixed
            // casing.
            writer.WriteAttributeString("allowWriteback", BoolToString(this.AllowWriteback));
            writer.WriteAttributeString("entryMode", this.EntryMode.ToString());
            writer.WriteAttributeString("atLevel", this.AtLevel.ToString());
            writer.WriteAttributeString("highlightMembers", BoolToString(this.HighlightMembers));
            writer.WriteAttributeString("highlightData", BoolToString(this.HighlightData));
            // Colours are written as OLE integers, the form ReadXml converts back with FromOle.
            writer.WriteAttributeString("highlightColour", System.Drawing.ColorTranslator.ToOle(this.HighlightColour).ToString());
            writer.WriteAttributeString("changedColour", System.Drawing.ColorTranslator.ToOle(this.ChangedColour).ToString());
            writer.WriteAttributeString("spreadMethod", this.SpreadMethod);
            writer.WriteAttributeString("weightExpression", this.WeightExpression ?? string.Empty);
            writer.WriteAttributeString("writetodatamember", BoolToString(this.WriteToDataMemberInParentChildHierarchies));
            writer.WriteAttributeString("allowWritebackMemProps", BoolToString(this.AllowWritebackMemberProperties));
            writer.WriteAttributeString("useBatches", BoolToString(this.UseBatches));
            writer.WriteAttributeString("cellMustBeUnlocked", BoolToString(this.CellMustBeUnlocked));
            writer.WriteAttributeString("writeonlymode", BoolToString(this.WriteOnlyMode));
            writer.WriteAttributeString("deleteclearsnulls", BoolToString(this.DeleteClearsNulls));
            writer.WriteAttributeString("updateexistingwrites", BoolToString(this.UpdateExistingWrites));
            writer.WriteAttributeString("deferscan", BoolToString(this.DeferScan));
            writer.WriteAttributeString("formatofflinewrites", BoolToString(this.FormatOfflineWrites));

            ((ICollection<string>)CalculatedMembers).WriteXml(writer, "calculatedmembers", "calculatedmember", false);
            writer.WriteEndElement();
        }

        #region Utilities
        /// <summary>
        /// Only UseBatches is passed to the data-layer options; every other setting stays in this
        /// model.
        /// </summary>
        public Data.WritebackOptions ToDataOptions()
        {
            return new Data.WritebackOptions()
            {
                UseBatches = UseBatches,
            };
        }

        /// <summary>
        /// CalculatedMembers is cleared and refilled rather than shared, so later changes to the
        /// source list do not reach this one.
        /// </summary>
        public void CopyFrom(WritebackOptions source)
        {
            this.AllowWriteback = source.AllowWriteback;
            this.EntryMode = source.EntryMode;
            this.AtLevel = source.AtLevel;
            this.HighlightMembers = source.HighlightMembers;
            this.HighlightData = source.HighlightData;
            this.HighlightColour = source.HighlightColour;
            this.ChangedColour = source.ChangedColour;
            this.SpreadMethod = source.SpreadMethod;
            this.WeightExpression = source.WeightExpression;
            this.WriteToDataMemberInParentChildHierarchies = source.WriteToDataMemberInParentChildHierarchies;
            this.AllowWritebackMemberProperties = source.AllowWritebackMemberProperties;
            this.UseBatches = source.UseBatches;
            this.CellMustBeUnlocked = source.CellMustBeUnlocked;
            this.WriteOnlyMode = source.WriteOnlyMode;
            this.DeleteClearsNulls = source.DeleteClearsNulls;
            this.DeferScan = source.DeferScan;
            this.CalculatedMembers.Clear();
            this.CalculatedMembers.AddRange(source.CalculatedMembers);
        }

        #endregion
    }

    public class WritebackEventArgs : EventArgs
    {
        /// <summary>
        /// Builds the event for a single tuple by chaining to the list constructor with an empty
        /// list and then adding the tuple.
        /// </summary>
        public WritebackEventArgs(Data.Connection connection, WritebackOptions options, Data.ValueTuple tuple)
                : this(connection, options, new List<Data.ValueTuple>())
        {
            Values.Add(tuple);
        }

        /// <summary>
        /// Values is a new list copied from tuples, so the caller's sequence is enumerated once
        /// here and later changes to it are not seen. A null tuples argument makes the List
        /// constructor throw.
        /// </summary>
        public WritebackEventArgs(Data.Connection connection, WritebackOptions options, IEnumerable<Data.ValueTuple> tuples, string comment = null)
        {
            this.Connection = connection;
            this.Options = options;
            this.Values = new List<Data.ValueTuple>(tuples);
            this.Comment = comment;
        }

        public Data.Connection Connection { get; private set; }
        public WritebackOptions Options { get; private set; }
        public bool HasDoWritebackLocation { get; set; }
        public Worksheet DoWritebackSheet { get; set; }
        public System.Drawing.Point DoWritebackPoint { get; set; }

        public List<Data.ValueTuple> Values { get; private set; }

        public string Comment { get; private set; }

        /// <summary>
        /// Used for grouping writebacks to be executed in batches. Should be the cell or TreeArea that the writeback came from.
        /// </summary>
        public IWritebackableObject Target { get; set; }
    }

    public class WritebackManager
    {
        /// <summary>
        /// Timeout in milliseconds used when waiting for async results to complete.
        /// </summary>
        public static int WritebackTimeout { get; set; }

        public WritebackManager()
        {
            this.Writes = new List<WritebackTransaction>();
        }

        public List<WritebackTransaction> Writes { get; private set; }

        public bool HasOutstandingWrites
        {
            get
            {
                // Synchronous writes have a null Result and never count. Only an asynchronous
                // write whose result is not yet completed makes this true, and an empty list gives
                // false.
                return Writes.Any(write => write.Result != null && !write.Result.IsCompleted);
            }
        }
    }
}
