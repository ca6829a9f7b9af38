using System;
using TalmeVio.Collections;
using System.Collections.Generic;

namespace TalmeVio.Data.Readers
{
	/// <summary>
	/// Get Member Information with data 
	/// </summary>
	public class MemberInfoAndDataReader : MemberInfoReader
	{
		/// <summary>
		/// Gets the cell data.
		/// </summary>
		/// <value>The data.</value>
		public List<object> Data { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MemberInfoAndDataReader" /> class.
		/// </summary>
		public MemberInfoAndDataReader()
			: base()
		{
			Data = new List<object>();
		}

		/// <summary>
		/// Gets a value indicating whether this handler wants to read the results.
		/// </summary>
		public override bool ReadCellData { get { return true; } }
		/// <summary>
		/// Called when a cell is read.
		/// </summary>
		/// <param name="CellIndex">Index of the cell - 0 is the first cell.</param>
		/// <param name="Value">The value read.</param>
		/// <param name="FormatString">The format string to use (may be <c>null</c>).</param>
		/// <param name="Properties">The properties sent from the data source.</param>
		public override void OnCell(int CellIndex, double? Value, string FormatString, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
		{
			OnData(CellIndex, Value);
		}
		/// <summary>
		/// Called when a cell is read.
		/// </summary>
		/// <param name="CellIndex">Index of the cell - 0 is the first cell.</param>
		/// <param name="ErrorNumber">The error number.</param>
		/// <param name="ErrorDescription">The error message.</param>
		/// <param name="Properties">The properties sent from the data source.</param>
		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
		{
			// An error cell stores its error number as a long where a value would go.
			OnData(CellIndex, ErrorNumber);
		}
		/// <summary>
		/// Called when the text of a cell is read.
		/// </summary>
		/// <param name="CellIndex">Index of the cell - 0 is the first cell.</param>
		/// <param name="Text">The text.</param>
		/// <param name="Properties">The properties sent from the data source.</param>
		public override void OnCell(int CellIndex, string Text, TalmeVio.Collections.OrderedDictionary<string, string> Properties)
		{
			OnData(CellIndex, Text);
		}

		/// <summary>
		/// Pads with nulls so the value lands at Data[CellIndex] when indexes are skipped. With
		/// Count 2 and CellIndex 5, nulls go at 2, 3 and 4, then the value at 5. An index below
		/// Count is appended at the end.
		/// </summary>
		private void OnData(int CellIndex, object Value)
		{
			while (Data.Count < CellIndex)
			{
				Data.Add(null);
			}

			Data.Add(Value);
		}
	}
}
