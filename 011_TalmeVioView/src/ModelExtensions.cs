/*
 * Collects the ranges referenced by placeholders in a label's RTF or HTML text and stores them as
 * the label's driving ranges. The resolver callback keeps only non-null ranges and returns null.
 * Any format other than "RTF" or "HTML" throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.View
{
	public static class ModelExtensions
	{
		public static void UpdateDrivingCells(this IWysiwygLabel label, Workbook wb, string format)
		{
			List<Range> cells = new List<Range>();
			TextResolver res = new TextResolver(wb.CurrentCulture, DataSourceTypes.Range);

			string text;

			switch (format)
			{
				case "RTF":
					text = label.RichText;
					break;
				case "HTML":
					text = label.Html;
					break;
				default:
					throw new ArgumentException("Unknown label format");
			}

			res.ResolvePlaceholders(
				text,
				(txt, reference) =>
				{
					Range rng = res.EvalRange(wb, reference, format);
					if (rng != null)
						cells.Add(rng);

					return null;
				});


			label.SetDrivingRanges(cells);
		}
	}
}
