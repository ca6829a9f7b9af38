using System.Collections.Generic;
using System.Drawing;


namespace TalmeVio.Model
{
    /// <summary>
    /// args for WinLose chart
    /// </summary>
    public class MicroWinLoseArguments : List<MicroWinLoseArgument>
    {
        /// <summary>
        /// This class adds no settings beyond the inherited list of cell entries.
        /// </summary>
        public MicroWinLoseArguments()
        {
        }
    }

    /// <summary>
    /// struct to handle micro charts parameters
    /// </summary>
    public struct MicroWinLoseArgument
    {
        private readonly Point m_Cell;
        private readonly double?[] m_Values;
        /// <summary>
        /// SizeF.Empty marks that no image size was given. A default-constructed struct also has an
        /// empty size and null values.
        /// </summary>
        private readonly SizeF m_ImageSize;

        /// <summary>
        /// construction without image size
        /// </summary>
        public MicroWinLoseArgument(Point cell, double?[] Values)
        {
            m_Cell = cell;
            m_Values = Values;
            m_ImageSize = SizeF.Empty;
        }

        /// <summary>
        /// construction with image size
        /// </summary>
        public MicroWinLoseArgument(Point cell, double?[] Values, SizeF size)
        {
            m_Cell = cell;
            m_Values = Values;
            // The size is stored as given. A zero or negative size is not rejected here.
            m_ImageSize = size;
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
}
