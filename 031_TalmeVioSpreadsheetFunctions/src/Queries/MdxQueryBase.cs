/*
 * Holds the shape and values of an executed MDX result and reads them by position. AxesInfo lists
 * hierarchy names per axis, Axes lists member unique names per axis, dimension and position, and
 * Results is a flat cell list laid out row by row across the first axis.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public abstract class MdxQueryBase : FormulaQueryBase
	{
		internal MdxQueryBase(int ConnectionID) : base (ConnectionID)
		{
		}

		public List<List<string>> AxesInfo { get; set; }
		public List<List<List<string>>> Axes { get; set; }

		public List<Object> Results { get; set; }

		internal string GetHierarchy(int Axis, int Dimension)
		{
			if (AxesInfo.Count <= Axis)
			{
				return null;
			}

			List<string> lHiers = AxesInfo[Axis];
			if (lHiers.Count <= Dimension)
			{
				return null;
			}

			return lHiers[Dimension];
		}

		internal Boolean TryGetMember(int Axis, int Dimension, int Position, out string UniqueName, out string Error)
		{
			if (Axes.Count <= Axis)
			{
				UniqueName = null;
				Error = "#args!";
				return false;
			}

			List<List<string>> lAxis = Axes[Axis];
			if (lAxis.Count <= Dimension)
			{
				UniqueName = null;
				Error = "#args!";
				return false;
			}

			List<string> lPos = lAxis[Dimension];
			if (lPos.Count <= Position)
			{
				UniqueName = null;
				Error = "#err!";
				return false;
			}

			UniqueName = lPos[Position];
			Error = null;
			return true;
		}

		internal Boolean TryGetValue(int Row, int Column, out Nullable<double> Value, out string Text, out string Error)
		{
			if (Column >= Axes[0][0].Count)
			{
				Value = null;
				Text = null;
				Error = "#args!";
				return false;
			}
			// Row 0 needs no second axis, so a single-axis result can still be read along its only
			// row.
			if (Row > 0)
			{
				if (Axes.Count<2 || Row >= Axes[1][0].Count)
				{
					Value = null;
					Text = null;
					Error = "#args!";
					return false;
				}
			}

			// For example, with 4 columns on axis 0, Row 2 Column 1 maps to index 2*4+1 = 9.
			int Index = Row * Axes[0][0].Count + Column;

			// An index past the end of Results still returns true, with both Value and Text null.
			Object RawValue = Index < Results.Count ? Results[Index] : null;
			Value = RawValue as Nullable<double>;
			Text = RawValue as string;
			Error = null;
			return true;
		}
	}
}
