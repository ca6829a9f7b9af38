/*
 * Defines data-entry settings for a table: per-column options, table-wide options, and a record of
 * an unsaved row edit. Both options classes serialise the way the other options types do. Simple
 * values are always written as child elements, while variables and ranges are written only when
 * non-null. ReadXml dispatches on element local name until it meets its own end tag, sending
 * unrecognised elements through ReadUnknownElement and keeping only variables whose Name matches a
 * known one. Column options are nested in the table options' "columnsettings" list. Pending
 * changes, retrieved keys and the slicer cache are not written.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Settings for one column of a data-entry table: validation output and variables, a
    /// restriction type, and the calculation, list or slicer details that go with it.
    /// </summary>
    public class TableDataEntryColumnOptions : SerialisableObject, ISerialisableObject
    {
        public TableDataEntryColumnOptions()
        {
        }

        public TableDataEntryColumnOptions(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public bool IsValidated { get; set; }
        public Range ValidateOutput { get; set; }
        public IVariable<bool> ValidateCheck { get; set; }
        public IVariable<string> ValidateMessage { get; set; }

        public string CalculationColumn { get; set; }
        public IVariable<string[]> ListItems { get; set; }
        public TableDataEntryRestrictionType RestrictionType { get; set; }

        public DimensionSlicer Slicer { get; set; }
        public string SlicerColumn { get; set; }
        public string SlicerValueSource { get; set; }
        
        /// <summary>
        /// Not serialised; it lives only in memory and is lost on a write/read round trip.
        /// </summary>
        public object SlicerCache { get; set; }
        public enum TableDataEntryRestrictionType { None, Calculation, List, Date, Slicer }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tabledataentrycolumnoptions");
            // WriteElementString writes an empty element for a null string, and
            // ReadElementContentAsString reads an empty element as "". A null CalculationColumn
            // therefore comes back as an empty string, not null.
            writer.WriteElementString("isvalidated", SerialisableObject.BoolToString(IsValidated));
            writer.WriteElementString("name", Name);
            writer.WriteElementString("calculationcolumn", CalculationColumn);
            // Written as the member name, for example "Slicer", and parsed back from that text on
            // read.
            writer.WriteElementString("restrictiontype", RestrictionType.ToString());
            writer.WriteElementString("slicercolumn", SlicerColumn);
            writer.WriteElementString("slicervaluesource", SlicerValueSource);

            // The range is wrapped in a "validateoutput" element; ReadXml unwraps it with a Read,
            // ReadUnknownElement, Read sequence.
            if (ValidateOutput != null)
            {
                writer.WriteStartElement("validateoutput");
                Workbook.WriteRangeElement(writer, ValidateOutput);
                writer.WriteEndElement();
            }
            if (ValidateCheck != null)
                ValidateCheck.WriteXml(writer, "validatecheck");
            if (ValidateMessage != null)
                ValidateMessage.WriteXml(writer, "validatemessage");
            // ReadXml recognises the slicer under a "dimensionslicer" element.
            if (Slicer != null)
                Slicer.WriteXml(writer);
            if (ListItems != null)
                ListItems.WriteXml(writer, "listitems");
            
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tabledataentrycolumnoptions")
                throw new Exception("Unexpected Node");

            // Cleared first so that XML with no slicer element does not leave a slicer from
            // earlier state; no other property is reset this way.
            Slicer = null;

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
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
                    case "tabledataentrycolumnoptions":
                        reader.Read();
                        return;
                    case "validateoutput":
                        // The first Read steps from the wrapper onto the inner range element,
                        // ReadUnknownElement consumes that element, and the second Read steps past
                        // the wrapper's end tag. Any result that is not a Range leaves
                        // ValidateOutput null.
                        reader.Read();
                        ValidateOutput = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        continue;
                    case "restrictiontype":
                        RestrictionType = Enum.ParseEnum<TableDataEntryColumnOptions.TableDataEntryRestrictionType>(reader.ReadElementContentAsString());
                        continue;
                    case "isvalidated":
                        IsValidated = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "name":
                        Name = reader.ReadElementContentAsString();
                        continue;
                        
                    case "calculationcolumn":
                        CalculationColumn = reader.ReadElementContentAsString();
                        continue;
                        
                    case "slicercolumn":
                        SlicerColumn = reader.ReadElementContentAsString();
                        continue;
                        
                    case "slicervaluesource":
                        SlicerValueSource = reader.ReadElementContentAsString();
                        continue;
                        
                    case "dimensionslicer":
                        // A new slicer is obtained from the service provider for each element and
                        // then reads its own content from the reader.
                        Slicer = ServiceProvider.Current.GetInstance<DimensionSlicer>();
                        Slicer.ReadXml(reader);
                        continue;
                        
                    default:
                        // A variable with a matching name but a different generic type is assigned
                        // as null because of the "as" cast; other names are dropped.
                        if (ReadUnknownElement(reader) is IVariable var)
                        {
                            switch (var.Name)
                            {
                                case "validatecheck":
                                    ValidateCheck = var as IVariable<bool>;
                                    break;
                                case "validatemessage":
                                    ValidateMessage = var as IVariable<string>;
                                    break;
                                case "listitems":
                                    ListItems = var as IVariable<string[]>;
                                    break;
                            }
                        }

                        continue;
                }
            }
        }
    }

    /// <summary>
    /// One unsaved edit to a table row: its kind, row, identifying key values, earlier cell formats
    /// and new values by column.
    /// </summary>
    public class TableDataEntryPendingChange
    {
        public enum PendingChangeType { Update, Insert, Delete }

        public TableDataEntryPendingChange()
        {
            // All three collections exist from construction and have private setters, so callers
            // fill them rather than replace them.
            KeyValues = new List<object>();

            // We need to keep cell format for re-applying after we post back the values
            OldFormats = new List<CellFormat>();

            NewValues = new Dictionary<string, object>();
        }

        public PendingChangeType ChangeType { get; set; }
        public int Row { get; set; }
        public List<object> KeyValues { get; private set; }
        public List<CellFormat> OldFormats { get; private set; }
        public Dictionary<string, object> NewValues { get; private set; }

        /// <summary>
        /// Set when a row that was inserted is later deleted; it starts false.
        /// </summary>
        public bool InsertDeleted { get; set; } = false;

        /// <summary>
        /// Compares element by element, in order, using each element's Equals. [1,"A"] matches
        /// [1,"A"] but not ["A",1], and a boxed int 1 does not match a boxed long 1.
        /// </summary>
        public bool KeysMatch(IEnumerable<object> keys)
        {
            return KeyValues.SequenceEqual(keys);
        }

        /// <summary>
        /// Sorting the column names makes the key depend only on which columns were edited, not on
        /// the order of the edits. Editing Product and then Org gives the same key as editing Org
        /// and then Product.
        /// </summary>
        public string GetChangedColumnKey()
        {
            // Edited cells returned as a combination of cols, e.g. Org-Subtotal~Product-All Product
            return NewValues.Keys.OrderBy(col => col).Join("~");
        }
    }

    /// <summary>
    /// Table-wide data-entry settings: row add and delete permissions, the target table, key and
    /// read-only columns, row and table validation, and per-column settings. It also holds runtime
    /// edit state.
    /// </summary>
    public class TableDataEntryOptions : SerialisableObject, ISerialisableObject
    {
        public TableDataEntryOptions()
        {
            // The lists with private setters are filled in place by ReadXml; PendingChanges and
            // RetrievedKeys can instead be replaced by callers.
            KeyColumns = new List<string>();
            ReadonlyColumns = new List<string>();
            PendingChanges = new List<TableDataEntryPendingChange>();
            RetrievedKeys = new List<object[]>();
            ColumnSettings = new List<TableDataEntryColumnOptions>();
        }

        public bool AllowAddRows { get; set; }
        public bool AllowDeleteRows { get; set; }
        public string Table { get; set; }

        public bool IsRowValidated { get; set; }
        public bool IsTableValidated { get; set; }
        public IVariable<bool> ValidateTableCheck { get; set; }
        public IVariable<string> ValidateTableMessage { get; set; }
        public Range ValidateRowOutput { get; set; }
        public IVariable<bool> ValidateRowCheck { get; set; }
        public IVariable<string> ValidateRowMessage { get; set; }
        public bool ValidateRowStopOnFirstFailure { get; set; }
        public bool ValidateRowInlineComment { get; set; }
        public bool ValidateRowMessageBox { get; set; }

        public List<TableDataEntryColumnOptions> ColumnSettings { get; private set; }

        /// <summary>
        /// Runtime state only; neither list is written by WriteXml.
        /// </summary>
        public List<TableDataEntryPendingChange> PendingChanges { get; set; }
        public List<object[]> RetrievedKeys { get; set; }
        public List<string> KeyColumns { get; private set; }
        public List<string> ReadonlyColumns { get; private set; }


        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tabledataentryoptions");
            writer.WriteElementString("allowaddrows", SerialisableObject.BoolToString(AllowAddRows));
            writer.WriteElementString("allowdeleterows", SerialisableObject.BoolToString(AllowDeleteRows));
            writer.WriteElementString("isrowvalidated", SerialisableObject.BoolToString(IsRowValidated));
            writer.WriteElementString("validaterowstoponfirstfailure", SerialisableObject.BoolToString(ValidateRowStopOnFirstFailure));
            writer.WriteElementString("validaterowmessagebox", SerialisableObject.BoolToString(ValidateRowMessageBox));            
            writer.WriteElementString("validaterowinlinecomment", SerialisableObject.BoolToString(ValidateRowInlineComment));            
            writer.WriteElementString("table", Table);
            // Writes the list under a "keycolumns" wrapper with a "keycolumn" element per entry;
            // ReadXml reads it back with the same two names.
            KeyColumns.WriteXml(writer, "keycolumns", "keycolumn", false);
            ReadonlyColumns.WriteXml(writer, "readonlycolumns", "column", false);

            if (ValidateRowOutput != null)
            {
                writer.WriteStartElement("validaterowoutput");
                Workbook.WriteRangeElement(writer, ValidateRowOutput);
                writer.WriteEndElement();
            }
            // Always written, even when empty, with each entry written by
            // TableDataEntryColumnOptions.WriteXml.
            ColumnSettings.WriteXml(writer, "columnsettings");

            if (ValidateRowCheck != null)
                ValidateRowCheck.WriteXml(writer, "validaterowcheck");
            if (ValidateRowMessage != null)
                ValidateRowMessage.WriteXml(writer, "validaterowmessage");

            // Written after the row settings; ReadXml dispatches by name, so element order does
            // not affect reading.
            writer.WriteElementString("istablevalidated", SerialisableObject.BoolToString(IsTableValidated));
            if (ValidateTableCheck != null)
                ValidateTableCheck.WriteXml(writer, "validatetablecheck");
            if (ValidateTableMessage != null)
                ValidateTableMessage.WriteXml(writer, "validatetablemessage");

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tabledataentryoptions")
                throw new Exception("Unexpected Node");

            // Taken before the attribute walk moves the reader onto attribute nodes.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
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
                    // The list extension must leave the reader past the "keycolumns" wrapper,
                    // since the loop re-dispatches straight after.
                    case "keycolumns":
                        KeyColumns.ReadXml(reader, "keycolumns", "keycolumn");
                        continue;
                    case "readonlycolumns":
                        ReadonlyColumns.ReadXml(reader, "readonlycolumns", "column");
                        continue;
                    case "tabledataentryoptions":
                        reader.Read();
                        return;
                    case "allowaddrows":
                        AllowAddRows = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "allowdeleterows":
                        AllowDeleteRows = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "validaterowstoponfirstfailure":
                        ValidateRowStopOnFirstFailure = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "validaterowmessagebox":
                        ValidateRowMessageBox = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "validaterowinlinecomment":
                        ValidateRowInlineComment = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "validaterowoutput":
                        // Same unwrapping as "validateoutput" in the column options: step in, read
                        // the range, step past the wrapper's end tag.
                        reader.Read();
                        ValidateRowOutput = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        continue;
                    case "table":
                        Table = reader.ReadElementContentAsString();
                        continue;
                    case "isrowvalidated":
                        IsRowValidated = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "istablevalidated":
                        IsTableValidated = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "columnsettings":
                        // Each entry is expected as a "tabledataentrycolumnoptions" element,
                        // matching what ColumnSettings.WriteXml emits.
                        ColumnSettings.ReadXml(reader, "columnsettings", "tabledataentrycolumnoptions");
                        continue;

                    default:
                        // As in the column options, a name match with the wrong generic type
                        // stores null, and other names are dropped.
                        if (ReadUnknownElement(reader) is IVariable var)
                        {
                            switch (var.Name)
                            {
                                case "validaterowcheck":
                                    ValidateRowCheck = var as IVariable<bool>;
                                    break;
                                case "validaterowmessage":
                                    ValidateRowMessage = var as IVariable<string>;
                                    break;
                                case "validatetablecheck":
                                    ValidateTableCheck = var as IVariable<bool>;
                                    break;
                                case "validatetablemessage":
                                    ValidateTableMessage = var as IVariable<string>;
                                    break;
                            }
                        }
                        continue;
                }
            }
        }

        /// <summary>
        /// One entry per retrieved row; indexes run from 0 to this count minus one.
        /// </summary>
        public int GetRetrievedKeysRowCount()
        {
            return RetrievedKeys.Count;
        }

        public IEnumerable<object> GetRetrievedKeys(int row)
        {
            // Returns that row's key array as a sequence suitable for
            // TableDataEntryPendingChange.KeysMatch; a row outside 0..Count-1 makes the List
            // indexer throw ArgumentOutOfRangeException.
            return RetrievedKeys[row];
        }
    }
}
