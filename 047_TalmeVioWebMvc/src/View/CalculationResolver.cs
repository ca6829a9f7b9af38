/*
 * Turns a formula written with grid cell names into one written with member tuples, leaving
 * EnteredFormula unchanged and putting the result in ResolvedFormula. Each GridCell, parsed from
 * comma-separated text, gets a tuple built from the member unique names at its position on one
 * axis of the grid. Cells are applied in list order, and each one works on the text the previous
 * cells left.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.View
{
	public class CalculationResolver
	{
		#region Public Members
		public List<GridCell> GridCells;
		public String EnteredFormula = "";
		public String ResolvedFormula = "";
		#endregion

		#region Protected Members
		protected string TupleOpener;
		protected string TupleCloser;
		protected bool RequireEqualsToBeFormula = true;
		#endregion

		#region Constructor
		public CalculationResolver(string TupleOpener, string TupleCloser, bool RequireEqualsToBeFormula)
		{
			this.TupleOpener = TupleOpener;
			this.TupleCloser = TupleCloser;
			this.RequireEqualsToBeFormula = RequireEqualsToBeFormula;
			GridCells = new List<GridCell>();
		}
		#endregion

		#region Methods
		public void ResolveFormula(Grid grd, TalmeVio.Data.ReportDefinition.Axes axis)
		{
			ResolvedFormula = EnteredFormula;

			int Start, Pos;
			bool Resolving;
			char Ch;

			foreach (GridCell cl in GridCells)
			{
				// X gives the position on the column axis and Y on the row axis; the member list
				// is indexed by dimension first, then by this position.
				int pos = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? cl.X : cl.Y;

				var grdMemberList = axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? grd.MembersOnColumns : grd.MembersOnRows; ;
				string Divider = "";
				cl.MemberSet = TupleOpener;
				// One unique name is added per dimension on the axis, joined by commas, e.g.
				// "[A],[B]" between TupleOpener and TupleCloser.
				for (int a = 0; a < grd.Report.Axes[axis].Dimensions.Count; a++)
				{
					cl.MemberSet += Divider + grdMemberList[a][pos].UniqueName;
					Divider = ",";
				}
				cl.MemberSet += TupleCloser;

				// add $R1C1 pinning if needed
				if (cl.PinRows) { cl.MemberSet += "$R" + cl.Y.ToString(); }
				if (cl.PinCols) { cl.MemberSet += "$C" + cl.X.ToString(); }

				Start = 0;
				Pos = ResolvedFormula.IndexOf(cl.Name, Start);

				while (Pos > -1)
				{
					Resolving = false;
					// A match followed by a digit is kept as is, so for "A1" in "=A1+A10" only the
					// first is replaced, because "A10" continues with '0'.
					if (Pos + cl.Name.Length < ResolvedFormula.Length)
					{
						Ch = ResolvedFormula[Pos + cl.Name.Length];
						if (!(Ch >= '0' && Ch <= '9') && !CharIsInQuotes(Pos))
						{
							Resolving = true;
						}
					}
					else
					{
						Resolving = !CharIsInQuotes(Pos);
					}
					if (Resolving)
					{
						// Searching resumes after the inserted member set, so its own text is not
						// matched again.
						ResolvedFormula = ResolvedFormula.Substring(0, Pos) + cl.MemberSet + ResolvedFormula.Substring(Pos + cl.Name.Length);
						Start = Pos + cl.MemberSet.Length;
					}
					else
					{
						// Moving on by only one character still finds an occurrence that overlaps
						// this one.
						Start = Pos + 1;
					}
					Pos = ResolvedFormula.IndexOf(cl.Name, Start);
				}
			}
		}
		private bool CharIsInQuotes(int Pos)
		{
			bool Quotes = false;
			// When an equals sign is required and the text does not start with one, every position
			// counts as quoted, so nothing is replaced.
			if (RequireEqualsToBeFormula && ResolvedFormula[0] != '=')
				return true;
			// Counts the double quotes before Pos; an odd count puts Pos inside a string literal.
			for (int a = 0; a < ResolvedFormula.Length && a < Pos; a++)
			{
				if (ResolvedFormula[a] == '"') { Quotes = !Quotes; }
			}
			return Quotes;
		}
		#endregion

		#region public class GridCell
		public class GridCell
		{
			#region Members
			public string Name;
			public int X;
			public int Y;
			public bool PinRows;
			public bool PinCols;
			public String MemberSet;
			#endregion

			#region Constructor
			public GridCell(String DelimiledValues)
			{
				// The text must hold at least five fields, or the indexing throws; a pin flag is
				// true only for an exact "Y", so "A1,2,3,Y,N" pins rows only.
				string[] p = DelimiledValues.Split(Convert.ToChar(","));
				Name = p[0];
				X = Convert.ToInt32(p[1]);
				Y = Convert.ToInt32(p[2]);
				PinRows = p[3] == "Y";
				PinCols = p[4] == "Y";
			}
			#endregion
		}
		#endregion
	}
}
