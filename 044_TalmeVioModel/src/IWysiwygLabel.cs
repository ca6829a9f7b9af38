/*
 * A range-driven label that is also XML-serialisable, holding its text as HTML, caption and rich
 * text, plus sizing, orientation, colour and alignment settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public interface IWysiwygLabel : ISerialisableObject, IXmlSerializable, IRangeDrivenObject
    {
        string Html { get; set; }

        string Caption { get; set; }

        string RichText { get; set; }

        bool AutoSizeText { get; set; }

        int Orientation { get; set; }

        Color Backcolour { get; set; }

        CellFormat.VerticalAlignments VerticalAlignment { get; set; }

        /// <summary>
        /// Setter counterpart to the inherited GetDrivingRanges.
        /// </summary>
        void SetDrivingRanges(List<Range> cells);
    }
}
