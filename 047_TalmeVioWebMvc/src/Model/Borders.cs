using System;
using SpreadsheetGear;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Mvc.Model
{
    using System.Collections.Generic;
    using System.Collections;

    /// <summary>
    /// Borders for a range of cells
    /// </summary>
    public class Borders : TalmeVio.Model.IBorders
    {
        /// <summary>
        /// Held but never read in this class.
        /// </summary>
        Range _rng;
        SpreadsheetGear.IBorders _borders;

        /// <summary>
        /// Constructs a Border object
        /// </summary>
        /// <param name="rng">Range for border</param>
        /// <param name="borders">Borders for range</param>
        public Borders(Range rng, SpreadsheetGear.IBorders borders)
        {
            _rng = rng;
            _borders = borders;
        }

        /// <summary>
        /// Returns the border at the given position.
        /// </summary>
        /// <param name="border">Border position</param>
        /// <returns>Border</returns>
        public TalmeVio.Model.IBorder this[TalmeVio.Model.Borders.BorderPositions border]
        {
            get
            {
                // Each access wraps the SpreadsheetGear border in a new Border with no alternate
                // border.
                return new Border(_borders[EnumConvertor.Convert(border)]);
            }
        }

        /// <summary>
        /// Color of border
        /// </summary>
        public System.Drawing.Color Color
        {
            set
            {
                // Applies to the four outer edges only; inside and diagonal borders are left
                // unchanged.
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
            // Yields Top, Bottom, Left, Right in that order, each a new wrapper.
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
    public class Border : TalmeVio.Model.IBorder
    {
        IBorder _border;
        /// <summary>
        /// Optional second border that gets every value written to the main one; getters read only
        /// the main border.
        /// </summary>
        IBorder _altborder;

        /// <summary>
        /// Constructs a Border object.
        /// </summary>
        /// <param name="border">Border</param>
        public Border(IBorder border)
        {
            _border = border;
            // With no alternate border, writes affect only the main border.
            _altborder = null;
        }

        /// <summary>
        /// Constructs a Border object.
        /// </summary>
        /// <param name="border">Border</param>
        /// <param name="altborder">Border</param>
        public Border(IBorder border, IBorder altborder)
        {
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
                return _border.Color.ToNetColor();
            }
            set
            {
                _border.Color = value.ToSsgColor();
                // The alternate border is kept in step with the main one for colour, style and
                // weight alike.
                if (_altborder != null)
                {
                    _altborder.Color = value.ToSsgColor();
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
                // Converted once and applied to both borders so they always match.
                SpreadsheetGear.LineStyle ls = EnumConvertor.Convert(value);
                _border.LineStyle = ls;
                if (_altborder != null)
                {
                    _altborder.LineStyle = ls;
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
                SpreadsheetGear.BorderWeight bw = EnumConvertor.Convert(value);
                _border.Weight = bw;
                if (_altborder != null)
                {
                    _altborder.Weight = bw;
                }
            }
        }
    }
}
