/*
 * Holds one cell's location and plotted values for a micro column chart, plus optional scale
 * bounds, reference values and image size; each constructor fills a different subset and leaves
 * the rest null or SizeF.Empty.
 */
using System.Drawing;

namespace TalmeVio.Model
{
	/// <summary>
	/// struct to handle micro charts parameters
	/// </summary>
	public struct MicroColumnArgument
	{
		private readonly Point m_Cell;
		private readonly double?[] m_Values;
		private readonly double? m_Minimum;
		private readonly double? m_Maximum;
		private readonly double?[] m_Reference;
		/// <summary>
		/// SizeF.Empty, meaning width and height of zero, is what the first two constructors store
		/// here.
		/// </summary>
		private readonly SizeF m_ImageSize;

		/// <summary>
		/// Only this overload sets Minimum, Maximum and Reference.
		/// </summary>
		public MicroColumnArgument(Point cell, double?[] Values, double? Minimum, double? Maximum, double?[] Reference)
		{
			m_Cell = cell;
			m_Values = Values;
			m_Minimum = Minimum;
			m_Maximum = Maximum;
			m_Reference = Reference;
			m_ImageSize = SizeF.Empty;
		}

		public MicroColumnArgument(Point cell, double?[] Values)
		{
			m_Cell = cell;
			m_Values = Values;
			m_Minimum = null;
			m_Maximum = null;
			m_Reference = null;
			m_ImageSize = SizeF.Empty;
		}

		/// <summary>
		/// Sets ImageSize but leaves bounds and Reference null, so no overload sets both a size and
		/// a scale.
		/// </summary>
		public MicroColumnArgument(Point cell, double?[] Values, SizeF ImageSize)
		{
			m_Cell = cell;
			m_Values = Values;
			m_Minimum = null;
			m_Maximum = null;
			m_Reference = null;
			m_ImageSize = ImageSize;
		}

		public Point Cell
		{
			get { return m_Cell; }
		}

		public double?[] Values
		{
			get { return m_Values; }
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
}
