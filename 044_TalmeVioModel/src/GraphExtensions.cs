/*
 * Carries the inputs for drawing small line and pie charts in grid cells. Each argument struct
 * pairs a cell position with a series of nullable values. Line arguments can also hold lower and
 * upper bounds, a minimum, a maximum, a reference series and an image size. The List subclasses
 * add no members and only name the batches of arguments.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Extensions;

// ReSharper disable once CheckNamespace
namespace TalmeVio.Model
{
    public class MicroLineArguments : List<MicroLineArgument>
    {
    }

    /// <summary>
    /// The fields are readonly, so an argument cannot change after construction. The arrays are
    /// held by reference, though, so their contents can still be altered through the getters.
    /// </summary>
    public struct MicroLineArgument
    {
        readonly Point m_Cell;
        readonly double?[] m_Values;
        readonly double?[] m_LowerBounds;
        readonly double?[] m_UpperBounds;
        readonly double? m_Minimum;
        readonly double? m_Maximum;
        readonly double?[] m_Reference;
        readonly SizeF m_ImageSize;

        /// <summary>
        /// ImageSize is always left as SizeF.Empty here; only the three-argument overload sets it.
        /// </summary>
        public MicroLineArgument(Point cell, double?[] Values, double?[] LowerBounds, double?[] UpperBounds, double? Minimum, double? Maximum, double?[] Reference)
        {
            this.m_Cell = cell;
            this.m_Values = Values;
            this.m_LowerBounds = LowerBounds;
            this.m_UpperBounds = UpperBounds;
            this.m_Minimum = Minimum;
            this.m_Maximum = Maximum;
            this.m_Reference = Reference;
            this.m_ImageSize = SizeF.Empty;
        }

        /// <summary>
        /// Leaves the bounds, minimum, maximum and reference null, so readers must treat null as
        /// not supplied.
        /// </summary>
        public MicroLineArgument(Point cell, double?[] Values)
        {
            this.m_Cell = cell;
            this.m_Values = Values;
            this.m_LowerBounds = null;
            this.m_UpperBounds = null;
            this.m_Minimum = null;
            this.m_Maximum = null;
            this.m_Reference = null;
            this.m_ImageSize = SizeF.Empty;
        }

        /// <summary>
        /// Same as the two-argument form, but keeps the given ImageSize.
        /// </summary>
        public MicroLineArgument(Point cell, double?[] Values, SizeF ImageSize)
        {
            this.m_Cell = cell;
            this.m_Values = Values;
            this.m_LowerBounds = null;
            this.m_UpperBounds = null;
            this.m_Minimum = null;
            this.m_Maximum = null;
            this.m_Reference = null;
            this.m_ImageSize = ImageSize;
        }

        public Point Cell
        {
            get { return m_Cell; }
        }

        public double?[] Values
        {
            get { return m_Values; }
        }

        public double?[] LowerBounds
        {
            get { return m_LowerBounds; }
        }

        public double?[] UpperBounds
        {
            get { return m_UpperBounds; }
        }

        public double? Minimum
        {
            get { return m_Minimum; }
        }

        public double? Maximum
        {
            get { return m_Maximum; }
        }

        public double?[] Reference
        {
            get { return m_Reference; }
        }

        public SizeF ImageSize
        {
            get { return m_ImageSize; }
        }
    }

    public class MicroPieArguments : List<MicroPieArgument>
    {
    }

    /// <summary>
    /// Like MicroLineArgument, but with values and image size only. A default instance has a null
    /// Values array and an empty ImageSize.
    /// </summary>
    public struct MicroPieArgument
    {
        readonly Point m_Cell;
        readonly double?[] m_Values;
        readonly SizeF m_ImageSize;

        /// <summary>
        /// ImageSize is SizeF.Empty unless the three-argument overload is used.
        /// </summary>
        public MicroPieArgument(Point cell, double?[] Values)
        {
            this.m_Cell = cell;
            this.m_Values = Values;
            this.m_ImageSize = SizeF.Empty;
        }

        public MicroPieArgument(Point cell, double?[] Values, SizeF ImageSize)
        {
            this.m_Cell = cell;
            this.m_Values = Values;
            this.m_ImageSize = ImageSize;
        }

        public Point Cell
        {
            get { return m_Cell; }
        }

        public double?[] Values
        {
            get { return m_Values; }
        }

        public SizeF ImageSize
        {
            get { return m_ImageSize; }
        }

    }

    public class MicroColumnArguments : List<MicroColumnArgument>
    {
    }

}
