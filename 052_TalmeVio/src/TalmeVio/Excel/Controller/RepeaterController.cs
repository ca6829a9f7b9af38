/*
 * Checks and rewrites the formulas inside a repeater range so they still work when the range is
 * copied. Both public methods take the formula cells of the range and the range's direct
 * precedents. For each precedent they build a regex that finds its address in formula text, and
 * they classify each hit with CheckMatch. ValidateFormulae reports every classified hit.
 * GetValidatedFormulae rewrites the text for each formula location, building each precedent's
 * edits on the result of the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;
using TalmeVio.Model;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using TalmeVio.Data;

namespace TalmeVio.Excel.Controller
{
	public class RepeaterController : TalmeVio.Controller.RepeaterController
	{
		#region Validation/cleaning

		public RepeaterController(DataEngine de, Excel.Model.Workbook book, Repeater rep) : base(de, book, rep) { }

		public override List<RepeaterFormulaValidationResult> ValidateFormulae(Range rng)
		{
			List<Tuple<Excel.Model.Range, string, Point>> formulae;
			Excel.Model.Range prec;
			// Returns an empty list when the range is null or has no direct precedents, so neither
			// public method returns null.
			if (!GetValidationInputs(rng, out formulae, out prec))
				return new List<RepeaterFormulaValidationResult>();
			var res = new List<RepeaterFormulaValidationResult>();

			foreach (Range cell in prec)
			{
				string precDollaredAddr;
				bool inRepRange;
				Regex regex;
				GetPrecendentInputs(rng, cell, out precDollaredAddr, out inRepRange, out regex);
				foreach (var formula in formulae)
				{
					var matches = regex.Matches(formula.Item2);
					for (int i = 0; i < matches.Count; i++)
					{
						var match = matches[i];
						var type = this.CheckMatch(precDollaredAddr, inRepRange, match);
						// Each match adds its own result, so a formula that cites the same
						// precedent twice yields two entries.
						if (type != RepeaterFormulaValidationResult.Types.None)
							res.Add(new RepeaterFormulaValidationResult(type, formula.Item1, cell));
					}
				}
			}
			return res;
		}

		private static void GetPrecendentInputs(Range rng, Range cell, out string precDollaredAddr, out bool inRepRange, out Regex regex)
		{
			precDollaredAddr = cell.GetAddress(true, true, false);
			inRepRange = rng.Intersect(cell) != null;
			regex = new Regex(GetRegexForCellAddress(cell));
		}

		public Dictionary<Point, string> GetValidatedFormulae(Range rng)
		{
			List<Tuple<Excel.Model.Range, string, Point>> formulae;
			Excel.Model.Range prec;
			if (!GetValidationInputs(rng, out formulae, out prec))
				return new Dictionary<Point, string>();

			var repeatRangeSheetPrefix = this._repeater.RepeatRange.Worksheet.Name;
			var escapedrepeatRangeSheetPrefix = SpreadsheetCommon.EscapeSheetName(repeatRangeSheetPrefix);

			var res = new Dictionary<Point, string>();

			foreach (Range cell in prec)
			{
				string precDollaredAddr;
				bool inRepRange;
				Regex regex;
				GetPrecendentInputs(rng, cell, out precDollaredAddr, out inRepRange, out regex);

				foreach (var formula in formulae)
				{
					string tempFml;
					// Starts from the text already rewritten for earlier precedents at this
					// location, so the edits add up instead of overwriting each other.
					if (!res.TryGetValue(formula.Item3, out tempFml))
						tempFml = formula.Item2;
					var sheetRefsToRemove = new HashSet<string>();

					var newVal = regex.Replace(tempFml, m =>
					{
						var type = this.CheckMatch(precDollaredAddr, inRepRange, m);

						if (type != RepeaterFormulaValidationResult.Types.None)
						{
							var str = m.Value;
							if (type.HasFlag(RepeaterFormulaValidationResult.Types.CellFixedInsideCopyArea))
								str = str.Replace("$", ""); // remove sheet-travelling reference - will be fixed later, when the cell is placed
							// When both flags apply, the stored match already has its dollars
							// removed, so the later search finds exactly the text this replacement
							// produced.
							if (type.HasFlag(RepeaterFormulaValidationResult.Types.SheetInReferenceInsideCopyArea))
								sheetRefsToRemove.Add(str); // remove sheet - repeater ranges only work on same-sheet basis
							if (type.HasFlag(RepeaterFormulaValidationResult.Types.SheetNotInReferenceOutsideCopyArea))
								str = escapedrepeatRangeSheetPrefix + "!" + str; // reference to cells inside repeater functions won't work
							return str;
						}
						return m.Value;
					});

					if (sheetRefsToRemove.Count > 0)
					{
						foreach (string s in sheetRefsToRemove)
						{
							// Each match includes one trailing non-digit character unless it ended
							// the formula. Without that delimiter the text could also be the start
							// of a longer address, such as B5 within B50, so only the last
							// occurrence, the one at the end, is replaced. Substring(1) drops the
							// leading '!' so the sheet prefix disappears.
							var lastChar = s[s.Length - 1];
							if (lastChar >= '0' && lastChar <= '9')
								newVal = newVal.ReplaceLast(escapedrepeatRangeSheetPrefix + s, s.Substring(1), StringComparison.Ordinal); //it should be last - since formula is relative
							else
								newVal = newVal.Replace(escapedrepeatRangeSheetPrefix + s, s.Substring(1));
						}
					}

					// Only changed formulas are stored, so an empty dictionary means nothing
					// needed rewriting.
					if (newVal != tempFml)
						res[formula.Item3] = newVal;
				}
			}
			return res;
		}

		private static bool GetValidationInputs(Range rng, out List<Tuple<Excel.Model.Range, string, Point>> formulae, out Excel.Model.Range prec)
		{
			if (rng == null)
			{
				formulae = null;
				prec = null;
				return false;
			}
			formulae = new List<Tuple<Excel.Model.Range, string, Point>>();
			foreach (Excel.Model.Range c in rng.Where(c => c.HasFormula))// only working in formulae ranges- others are fixed values
				formulae.Add(new Tuple<Excel.Model.Range, string, Point>(c, c.Formula, c.Location));
			prec = ((Excel.Model.Range)rng).DirectPrecedents;
			if (prec == null)
				return false;
			return true;
		}

		private RepeaterFormulaValidationResult.Types CheckMatch(string precDollaredAddr, bool inRepRange, Match m)
		{
			if (!m.Success)
				return RepeaterFormulaValidationResult.Types.None;
			var type = RepeaterFormulaValidationResult.Types.None;
			if (inRepRange)
			{
				// Inside the copy area, a sheet-qualified reference and the precedent's fully
				// absolute address are each flagged, and both flags can be set on one match.
				if (m.Value.Contains('!'))
					type |= RepeaterFormulaValidationResult.Types.SheetInReferenceInsideCopyArea;
				if (m.Value.Contains(precDollaredAddr))
					type |= RepeaterFormulaValidationResult.Types.CellFixedInsideCopyArea;
			}
			else
				if (!m.Value.Contains('!') && m.Value[0] != ':') //does not cross, reference ranges [:A1]
				type |= RepeaterFormulaValidationResult.Types.SheetNotInReferenceOutsideCopyArea;
			return type;
		}

		private static string GetRegexForCellAddress(Range cell)
		{
			// Row is offset by one here, while Column goes straight to ColumnLetter. Example: for
			// letter B and Row 4 the pattern matches "$B$5+", "!B5)" or "B5" at the end of the
			// text. It does not match "AB5" because of the lookbehind, or "B50" because a
			// non-digit must follow the row.
			var rowAddr = (cell.Row + 1).ToString();
			var colAddr = SpreadsheetCommon.ColumnLetter(cell.Column);
			return @"[!:]?\$?(?<![A-Za-z])" + colAddr + @"\$?" + rowAddr + @"([^0-9]|\z)";
		}

		#endregion
	}
}
