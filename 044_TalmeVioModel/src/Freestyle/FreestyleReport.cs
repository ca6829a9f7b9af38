/*
 * Models a spreadsheet report laid out as seven optional ranges: header hierarchies and members,
 * column and row hierarchies and members, and a data area. Around them it keeps display,
 * null-handling, refresh and writeback settings. WriteXml stores everything as one
 * "freestyleReport" element, and ReadXml reads it back by switching on each child element's local
 * name, so child order does not matter. The report's position is the first cell of the data area.
 * Moving it shifts every range by the same offset, and moving to another worksheet rebuilds each
 * range over the same area there. When the data area is not valid, a cached point stands in for
 * the position; CheckPosition refreshes that cache before writing and after reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using static TalmeVio.Data.ReportDefinition.CustomSelectionItem;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;
using System.Drawing;

namespace TalmeVio.Model.Freestyle
{
    /// <summary>
    /// Most members that combine the layout ranges either test each one for null or go through
    /// Ranges, which also drops invalid ones; ReferenceOrigin and GetSerialiseInfo read several
    /// ranges directly instead.
    /// </summary>
    public class FreestyleReport : SerialisableObject, IRangeDrivenObject, IGuidObject, ITableQuery, IWritebackableObject, IEmbeddedObject
    {
        public const string MemberTextProperty = "XL3_Freestyle_MemberText";
        private Connection _connection;
        /// <summary>
        /// Backing field for DataArea. The setter also recomputes DataRectangle, but ReadXml
        /// assigns this field directly, so after loading, DataRectangle holds the separately stored
        /// DataRect value.
        /// </summary>
        private Range _dataArea;
        /// <summary>
        /// Absolute address, including the sheet, that HeaderMembers had when
        /// _headerMembersVariable was built; the two together form a one-entry cache.
        /// </summary>
        private string _headerMembersVariableAddress;
        private IVariable<string[]> _headerMembersVariable;
        /// <summary>
        /// Fallback position returned by Position while DataArea is null or invalid. UpdateLocation
        /// sets it before measuring a move, and CheckPosition copies the live location into it.
        /// </summary>
        private Point m_ptPosition;

        /// <summary>
        /// XML element and attribute names used by WriteXml and ReadXml. Renaming any of them stops
        /// ReadXml from recognising elements written under the old name.
        /// </summary>
        private const string guidString = "guid";
        private const string freestyleReportString = "freestyleReport";
        private const string reportString = "report";
        private const string connectionString = "connection";
        private const string memberModeString = "memberMode";
        private const string blankHandlingString = "blankHandling";
        private const string warnOnInvalidMembersString = "warnOnInvalidMembers";
        private const string nullReplacementString = "nullReplacement";
        private const string convertNullValueString = "ConvertToNullValue";
        private const string convertNullOperatorString = "ConvertToNullOperator";
        private const string invalidMemberReplacementString = "invalidMemberReplacement";
        /// <summary>
        /// Only read, never written: ReadXml maps it onto IndentMembers alongside indentmembers.
        /// </summary>
        private const string indentondrillString = "indentondrill";
        private const string indentMembersString = "indentmembers";
        private const string indentReversedString = "indentreversed";
        private const string keepParentWhenDrillingString = "keepparentwhendrilling";
        private const string traceLayoutString = "traceLayout";
        private const string refreshOnLoadString = "refreshOnLoad";
        private const string refreshOnDrivingChangeString = "refreshOnDrivingCellChange";
        private const string serialisedNullReplacementString = "sernullReplacement";
        private const string serialisedInvalidMemberReplacementString = "serinvalidMemberReplacement";
        private const string applyFormatsString = "applyformats";
        private const string applyFormatsWritebackString = "applyformatswriteback";
        private const string repeatMemberLabelString = "repeatmemberlabels";
        private const string calculationsAreIndependentString = "calculationsareindependent";
        private const string serialisedTextMeasureValuesString = "serialisedTextMeasureValues";
        private const string valueString = "value";
        private const string renderMemberPropertiesAsCaptionsString = "renderMemberPropertiesAsCaptions";
        private const string memberPropertiesToRenderString = "memberPropertiesToRender";
        private const string hierString = "hier";
        private const string writebackString = "writeback";
        private const string writebackRefreshTypeString = "writebackrefreshtype";
        private const string writebackRefreshAfterErrorString = "writebackrefreshaftererror";
        private const string lastReadDataString = "lastreaddata";
        private const string headerHierarchiesString = "HeaderHierarchies";
        private const string headerMembersString = "HeaderMembers";
        private const string columnHierarchiesString = "ColumnHierarchies";
        private const string columnMembersString = "ColumnMembers";
        private const string rowHierarchiesString = "RowHierarchies";
        private const string rowMembersString = "RowMembers";
        private const string dataAreaString = "DataArea";
        private const string dataRectangleString = "DataRect";
        private const string serialisationInfoString = "serialisationinfo";

        /// <summary>
        /// Every new instance gets a fresh Guid; ReadXml replaces it when the element carries a
        /// guid attribute. The convert-to-null pair defaults to operator None with value 0, and the
        /// writeback, last-read and serialisation objects are created here so that WriteXml and
        /// ReadXml can use them without null checks.
        /// </summary>
        public FreestyleReport()
        {
            Guid = Guid.NewGuid();

            ConvertToNullOperator = new ComparisonOperatorVariable(ComparisonOperators.None);
            ConvertToNullValue = new DoubleVariable(0);

            WritebackOptions = new WritebackOptions();

            LastReadData = new LastReadData();

            OfflineWrites = new List<TalmeVio.Data.ValueTuple>();
            OfflineWriteFormats = new List<(string uniqueName, ICellFormat fmt)>();
            RangeWritesToRefresh = new List<Range>();

            LastSerialiseInfo = new SerialisationInfo();
        }

        public Guid Guid { get; set; }

		/// <summary>
		/// The setter pushes the connection into an existing Report. ReadXml also copies Connection
		/// into a newly read Report, so the two stay linked whichever of their elements comes
		/// first.
		/// </summary>
		public Connection Connection
        {
            get => _connection; set
            {
                _connection = value;

                if (Report != null)
                    Report.Connection = value;
            }
        }

        public BlankHandling BlankHandling { get; set; } = BlankHandling.DefaultMember;

        public bool WarnOnInvalidMembers { get; set; } = true;

        public MemberModes MemberMode
        {
            get;
            set;
        }

        public string NullReplacement
        {
            get;
            set;
        }
        /// <summary>
        /// Held as variables rather than plain values. WriteXml stores them through
        /// IVariable.WriteXml under their own names, and ReadXml picks them up in its default
        /// branch by the variable's Name.
        /// </summary>
        public IVariable<double> ConvertToNullValue
        {
            get;
            set;
        }

        public IVariable<ComparisonOperators> ConvertToNullOperator
        {
            get; set;
        }

        /// <summary>
        /// Indicates whether repeat member labels are inserted at regular intervals
        /// </summary>
        public bool RepeatMemberLabels { get; set; }

        /// <summary>
        /// Written last inside the report element and, on reading, given the current Connection.
        /// </summary>
        public Report Report { get; set; }

        /// <summary>
        /// Returns the value to be displayed if none of the filtered values are available for display
        /// when respecting hierarchy structures, ie invalid member combinations
        /// </summary>
        public string InvalidMemberReplacement { get; set; }

        public bool ApplyFormats { get; set; } = true;

        public bool ApplyFormatsWriteback { get; set; } = true;

        public bool IndentMembers { get; set; } = true;

        public bool IndentReversed { get; set; }

        public bool KeepParentWhenDrilling { get; set; } = true;

        /// <summary>
        /// A string representation of the serialised null replacement, which can carry additional information
        /// for converting a cell value to null.
        /// </summary>
        public string SerialisedNullReplacement { get; set; }

        /// <summary>
        /// A string representation of the serialised invalid member replacement, which can carry additional information
        /// for converting a cell value to null.
        /// </summary>
        public string SerialisedInvalidMemberReplacement { get; set; }

        /// <summary>
        /// Serialised as a list of value elements. ReadXml adds to this set without clearing it
        /// first.
        /// </summary>
        public HashSet<string> SerialisedTextMeasureValues { get; private set; } = new HashSet<string>();

        public bool TraceLayout { get; set; }

        public bool RefreshOnLoad { get; set; }

        public bool RefreshOnDrivingCellChange { get; set; }

        /// <summary>
        /// Not written by WriteXml and not copied by CopySettings, so it only lasts for the life of
        /// the object.
        /// </summary>
        public bool HasOutstandingRefresh { get; set; }

        public Dictionary<string, string> MemberPropertiesToRender { get; private set; } = new Dictionary<string, string>();

        public bool RenderMemberPropertiesAsCaptions { get; set; } = true;

        /// <summary>
        /// StoreLastSerialiseInfo clears this when its Date is not later than the previous
        /// LastSerialiseInfo.Date. It is not serialised.
        /// </summary>
        public WritebackSubmitInfo LastSubmit { get; set; }

        public WritebackOptions WritebackOptions { get; private set; }

        public LastReadData LastReadData { get; set; }

        /// <summary>
        /// OfflineWrites, OfflineWriteFormats and RangeWritesToRefresh are created empty in the
        /// constructor and never written to XML.
        /// </summary>
        public List<TalmeVio.Data.ValueTuple> OfflineWrites { get; private set; }

        public List<(string uniqueName, ICellFormat fmt)> OfflineWriteFormats { get; private set; }

        public Grid.WritebackRefreshTypes WritebackRefreshType { get; set; }

        public bool WritebackRefreshAfterError { get; set; }

        public List<Range> RangeWritesToRefresh { get; private set; }

        /// <summary>
        /// True only when writeback is allowed and write-only mode is set at the same time.
        /// </summary>
        public bool HideDataArea => WritebackOptions.AllowWriteback && WritebackOptions.WriteOnlyMode;

        public bool CalculationsAreIndependent { get; set; }

        public bool IndependentCalcsHasBeenTurnedOn { get; set; }

        /// <summary>
        /// When RenderMemberPropertiesAsCaptions is true, this returns the live
        /// MemberPropertiesToRender dictionary itself, not a copy. Otherwise it builds a new
        /// dictionary with the same keys in which every value is "MEMBER_CAPTION". For example,
        /// {"[Product]": "Colour"} becomes {"[Product]": "MEMBER_CAPTION"}.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, string> MemberPropertiesToRenderAsCaptions
        {
            get
            {
                if (RenderMemberPropertiesAsCaptions)
                    return MemberPropertiesToRender;
                else
                {
                    // Reuses the source comparer so key lookups behave the same as on
                    // MemberPropertiesToRender, for example if that comparer ignores case.
                    var captionDict = new Dictionary<string, string>(MemberPropertiesToRender.Count, MemberPropertiesToRender.Comparer);

                    foreach(string key in MemberPropertiesToRender.Keys)
                        captionDict[key] = "MEMBER_CAPTION";

                    return captionDict;
                }
            }
        }



        /// <summary>
        /// Not serialised and not copied by CopySettings.
        /// </summary>
        public List<(Axes axis, int leftBracketIndex)> CalculationLocations { get; set; } = new List<(Axes, int)>();

        public FreestyleAxis Columns { get; private set; } = new FreestyleAxis(Axes.Columns);
        public FreestyleAxis Rows { get; private set; } = new FreestyleAxis(Axes.Rows);
        /// <summary>
        /// Any axis value other than Columns or Rows throws. MembersOnAxis, by contrast, falls back
        /// to rows.
        /// </summary>
        public FreestyleAxis GetAxis(Axes axis)
        {
            if (axis == Axes.Columns)
                return Columns;
            else if (axis == Axes.Rows)
                return Rows;
            else
                throw new ArgumentException(nameof(axis));
        }

        /// <summary>
        /// Copies option values, the member-property map, both axes' settings and the writeback
        /// options. It does not copy the Guid, Connection, Report or any range; CopyRanges handles
        /// the ranges. The convert-to-null variables are rebuilt as new constant variables from the
        /// source's current values, so the copy shares no variable object with the source.
        /// </summary>
        public void CopySettings(FreestyleReport source)
        {
            MemberMode = source.MemberMode;
            BlankHandling = source.BlankHandling;
            WarnOnInvalidMembers = source.WarnOnInvalidMembers;
            NullReplacement = source.NullReplacement;
            ConvertToNullOperator = new ComparisonOperatorVariable(source.ConvertToNullOperator.Value);
            ConvertToNullValue = new DoubleVariable(source.ConvertToNullValue.Value);
            InvalidMemberReplacement = source.InvalidMemberReplacement;
            IndentMembers = source.IndentMembers;
            IndentReversed = source.IndentReversed;
            KeepParentWhenDrilling = source.KeepParentWhenDrilling;
            TraceLayout = source.TraceLayout;
            RefreshOnLoad = source.RefreshOnLoad;
            RefreshOnDrivingCellChange = source.RefreshOnDrivingCellChange;
            RepeatMemberLabels = source.RepeatMemberLabels;
            CalculationsAreIndependent = source.CalculationsAreIndependent;
            RenderMemberPropertiesAsCaptions = source.RenderMemberPropertiesAsCaptions;

            // A fresh dictionary with the same comparer, so later edits to either report's map do
            // not show in the other.
            MemberPropertiesToRender = new Dictionary<string, string>(
                                            source.MemberPropertiesToRender, source.MemberPropertiesToRender.Comparer);

            Columns.CopySettings(source.Columns);
            Rows.CopySettings(source.Rows);
            WritebackOptions.CopyFrom(source.WritebackOptions);
        }

        // Serialised ranges
        public Range HeaderHierarchies { get; set; }
        public Range HeaderMembers { get; set; }
        public Range ColumnHierarchies { get; set; }
        public Range ColumnMembers { get; set; }
        public Range RowHierarchies { get; set; }
        public Range RowMembers { get; set; }
        /// <summary>
        /// Every assignment through this setter keeps DataRectangle in step, including the ones
        /// from CopyRanges, UpdateLocation and the Location setter.
        /// </summary>
        public Range DataArea {
            get => _dataArea;
            set
            {
                _dataArea = value;
                DataRectangle = GetRect(_dataArea);
            }
        }
        public Rectangle DataRectangle { get; set; }
        /// <summary>
        /// Gives Rectangle.Empty for a null or invalid range, so a lost data area leaves an empty
        /// rectangle rather than a stale one.
        /// </summary>
        private Rectangle GetRect(Range rng)
        {
            if (rng == null || !rng.IsValid)
                return Rectangle.Empty;

            return rng.Area;
        }

        /// <summary>
        /// Assigns the source's Range references, not copies. DataArea goes through its setter, so
        /// DataRectangle is recomputed here.
        /// </summary>
        public void CopyRanges(FreestyleReport source)
        {
            HeaderHierarchies = source.HeaderHierarchies;
            HeaderMembers = source.HeaderMembers;
            ColumnHierarchies = source.ColumnHierarchies;
            ColumnMembers = source.ColumnMembers;
            RowHierarchies = source.RowHierarchies;
            RowMembers = source.RowMembers;
            DataArea = source.DataArea;
        }

        /// <summary>
        /// Null when there is no data area; Location, Position and ReferenceOrigin all build on
        /// this cell.
        /// </summary>
        public Range DataOrigin => DataArea?.FirstCell;

        /// <summary>
        /// Steps left by RowMembers' column count and up by ColumnMembers' row count plus one from
        /// the data origin. For example, an origin at (5, 10) with two row-member columns and three
        /// column-member rows gives (3, 6). RowMembers and ColumnMembers are read without null
        /// checks whenever DataArea exists.
        /// </summary>
        public Range ReferenceOrigin
        {
            get
            {
                if (DataOrigin == null)
                    return null;

                System.Drawing.Point dropAddress = DataOrigin.Location;
                dropAddress.Offset(-RowMembers.ColumnCount, -(ColumnMembers.RowCount + 1));
                return DataOrigin.Worksheet.Cells[dropAddress];
            }
        }

        /// <summary>
        /// Uses the absolute address, including the sheet, when Location is valid. Otherwise it
        /// falls back to Position, adding one to Y, so a cached Y of 4 appears as row 5 after the
        /// column letter of X.
        /// </summary>
        public string Caption
        {
            get
            {
                string strLocation;
                if (Location != null && Location.IsValid)
                {
                    strLocation = Location.GetAddress(true, true, true);
                }
                else
                {
                    Point position = Position;
                    strLocation = SpreadsheetCommon.ColumnLetter(position.X) + (position.Y + 1);
                }

                return "FreestyleReport at " + strLocation;
            }
        }

        // Accesses a variable that represents the value of HeaderMembers
        public IVariable<string[]> HeaderMembersVariable
        {
            // Returns null while HeaderMembers is unset. A new StringRangeVariableArray is built
            // only when the cache is empty or the range's absolute address, including the sheet,
            // has changed. Moving the range, resizing it or changing its sheet therefore yields a
            // fresh variable, while repeated calls return the same object.
            get
            {
                if (HeaderMembers == null)
                    return null;

                string headerMembersAddress = HeaderMembers.GetAddress(true, true, true);

                if (_headerMembersVariable == null || headerMembersAddress != _headerMembersVariableAddress)
                {
                    _headerMembersVariable = new StringRangeVariableArray(HeaderMembers);
                    _headerMembersVariableAddress = headerMembersAddress;
                }

                return _headerMembersVariable;
            }
        }

        /// <summary>
        /// These lists have no initialiser and are not serialised, so they stay null until other
        /// code assigns them.
        /// </summary>
        public List<MemberInfoList> MembersOnColumns { get; set; }
        public List<MemberInfoList> MembersOnRows { get; set; }
        /// <summary>
        /// Any axis other than Columns returns the row list.
        /// </summary>
        public List<MemberInfoList> MembersOnAxis(Axes axis)
        {
            return axis == Axes.Columns ? MembersOnColumns : MembersOnRows;
        }

        /// <summary>
        /// False when either report has no valid range, because then its UnionRange is null.
        /// </summary>
        public bool Intersects(FreestyleReport other)
        {
            if (UnionRange == null || other.UnionRange == null)
                return false;
            else return (UnionRange.Intersect(other.UnionRange) != null);
        }

        public bool Intersects(Range rng)
        {
            // UnionRange is null when no range is valid, and then nothing intersects.
            var union = UnionRange;
            return union != null && union.Intersect(rng) != null;
        }

        /// <summary>
        /// Counts a cell in any of the three member ranges, skipping absent ones; hierarchy and
        /// data cells return false.
        /// </summary>
        public bool IsMemberCell(Range cell)
        {
            if (HeaderMembers?.Intersect(cell) != null || ColumnMembers?.Intersect(cell) != null || RowMembers?.Intersect(cell) != null)
                return true;

            return false;
        }
        public bool IsDataCell(Range cell)
        {
            if (DataArea?.Intersect(cell) != null)
                return true;

            return false;
        }

        /// <summary>
        /// CheckPosition runs first so the cached position matches the live layout before the
        /// ranges are written. The element order here does not need to match ReadXml, which
        /// switches on names. LastReadData is written only when deferred scanning is on. DataRect
        /// is stored next to DataArea so the rectangle survives even when the range cannot be
        /// resolved again.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            CheckPosition();

            writer.WriteStartElement("freestyleReport");

            writer.WriteAttributeString(guidString, Guid.ToString());

            Connection?.WriteXml(writer);

            writer.WriteElementString(memberModeString, ((int)MemberMode).ToString());
            writer.WriteElementString(blankHandlingString, ((int)BlankHandling).ToString());
            writer.WriteElementString(warnOnInvalidMembersString, BoolToString(WarnOnInvalidMembers));
            writer.WriteElementString(nullReplacementString, NullReplacement);

            ((IVariable)ConvertToNullValue).WriteXml(writer, convertNullValueString);
            ((IVariable)ConvertToNullOperator).WriteXml(writer, convertNullOperatorString);

            writer.WriteElementString(invalidMemberReplacementString, InvalidMemberReplacement);

            writer.WriteElementString(indentMembersString, BoolToString(IndentMembers));
            writer.WriteElementString(indentReversedString, BoolToString(IndentReversed));
            writer.WriteElementString(keepParentWhenDrillingString, BoolToString(KeepParentWhenDrilling));


            writer.WriteElementString(traceLayoutString, BoolToString(TraceLayout));
            writer.WriteElementString(refreshOnLoadString, BoolToString(RefreshOnLoad));
            writer.WriteElementString(refreshOnDrivingChangeString, BoolToString(RefreshOnDrivingCellChange));

            WriteElementStringOrNull(writer, serialisedNullReplacementString, SerialisedNullReplacement);
            WriteElementStringOrNull(writer, serialisedInvalidMemberReplacementString, SerialisedInvalidMemberReplacement);

            writer.WriteElementString(applyFormatsString, BoolToString(ApplyFormats));
            writer.WriteElementString(applyFormatsWritebackString, BoolToString(ApplyFormatsWriteback));
            writer.WriteElementString(repeatMemberLabelString, BoolToString(RepeatMemberLabels));
            writer.WriteElementString(calculationsAreIndependentString, BoolToString(CalculationsAreIndependent));

            SerialisedTextMeasureValues.WriteXml(writer, serialisedTextMeasureValuesString, valueString, false);

            writer.WriteElementString(renderMemberPropertiesAsCaptionsString, BoolToString(RenderMemberPropertiesAsCaptions));
            MemberPropertiesToRender.WriteXml(writer, memberPropertiesToRenderString, hierString, false);

            WritebackOptions.WriteXml(writer);

            // Enum values are stored as their integer codes, and ReadXml casts them straight back
            // to the enum type.
            writer.WriteElementString(writebackRefreshTypeString, ((int)WritebackRefreshType).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString(writebackRefreshAfterErrorString, BoolToString(WritebackRefreshAfterError));

            // When deferred scanning is off, no lastreaddata element is written, so a reload
            // leaves the constructor's empty LastReadData in place.
            if (WritebackOptions.DoDeferScan)
                LastReadData.WriteXml(writer);

            Workbook.WriteRangeElementWithName(writer, HeaderHierarchies, headerHierarchiesString);
            Workbook.WriteRangeElementWithName(writer, HeaderMembers, headerMembersString);
            Workbook.WriteRangeElementWithName(writer, ColumnHierarchies, columnHierarchiesString);
            Workbook.WriteRangeElementWithName(writer, ColumnMembers, columnMembersString);
            Workbook.WriteRangeElementWithName(writer, RowHierarchies, rowHierarchiesString);
            Workbook.WriteRangeElementWithName(writer, RowMembers, rowMembersString);
            Workbook.WriteRangeElementWithName(writer, DataArea, dataAreaString);
            // ReadXml restores DataRectangle from this element, not by recomputing it from
            // DataArea.
            writer.WriteElementString(dataRectangleString, DataRectangle.ToXmlString());

            Columns.WriteXml(writer);
            Rows.WriteXml(writer);

            // Both are null-checked. LastSerialiseInfo is created in the constructor, but other
            // code can set it to null.
            LastSerialiseInfo?.WriteXml(writer);
            Report?.WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects to be positioned on the freestyleReport start element and throws otherwise. It
        /// clears MemberPropertiesToRender, reads the guid attribute, and then loops over child
        /// elements. Each case must consume its whole element so the next iteration sees the
        /// following node. The loop ends only when the reader reaches the freestyleReport end tag,
        /// where it refreshes the cached position and steps past that tag. Elements with no case go
        /// through ReadUnknownElement.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "freestyleReport")
                throw new Exception("Unexpected Node");

            MemberPropertiesToRender.Clear();
            const string guidString = "guid";

            // Captured before the attribute loop, because once the reader sits on an attribute
            // node, IsEmptyElement no longer describes the element.
            var isEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == guidString)
                    Guid = new Guid(reader.Value);
            }

            if (isEmptyElement)
            {
                // A self-closing element has no children or end tag, so one Read moves past it and
                // leaves every setting at its current value.
                reader.Read();
                return;
            }

            // Moves from the start tag into the first child node.
            reader.Read();

            while (true)
            {
                {
                    var localName = reader.LocalName;
                    switch (localName)
                    {
                        // Reached on the closing freestyleReport tag, whose local name matches. By
                        // now every range is restored, so CheckPosition can cache the real
                        // location.
                        case freestyleReportString:
                            {
                                CheckPosition();
                                reader.Read();
                                return;
                            }

                        // Report.ReadXml is handed the reader on the report element itself. If
                        // Connection was read earlier, it is attached here; if it comes later, the
                        // Connection setter attaches it.
                        case reportString:
                            Report = new Report();
                            Report.ReadXml(reader);
                            if (Connection != null)
                                Report.Connection = Connection;
                            break;
                        case connectionString:
                            Connection = new Connection();
                            Connection.ReadXml(reader);
                            break;
                        case memberModeString:
                            MemberMode = (MemberModes)reader.ReadElementContentAsInt();
                            break;
                        case blankHandlingString:
                            BlankHandling = (BlankHandling)reader.ReadElementContentAsInt();
                            break;
                        case warnOnInvalidMembersString:
                            WarnOnInvalidMembers = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case nullReplacementString:
                            NullReplacement = reader.ReadElementContentAsString();
                            break;
                        case invalidMemberReplacementString:
                            InvalidMemberReplacement = reader.ReadElementContentAsString();
                            break;
                        // Both names set IndentMembers; WriteXml only ever emits indentmembers.
                        case indentondrillString:
                        case indentMembersString:   // accept both for backwards compatibility
                            IndentMembers = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case indentReversedString:
                            IndentReversed = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case keepParentWhenDrillingString:
                            KeepParentWhenDrilling = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case serialisedNullReplacementString:
                            SerialisedNullReplacement = ReadElementStringOrNull(reader);
                            break;
                        case serialisedInvalidMemberReplacementString:
                            SerialisedInvalidMemberReplacement = ReadElementStringOrNull(reader);
                            break;
                        case serialisedTextMeasureValuesString:
                            SerialisedTextMeasureValues.ReadXml(reader, serialisedTextMeasureValuesString, valueString);
                            break;
                        case renderMemberPropertiesAsCaptionsString:
                            RenderMemberPropertiesAsCaptions = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case memberPropertiesToRenderString:
                            MemberPropertiesToRender.ReadXml(reader, memberPropertiesToRenderString, hierString);
                            break;
                        case writebackString:
                            WritebackOptions.ReadXml(reader);
                            break;
                        case writebackRefreshTypeString:
                            WritebackRefreshType = (Grid.WritebackRefreshTypes)reader.ReadElementContentAsInt();
                            break;
                        case writebackRefreshAfterErrorString:
                            WritebackRefreshAfterError = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case lastReadDataString:
                            LastReadData.ReadXml(reader);
                            break;

                        case traceLayoutString:
                            TraceLayout = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case refreshOnLoadString:
                            RefreshOnLoad = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case refreshOnDrivingChangeString:
                            RefreshOnDrivingCellChange = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case headerHierarchiesString:
                            HeaderHierarchies = Workbook.ReadRangeElementWithName(reader, headerHierarchiesString, ReadUnknownElement);
                            break;
                        case headerMembersString:
                            HeaderMembers = Workbook.ReadRangeElementWithName(reader, headerMembersString, ReadUnknownElement);
                            break;
                        case columnHierarchiesString:
                            ColumnHierarchies = Workbook.ReadRangeElementWithName(reader, columnHierarchiesString, ReadUnknownElement);
                            break;
                        case columnMembersString:
                            ColumnMembers = Workbook.ReadRangeElementWithName(reader, columnMembersString, ReadUnknownElement);
                            break;
                        case rowHierarchiesString:
                            RowHierarchies = Workbook.ReadRangeElementWithName(reader, rowHierarchiesString, ReadUnknownElement);
                            break;
                        case rowMembersString:
                            RowMembers = Workbook.ReadRangeElementWithName(reader, rowMembersString, ReadUnknownElement);
                            break;
                        case dataAreaString:
                            // Assigned to the field, not the property, so DataRectangle is not
                            // recomputed here. If no DataRect element follows, DataRectangle keeps
                            // its earlier value.
                            _dataArea = Workbook.ReadRangeElementWithName(reader, dataAreaString, ReadUnknownElement);
                            break;
                        case dataRectangleString:
                            var strRect = reader.ReadElementContentAsString();
                            DataRectangle = strRect.RectangleFromXmlString();
                            break;
                        // Each axis element replaces Columns or Rows according to its ID; an axis
                        // with any other ID is read and dropped.
                        case "freestyleAxis":
                            var axis = new FreestyleAxis();
                            axis.ReadXml(reader);
                            if (axis.ID == Axes.Columns)
                                Columns = axis;
                            else if (axis.ID == Axes.Rows)
                                Rows = axis;
                            break;

                        case applyFormatsString:
                            ApplyFormats = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case applyFormatsWritebackString:
                            ApplyFormatsWriteback = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case serialisationInfoString:
                            LastSerialiseInfo = new SerialisationInfo();
                            LastSerialiseInfo.ReadXml(reader);
                            break;

                        case repeatMemberLabelString:
                            RepeatMemberLabels = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case calculationsAreIndependentString:
                            CalculationsAreIndependent = IsTrue(reader.ReadElementContentAsString());
                            break;

                        // The two convert-to-null variables have no case of their own. They are
                        // recognised by the Name of the IVariable that ReadUnknownElement returns,
                        // and any other unknown element is consumed and ignored.
                        default:
                            {
                                {
                                    if (ReadUnknownElement(reader) is IVariable var)
                                    {
                                        switch (var.Name)
                                        {
                                            case convertNullValueString:
                                                ConvertToNullValue = var as IVariable<double>;
                                                break;

                                            case convertNullOperatorString:
                                                ConvertToNullOperator = var as IVariable<ComparisonOperators>;
                                                break;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Only HeaderMembers counts as a driving range. A report without it returns an empty list,
        /// never null.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            List<Range> ranges = new List<Range>();
            if (HeaderMembers != null)
                ranges.Add(HeaderMembers);
            return ranges;
        }

        #region Position
        /// <summary>
        /// While DataArea is valid, this is the live point of the data origin; otherwise it is the
        /// cached m_ptPosition. Setting it moves every range.
        /// </summary>
        public Point Position
        {
            get
            {
                // If we're linked to a valid range, return the location of the data area
                if (DataArea?.IsValid ?? false)
                    return Location.Location;

                return m_ptPosition;
            }
            set { UpdateLocation(value); }
        }

        /// <summary>
        /// Needs at least one valid range and a non-null Location, which is the data origin, before
        /// overwriting the cache; otherwise the cached point is kept.
        /// </summary>
        public void CheckPosition()
        {
            // once written to xml return our cached location to the workbook location
            if (Ranges.Any() && Location != null)
                m_ptPosition = Location.Location;
        }

        /// <summary>
        /// Returns the location of the report, which is the data cell. Changing the location
        /// changes the locations of the other cells.
        /// </summary>
        public Range Location
        {
            get => DataOrigin;
            set
            {
                // The worksheet move happens only when the report already has a location on a
                // sheet with a different name. Each non-null range is rebuilt over the same cell
                // area on the new sheet, and then UpdateLocation shifts everything to the new
                // point. The value must not be null, since its Location is always read.
                if (Location != null && value.Worksheet.Name != Location.Worksheet.Name)
                {
                    // move all ranges to new worksheet
                    Worksheet worksheet = value.Worksheet;
                    if (HeaderHierarchies != null)
                        HeaderHierarchies = UpdateWorksheet(HeaderHierarchies, worksheet);
                    if (HeaderMembers != null)
                        HeaderMembers = UpdateWorksheet(HeaderMembers, worksheet);
                    if (ColumnHierarchies != null)
                        ColumnHierarchies = UpdateWorksheet(ColumnHierarchies, worksheet);
                    if (ColumnMembers != null)
                        ColumnMembers = UpdateWorksheet(ColumnMembers, worksheet);
                    if (RowHierarchies != null)
                        RowHierarchies = UpdateWorksheet(RowHierarchies, worksheet);
                    if (RowMembers != null)
                        RowMembers = UpdateWorksheet(RowMembers, worksheet);
                    if (DataArea != null)
                        DataArea = UpdateWorksheet(DataArea, worksheet);
                }

                Range UpdateWorksheet(Range originalRange, Worksheet destWorksheet) => destWorksheet.Cells[originalRange.Area];
                UpdateLocation(value.Location);
            }
        }

        /// <summary>
        /// m_ptPosition is set before Position is read, and that order decides the outcome. With a
        /// valid DataArea, Position returns the data origin, so the offset is new minus old; for
        /// example, an origin of (5, 10) and a target of (7, 12) moves every range by (2, 2).
        /// Without a valid DataArea, Position returns the point just stored, the offset is zero,
        /// and only the cache changes.
        /// </summary>
        private void UpdateLocation(Point newPos)
        {
            m_ptPosition = newPos;
            // move all ranges from relevant point
            Point oldPos = Position;
            UpdateLocation(new Size(newPos.X - oldPos.X, newPos.Y - oldPos.Y));
        }

        private void UpdateLocation(Size moveBy)
        {
            // A zero offset leaves every range and DataRectangle untouched.
            if (moveBy == Size.Empty)
                return;

            if (HeaderHierarchies != null)
                HeaderHierarchies = HeaderHierarchies.Offset(moveBy);
            if (HeaderMembers != null)
                HeaderMembers = HeaderMembers.Offset(moveBy);
            if (ColumnHierarchies != null)
                ColumnHierarchies = ColumnHierarchies.Offset(moveBy);
            if (ColumnMembers != null)
                ColumnMembers = ColumnMembers.Offset(moveBy);
            if (RowHierarchies != null)
                RowHierarchies = RowHierarchies.Offset(moveBy);
            if (RowMembers != null)
                RowMembers = RowMembers.Offset(moveBy);
            // Goes through the DataArea setter, so DataRectangle follows the move.
            if (DataArea != null)
                DataArea = DataArea.Offset(moveBy);
        }
        #endregion Position

        /// <summary>
        /// Fixed layout answers for IRangeDrivenObject: no cell shifting, no automatic fitting or
        /// merging, and user formatting is kept.
        /// </summary>
        public ShiftCells ShiftColumns => ShiftCells.NoShift;

        public ShiftCells ShiftRows => ShiftCells.NoShift;

        public InsertedValueHandling InsertedValueHandling => InsertedValueHandling.Automatic;

        public bool AutoFitColumns => false;

        public bool AutoFitRows => false;

        public bool LeaveUserFormatting => true;
        public bool HideIndicators { get; set; }

        /// <summary>
        /// Flattens the rectangles of every valid range. Intersects(Point) tests against these
        /// rectangles, not against the ranges.
        /// </summary>
        public IEnumerable<Rectangle> Areas =>
            from r in Ranges
            from rect in r.GetAreas()
            select rect;

        /// <summary>
        /// Re-evaluated on every enumeration, so it always reflects the current range properties.
        /// </summary>
        public IEnumerable<Range> Ranges
        {
            get
            {
                return PossibleRanges.Where(r => r != null && r.IsValid);
            }
        }

        /// <summary>
        /// Only non-null ranges whose IsValid is false count; unset ranges do not make this true.
        /// </summary>
        public bool HasInvalidRange
        {
            get
            {
                return PossibleRanges.Any(r => r != null && r.IsValid == false);
            }
        }

        /// <summary>
        /// The seven layout ranges in a fixed order, nulls included; Ranges and HasInvalidRange
        /// filter them.
        /// </summary>
        private IEnumerable<Range> PossibleRanges
        {
            get
            {
                yield return HeaderHierarchies;
                yield return HeaderMembers;
                yield return ColumnHierarchies;
                yield return ColumnMembers;
                yield return RowHierarchies;
                yield return RowMembers;
                yield return DataArea;
            }
        }

        /// <summary>
        /// Combines only the valid ranges.
        /// </summary>
        public Range UnionRange => Range.UnionAll(Ranges);

        public IEnumerable<ILinkedNamedRange> NamedRanges => Enumerable.Empty<ILinkedNamedRange>();

        public bool AutomergeOverflowingText => false;

        /// <summary>
        /// Uses Rectangle.Contains, which includes the left and top edges but excludes the right
        /// and bottom ones.
        /// </summary>
        public bool Intersects(Point p) =>
            Areas.Any(rect => rect.Contains(p));

        public SerialisationInfo LastSerialiseInfo { get; set; }

        /// <summary>
        /// Serialises the required information, so the report can
        /// be recreated if it is modified by 3rd party software.
        /// </summary>
        public void StoreLastSerialiseInfo()
        {
            // Clears a LastSubmit dated at or before the previous snapshot, then replaces the
            // snapshot with one stamped at the current UTC time. A submit made after the last
            // snapshot survives this call.
            if (LastSubmit != null && LastSerialiseInfo != null && LastSubmit.Date <= LastSerialiseInfo.Date)
                LastSubmit = null;

            LastSerialiseInfo = GetSerialiseInfo();
        }

        public void StoreLastReadData(
            List<string> filterDimensions,
            List<string> filterMembers,
            List<MemberInfoList> columnMembers,
            List<MemberInfoList> rowMembers,
            object[,] data)
        {
            // Null lists are swapped for empty ones so LastReadData never receives null tuples.
            // The data array is stored as given.
            LastReadData.SetTuples(filterDimensions ?? new List<string>(), filterMembers ?? new List<string>(), columnMembers ?? new List<MemberInfoList>(), rowMembers ?? new List<MemberInfoList>());
            LastReadData.Data = data;
        }

        /// <summary>
        /// TitleArea is always empty. FilterArea starts at HeaderHierarchies, with width equal to
        /// its columns plus HeaderMembers' columns and height equal to its rows; HeaderMembers must
        /// exist whenever HeaderHierarchies does. DataOuterArea starts at RowHierarchies' column
        /// and ColumnHierarchies' row. For example, two row-hierarchy columns and four
        /// column-member columns give width 6, while one column-hierarchy row, two column-member
        /// rows and five row-member rows give height 8.
        /// </summary>
        public SerialisationInfo GetSerialiseInfo()
            => new SerialisationInfo
            {
                TitleArea = Rectangle.Empty,
                FilterArea =
                    HeaderHierarchies == null
                        ? Rectangle.Empty
                        : new Rectangle(HeaderHierarchies.Location, new Size(HeaderHierarchies.ColumnCount + HeaderMembers.ColumnCount, HeaderHierarchies.RowCount)),
                DataOuterArea = new Rectangle(RowHierarchies.Column, ColumnHierarchies.Row, RowHierarchies.ColumnCount + ColumnMembers.ColumnCount, ColumnHierarchies.RowCount + ColumnMembers.RowCount + RowMembers.RowCount),
                Date = DateTimeOffset.UtcNow
            };

        /// <summary>
        /// The number of header hierarchy rows, or 0 when there is none; MemberColumnCount likewise
        /// falls back to 0 without ColumnMembers.
        /// </summary>
        int ITableQuery.WhereClauseCount => HeaderHierarchies?.RowCount ?? 0;
        int ITableQuery.MemberColumnCount => ColumnMembers?.ColumnCount ?? 0;
        bool ITableQuery.SupportsCustomQueryText => false;

        public string Comment { get; set; }

        RelationalConnection ITableQuery.RelationalConnection
        {
            // The getter always returns null.
            get => null;
            set => throw new NotImplementedException();
        }
        PushDownOperations ITableQuery.PushDownOperations { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        void ITableQuery.SetCustomQueryText(string query)
        {
            throw new NotImplementedException();
        }
    }
}
