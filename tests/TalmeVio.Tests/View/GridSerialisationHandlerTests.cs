/*
 * Checks which format string reaches the numeric OnCell when a boolean cell is passed to
 * GridSerialisationHandler. The subclass records that string and turns every member and data write
 * into a no-op, so only the choice driven by Grid.BooleanRenderType is observed. The test expects
 * the boolean OnCell overload to forward to the overridden numeric one.
 */
using System.Drawing;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.Grids;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class GridSerialisationHandlerTests
	{
		// Keeps the format string that a boolean cell is passed on with, and writes nothing.
		private class FormatCapturingHandler : GridSerialisationHandler
		{
			/// <summary>
			/// This starts as "none" rather than null, so the Int case, which expects null, shows
			/// that the override actually ran.
			/// </summary>
			public string Format = "none";

			public FormatCapturingHandler(DataEngine de, Grid grid, TalmeVio.Model.Workbook book)
				: base(de, grid, book, book.Worksheets[0], false, false) { }

			public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties) { Format = FormatString; }
			protected override void SetMemberText(Axes axis, Point p, string text) { }
			protected override void SetMemberValue(Axes axis, Point p, object value) { }
			protected override void SetMemberFormula(Axes axis, Point p, string formula) { }
			protected override void SetDataValue(Point p, double value) { }
			protected override void SetDataValue(Point p, string value) { }
			protected override void SetDataValue(Point p, bool bln) { }
			protected override void SetDataFormula(Point p, string formula) { }
		}

		[Fact]
		public void ATickBoxGridGivesBooleansTheTickBoxFormatAndANumberGridNone()
		{
			var book = StandInWorkbook.Create(out var de);

			var tickBox = new FormatCapturingHandler(de, new Grid { BooleanRenderType = Grid.BooleanRenderTypes.IntWithCheckboxFormat }, book);
			tickBox.OnCell(0, (bool?)true, null);
			// In this three-section number format, positive values show the ticked box, negative
			// values show nothing and zero shows the empty box.
			Assert.Equal("\"☑\";;\"☐\"", tickBox.Format);

			var number = new FormatCapturingHandler(de, new Grid { BooleanRenderType = Grid.BooleanRenderTypes.Int }, book);
			number.OnCell(0, (bool?)true, null);
			// A plain Int render type is expected to pass no format at all.
			Assert.Null(number.Format);
		}
	}
}
