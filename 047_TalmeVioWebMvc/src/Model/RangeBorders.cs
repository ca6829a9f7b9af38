/*
 * Exposes the borders of a SpreadsheetGear range through the model's border interfaces, sending
 * each change either straight to SpreadsheetGear or into an override format on the range,
 * depending on the workbook's formatting type. RangeBorders builds a new RangeBorder on every
 * indexer access and keeps no per-edge state of its own. When the range spans more than one row or
 * column, an outer edge is paired with the matching inside border so one assignment styles both.
 * The aggregate Color, Weight and Style setters apply their value to the four outer edges through
 * the indexer. The getters on RangeBorder always read the SpreadsheetGear border, not the override
 * format.
 */
using System;
using SpreadsheetGear;
using System.Collections.Generic;
using System.Collections;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Borders for a range of cells
    /// </summary>
    public class RangeBorders : TalmeVio.Model.IBorders
    {
        /// <summary>
        /// Supplies FormattingType, which each RangeBorder checks on every set to choose between
        /// override format and direct SpreadsheetGear write.
        /// </summary>
        WebBook _book;
        Range _rng;
        SpreadsheetGear.IBorders _borders;

        /// <summary>
        /// Constructs a Border object
        /// </summary>
        /// <param name="rng">Range for border</param>
        /// <param name="borders">Borders for range</param>
        public RangeBorders(WebBook book, Range rng, SpreadsheetGear.IBorders borders)
        {
            _book = book;
            _borders = borders;
            _rng = rng;
        }

        /// <summary>
        /// Returns the border at the given position.
        /// </summary>
        /// <param name="border">Border position</param>
        /// <returns>Border</returns>
        public TalmeVio.Model.IBorder this[TalmeVio.Model.Borders.BorderPositions border]
        {
            // Example: on a 3-row range, Top is paired with InsideHorizontal, so setting Top also
            // draws the lines between the rows; on a 1-row range there are no inside horizontal
            // lines, so the case breaks and only the edge itself is wrapped.
            get
            {
                // If top/bottom and we have multiple rows
                switch( border )
                {
                    case TalmeVio.Model.Borders.BorderPositions.Top:
                    case TalmeVio.Model.Borders.BorderPositions.Bottom:
                        if( _rng.RowCount > 1 )
                        {
                            // RowCount above 1 means horizontal lines exist between rows, so
                            // InsideHorizontal becomes the alternate border.
                            return new RangeBorder(_book, _rng, border, _borders[EnumConvertor.Convert(border)], _borders[BordersIndex.InsideHorizontal]);
                        }
                        break;
                    case TalmeVio.Model.Borders.BorderPositions.Left:
                    case TalmeVio.Model.Borders.BorderPositions.Right:
                        // Same rule for columns: with more than one column, Left and Right also
                        // carry InsideVertical.
                        if (_rng.ColumnCount > 1)
                        {
                            return new RangeBorder(_book, _rng, border, _borders[EnumConvertor.Convert(border)], _borders[BordersIndex.InsideVertical]);
                        }
                        break;
                }
                
                // Otherwise just return the border itself
                return new RangeBorder(_book, _rng, border, _borders[EnumConvertor.Convert(border)]);
            }
        }

        /// <summary>
        /// Color of border
        /// </summary>
        public System.Drawing.Color Color
        {
            // Write-only; each assignment goes through the indexer, so inside borders of multi-row
            // or multi-column ranges are set as well.
            set
            {
                this[TalmeVio.Model.Borders.BorderPositions.Top].Color = value;
                this[TalmeVio.Model.Borders.BorderPositions.Bottom].Color = value;
                this[TalmeVio.Model.Borders.BorderPositions.Left].Color = value;
                this[TalmeVio.Model.Borders.BorderPositions.Right].Color = value;
            }
        }

        /// <summary>
        /// Weight of the border
        /// </summary>
        public TalmeVio.Model.Borders.BorderWeights Weight
        {
            set
            {
                // Same four-edge order as Color, so Weight behaves identically for inside borders.
                this[TalmeVio.Model.Borders.BorderPositions.Top].Weight = value;
                this[TalmeVio.Model.Borders.BorderPositions.Bottom].Weight = value;
                this[TalmeVio.Model.Borders.BorderPositions.Left].Weight = value;
                this[TalmeVio.Model.Borders.BorderPositions.Right].Weight = value;
            }
        }

        /// <summary>
        /// Style of the border
        /// </summary>
        public TalmeVio.Model.Borders.BorderStyles Style
        {
            set
            {
                // Applies the style to Top, Bottom, Left and Right in that order, each through a
                // fresh RangeBorder.
                this[TalmeVio.Model.Borders.BorderPositions.Top].Style = value;
                this[TalmeVio.Model.Borders.BorderPositions.Bottom].Style = value;
                this[TalmeVio.Model.Borders.BorderPositions.Left].Style = value;
                this[TalmeVio.Model.Borders.BorderPositions.Right].Style = value;
            }
        }

        /// <summary>
        /// Return an enumerator for the borders within this object.
        /// </summary>
        /// <returns>Enumerator</returns>
		public IEnumerator<TalmeVio.Model.IBorder> GetEnumerator()
        {
            // Yields the four outer edges in a fixed order: Top, Bottom, Left, Right.
            yield return this[TalmeVio.Model.Borders.BorderPositions.Top]; 
            yield return this[TalmeVio.Model.Borders.BorderPositions.Bottom]; 
            yield return this[TalmeVio.Model.Borders.BorderPositions.Left]; 
            yield return this[TalmeVio.Model.Borders.BorderPositions.Right]; 
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
	}    

    /// <summary>
    /// Represents a border in a cell
    /// </summary>
    public class RangeBorder : TalmeVio.Model.IBorder
    {
        WebBook _book;
        Range _rng;
        /// <summary>
        /// The SpreadsheetGear edge that getters read and non-Html setters write.
        /// </summary>
        IBorder _border;
        /// <summary>
        /// Inside border paired by the indexer, or null when the range has a single row or column
        /// in that direction.
        /// </summary>
        IBorder _altborder;
        /// <summary>
        /// Selects the same edge inside the override CellFormat when the workbook formats as Html.
        /// </summary>
        TalmeVio.Model.Borders.BorderPositions _borderpos;

        /// <summary>
        /// Constructs a Border object.
        /// </summary>
        /// <param name="border">Border</param>
        public RangeBorder(WebBook book, Range rng, TalmeVio.Model.Borders.BorderPositions borderpos, IBorder border)
        {
            _book = book;
            _rng = rng;
            _borderpos = borderpos;
            _border = border;
            _altborder = null;            
        }

        /// <summary>
        /// Constructs a Border object.
        /// </summary>
        /// <param name="border">Border</param>
        /// <param name="altborder">Border</param>
        public RangeBorder(WebBook book, Range rng, TalmeVio.Model.Borders.BorderPositions borderpos, IBorder border, IBorder altborder)
        {
            _book = book;
            _rng = rng;
            _borderpos = borderpos;
            _border = border;
            _altborder = altborder;
        }

        /// <summary>
        /// Get/set border color
        /// </summary>
        public System.Drawing.Color Color
        {
            get
            {
                // Reads SpreadsheetGear even in Html mode, so an override set through this wrapper
                // does not show here.
                return _border.Color.ToNetColor();
            }
            set
            {
                // Html mode records the color on the range's override format at _borderpos only;
                // _altborder is not used on this path.
                if (_book.FormattingType == WebBook.FormattingTypes.Html)
                {
                    _rng.SetOverrideFormat((TalmeVio.Model.CellFormat cf) => cf.Borders[_borderpos].Color = value);
                }
                else
                {
                    // Direct mode writes the SpreadsheetGear edge, then mirrors the color onto the
                    // paired inside border if there is one.
                    _border.Color = value.ToSsgColor();
                    if (_altborder != null)
                    {
                        _altborder.Color = value.ToSsgColor();
                    }
                }
            }
        }

        /// <summary>
        /// Get/set border style
        /// </summary>
        public TalmeVio.Model.Borders.BorderStyles Style
        {
            get
            {
                return EnumConvertor.Convert(_border.LineStyle);
            }
            set
            {
                if (_book.FormattingType == WebBook.FormattingTypes.Html)
                {
                    // The lambda captures value and _borderpos, so the override applies to this
                    // edge of whatever CellFormat SetOverrideFormat passes in.
                    _rng.SetOverrideFormat((TalmeVio.Model.CellFormat cf) => cf.Borders[_borderpos].Style = value);
                }
                else
                {
                    // Converted once, then the same SpreadsheetGear line style is given to the
                    // edge and to any paired inside border.
                    LineStyle ls = EnumConvertor.Convert(value);
                    _border.LineStyle = ls;
                    if (_altborder != null)
                    {
                        _altborder.LineStyle = ls;
                    }
                }
            }
        }

        /// <summary>
        /// Get/set border weight
        /// </summary>
        public TalmeVio.Model.Borders.BorderWeights Weight
        {
            get
            {
                return EnumConvertor.Convert(_border.Weight);
            }
            set
            {
                if (_book.FormattingType == WebBook.FormattingTypes.Html)
                {
                    // Weight follows the same Html rule as Color and Style: only the override
                    // format's edge changes.
                    _rng.SetOverrideFormat((TalmeVio.Model.CellFormat cf) => cf.Borders[_borderpos].Weight = value);
                }
                else
                {
                    // Converted once to a SpreadsheetGear weight, then shared by the edge and its
                    // inside partner.
                    BorderWeight bw = EnumConvertor.Convert(value);
                    _border.Weight = bw;
                    if (_altborder != null)
                    {
                        _altborder.Weight = bw;
                    }
                }
            }
        }
    }
}
