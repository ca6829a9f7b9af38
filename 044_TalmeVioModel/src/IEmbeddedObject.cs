using System;
using System.Collections.Generic;

using TalmeVio.Xml.Serialization;
using TalmeVio.Collections;
using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>	Interface for embedded object. </summary>
    public interface IEmbeddedObject : IGuidObject
    {
        /// <summary>	Location object goes on the worksheet.	</summary>
        ///
        /// <value>	The position. </value>
        Point Position { get; set; }

        /// <summary>	The range where the content is fixed.	</summary>
        ///
        /// <value>	The location. </value>
        Range Location { get; set; }

        /// <summary>	How should sheet data be handled when the range grows or shrinks horizontally? </summary>
        ///
        /// <value>	The shift columns option. </value>
        ShiftCells ShiftColumns { get; }

        /// <summary>	How should sheet data be handled when the range grows or shrinks vertically? </summary>
        ///
        /// <value>	The shift rows option. </value>
        ShiftCells ShiftRows { get; }

        /// <summary>	Indicates how inserted values are handled when drawing the grid contents. </summary>
        InsertedValueHandling InsertedValueHandling { get; }
 
        /// <summary>	Indicates whether the Column Width/RowHeight should be adjusted when drawing the grid contents. </summary>
        bool AutoFitColumns { get; }

        /// <summary>	Indicates whether the Row Height should be adjusted when drawing the grid contents. </summary>
        bool AutoFitRows { get; }

        /// <summary>	Gets the serialise information.	</summary>
        /// <returns>	The serialise information. </returns>
        SerialisationInfo GetSerialiseInfo();

        /// <summary>	Gets the last serialise information.	</summary>
        ///
        /// <value>	The last serialise information. </value>
        SerialisationInfo LastSerialiseInfo { get; }

        /// <summary>	Forces user set formatting to be kept instead of resetting formatting completely. </summary>
        bool LeaveUserFormatting { get; }

        /// <summary>	Draws the object without its indicators, as the copies a repeater places are drawn. </summary>
        bool HideIndicators { get; set; }

        /// <summary>	Gets a list of rectangles defining the areas in the sheet that belong to this.	</summary>
        ///
        /// <value>	The areas. </value>
        IEnumerable<Rectangle> Areas { get; }

        /// <summary>	Query if this objects intersects the specified point. </summary>
        ///
        /// <param name="p">	The point to test.	</param>
        ///
        /// <returns>	true if intersects, false if not. </returns>
        bool Intersects(Point p);

        /// <summary>	Enumerability of names provided by this object.	</summary>
        ///
        /// <value>	The named ranges. </value>
        IEnumerable<ILinkedNamedRange> NamedRanges { get; }

        /// <summary>	Gets a value indicating whether the automerge overflowing text.	</summary>
        ///
        /// <value>	true if automerge overflowing text, false if not. </value>
        bool AutomergeOverflowingText { get; }

        /// <summary>	Should the object refresh on load? </summary>
        ///
        /// <value>	true if refresh on load, false if not. </value>
        bool RefreshOnLoad { get; set; }

        /// <summary>	Should the object refresh on a driving range change? </summary>
        ///
        /// <value>	true if refresh on driving cell change, false if not. </value>
        bool RefreshOnDrivingCellChange { get; set; }
    }
}
