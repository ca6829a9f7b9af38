using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using SpreadsheetGear;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// A useful extension method for the cell grid
    /// </summary>
    public static class CellGrid
    {
        /// <summary>
        /// Attempts to get the info from the grid.
        /// </summary>
        public static bool TryGetValue(this ShiftableGrid<CellInfo> Grid, Point p, out WebCellInfo info)
        {
            // Extensions that return the grid's CellInfo as WebCellInfo.
            CellInfo cvalue;
            var retVal = Grid.TryGetValue(p, out cvalue);
            if (retVal)
            {
                // Assumes the grid holds WebCellInfo; any other CellInfo type throws
                // InvalidCastException.
                info = (WebCellInfo)cvalue;
                return retVal;
            }
            else
            {
                // On a miss, info is null and false is returned.
                info = null;
                return retVal;
            }
        }

        /// <summary>
        /// Attempts to get the info from the grid.
        /// </summary>
        public static bool TryGetValue(this ShiftableGrid<CellInfo> Grid, int row, int column, out WebCellInfo info)
        {
            CellInfo cvalue;

            var retVal = Grid.TryGetValue(row, column, out cvalue);
            if (retVal)
            {
                info = (WebCellInfo) cvalue;
                return retVal;
            }
            else
            {
                info = null;
                return retVal;
            }
        }
    }

    /// <summary>
    /// A <see cref="CellInfo"/> class with additional info for the web.
    /// </summary>
    public class WebCellInfo : CellInfo
    {
        /// <summary>
        /// Created on first access to ClientEvents, so cells without events never allocate a
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> m_ClientEvents;

        /// <summary>
        /// The CSS style used for formatting 
        /// </summary>
        public string Style { get; set; }

		/// <summary>
		/// To explicitly highlight characters that are formatted differently.
		/// </summary>
		public int[] FormattedCharacters { get; set; }

        /// <summary>
        /// A set of bit flags for the cell
        /// </summary>
        [Flags]
        public enum CellContentTypes
        {
            /// <summary>
            /// No need to really explain this.
            /// </summary>
            None = 0,

            /// <summary>
            /// Content has a reference to a member in it
            /// </summary>
            XL3MemberLookup = 0x1,

            /// <summary>
            /// Content has a reference to an XL3 drillthrough link
            /// </summary>
            XL3Link = 0x2,

            /// <summary>
            /// The function feeds in to a MicroChart
            /// </summary>
            MicrochartFormula = 0x4,

            /// <summary>
            /// Cell holds a microchart image
            /// </summary>
            MicrochartImage = 0x8,

            /// <summary>
            /// A writable lookup cell
            /// </summary>
            XL3LookupRWWriteable = 0x10,

            /// <summary>
            /// Cell holds a valuelookup formula referenceing an editable range.
            /// </summary>
            ValueLookupFormula = 0x20,

            /// <summary>
            /// The cell contains a Flex Member reference.
            /// </summary>
            XL3FlexMember = 0x40,

            /// <summary>
            /// The cell contains a Cube comment.
            /// </summary>
            XL3CubeComment = 0x80,

            /// <summary>
            /// Cell has a value lookup formula looking up data in a different database.
            /// </summary>
            DBRW = 0x100,

            /// <summary>
            /// Cell has a sub member name function.
            /// </summary>
            SUBNM = 0x200,

            /// <summary>
            /// Cell has a property lookup.
            /// </summary>
            XL3PropertyLookup = 0x400,

            /// <summary>
            /// Cell has a member navigate formula.
            /// </summary>
            XL3MemberNavigate = 0x800,

            // Kinds of formula and editable content the HTML serialiser writes attributes for.
            GridFormula = 0x1000,
            TableFormula = 0x2000,
            ExtendedFormula = 0x4000,
            ExtendedEditable = 0x8000,
            RenderedFormatting = 0x10000,
            SheetHeaderFormula = 0x20000,
            EditableTable = 0x40000,
            ScriptFormula = 0x80000,
            CalcEngineFormula = 0x100000,
            ShellFormula = 0x200000,
            Writeback = 0x400000,

            /// <summary>
            /// Content from any value.
            /// </summary>
            All = CellContentTypes.XL3MemberLookup | CellContentTypes.XL3Link |
                  CellContentTypes.MicrochartFormula | CellContentTypes.MicrochartImage |
                  CellContentTypes.XL3LookupRWWriteable | CellContentTypes.ValueLookupFormula |
                  CellContentTypes.XL3FlexMember | CellContentTypes.XL3CubeComment |
                  CellContentTypes.DBRW | CellContentTypes.SUBNM | CellContentTypes.XL3PropertyLookup | CellContentTypes.XL3MemberNavigate
        }

        /// <summary>
        /// Client side events that have been registered against this cell
        /// </summary>
        public Dictionary<string, string> ClientEvents
        {
            get
            {
                // Reading ClientEvents always allocates the dictionary; use HasClientEvents to
                // test for events without that.
                if (m_ClientEvents == null)
                    m_ClientEvents = new Dictionary<string, string>();
                return m_ClientEvents;
            }
        }

        /// <summary>
        /// Returns true if this cell has client events attached, false otherwise
        /// </summary>
        public bool HasClientEvents
        {
            get
            {
                // Does not create the dictionary, unlike ClientEvents.
                return m_ClientEvents != null && m_ClientEvents.Count > 0;
            }
        }

        /// <summary>
        /// Clears the info and puts it back to default values
        /// </summary>
        public void Clear()
        {
            // Resets formats, content type, server events, merge and microchart info, and client
            // events.
            ClearFormats();
            CellContentType = CellContentTypes.None;
            ServerEvents = EventTypes.None;
            MergeInfo = null;
            FunctionInfo = null;
            // Checked first so that clearing does not create an empty dictionary.
            if (HasClientEvents)
                ClientEvents.Clear();
        }

        /// <summary>
        /// Clears the formats
        /// </summary>
        public void ClearFormats()
        {
            Style = null;
            FormattedCharacters = null;
            // Also drops the override format, so the cell is rendered without it.
            OverrideFormat = null;
        }

        /// <summary>
        /// Cell content
        /// </summary>
        public CellContentTypes CellContentType { get; set; }

        /// <summary>
        /// The events that the server is interested in for this cell.
        /// </summary>
        public EventTypes ServerEvents { get; set; }
        
        /// <summary>
        /// The microchart function info
        /// </summary>
        public MicroChartsFunctionInfo FunctionInfo { get; set; }

        /// <inheritdoc/>
        protected override CellInfo New()
        {
            // Makes base copies produce WebCellInfo, which GetCopy depends on for its cast.
            return new WebCellInfo();
        }

        /// <inheritdoc/>
        public override TalmeVio.Model.CellInfo GetCopy()
        {
            // Only Style and OverrideFormat are copied here; FormattedCharacters, client events,
            // content type, server events, merge info and microchart info are not. The
            // OverrideFormat instance is shared.
            WebCellInfo ci = (WebCellInfo)base.GetCopy();

            ci.Style = this.Style;
            ci.OverrideFormat = this.OverrideFormat;

            return ci;
        }

        /// <summary>
        /// A set of bit flags for the cell
        /// </summary>
        [Flags]
        public enum EventTypes
        {
            /// <summary>
            /// No need to really explain this.
            /// </summary>
            None = 0,

            /// <summary>
            /// Click events
            /// </summary>
            Click = 0x1,

            /// <summary>
            /// Double click events
            /// </summary>
            DoubleClick = 0x2
        }

        /// <summary>
        /// The merge info for the cell if it applies.
        /// </summary>
        public TalmeVio.Web.Mvc.Model.MergeInfo MergeInfo { get; set; }

        /// <summary>
        /// The style overriding cloned original format that should be applied when rendering.
        /// </summary>
        public CellFormat OverrideFormat { get; set; }
    }
}
