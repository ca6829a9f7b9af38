using System;
using TalmeVio.Collections;
using System.Collections.Generic;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Readers
{
	/// <summary>
	/// Get Data Information 
	/// </summary>
	public class ValueReader : QueryReaderHandler
	{
		/// <summary>
		/// Gets or sets the value (set when OnCell is called).
		/// </summary>
		/// <value>The value.</value>
		public object Value { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ValueReader" /> class.
		/// </summary>
		public ValueReader()
			: base()
		{
		}

		/// <summary>
		/// Gets a value indicating whether this handler wants to read the results.
		/// </summary>
		public override bool ReadCellData { get { return true; } }
		/// <summary>
		/// Called when a cell is read.
		/// </summary>
		/// <param name="CellIndex">Index of the cell - 0 is the first cell.</param>
		/// <param name="value">The value read.</param>
		/// <param name="FormatString">The format string to use (may be <c>null</c>).</param>
		/// <param name="Properties">The properties sent from the data source.</param>
		public override void OnCell(int CellIndex, double? value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
		{
			// Each cell overwrites Value, so after a multi-cell result it holds the last cell
			// read.
			this.Value = value;
		}
		/// <summary>
		/// Called when a cell is read.
		/// </summary>
		/// <param name="CellIndex">Index of the cell - 0 is the first cell.</param>
		/// <param name="ErrorNumber">The error number.</param>
		/// <param name="ErrorDescription">The error message.</param>
		/// <param name="Properties">The properties sent from the data source.</param>
		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
		{
			// An error cell clears Value to null; the error number and description are not kept.
			Value = null;
		}
		/// <summary>
		/// Called when the text of a cell is read.
		/// </summary>
		/// <param name="CellIndex">Index of the cell - 0 is the first cell.</param>
		/// <param name="Text">The text.</param>
		/// <param name="Properties">The properties sent from the data source.</param>
		public override void OnCell(int CellIndex, string Text, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
		{
			// Value can therefore be a boxed double, a string or null.
			this.Value = Text;
		}
	}
}
