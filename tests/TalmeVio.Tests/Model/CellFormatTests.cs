/*
 * Checks two CellFormat behaviours: how the vertical alignment maps to a StringAlignment for
 * drawing, and how Merge with keep-original set fills a number format the destination lacks.
 */
using System.Drawing;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class CellFormatTests
	{
		[Fact]
		public void TextIsDrawnAtTheVerticalAlignmentOfTheFormat()
		{
			// Near is the top of the drawing rectangle, Far its bottom; Automatic is drawn as Bottom.
			using (var top = new CellFormat { VerticalAlignment = CellFormat.VerticalAlignments.Top }.GetStringAlignment())
			using (var bottom = new CellFormat { VerticalAlignment = CellFormat.VerticalAlignments.Bottom }.GetStringAlignment())
			using (var automatic = new CellFormat().GetStringAlignment())
			{
				Assert.Equal(StringAlignment.Near, top.LineAlignment);
				Assert.Equal(StringAlignment.Far, bottom.LineAlignment);
				// A new CellFormat with no vertical alignment set draws like Bottom, at the far
				// edge.
				Assert.Equal(StringAlignment.Far, automatic.LineAlignment);
			}
		}

		[Fact]
		public void MergingWithKeepOriginalFillsAMissingNumberFormat()
		{
			var source = new CellFormat { NumberFormat = "#,##0.00" };
			var destination = new CellFormat();

			// True keeps the destination's own values, but it has no NumberFormat, so the source's
			// "#,##0.00" is taken.
			CellFormat.Merge(source, destination, true);

			Assert.Equal("#,##0.00", destination.NumberFormat);
		}
	}
}
