using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.Data.PivotDefinition;
using Xunit;
using CD = TalmeVio.Model.CubeDefinition;

namespace TalmeVio.Tests.Controller
{
	public class PivotDataControllerTests
	{
		/// <summary>
		/// Builds a cube from the columns. It returns hierarchy unique names, level fields, and
		/// measures as "Aggregate Field in DisplayFolder".
		/// </summary>
		private static (string[] hierarchies, string[] levelFields, string[] measures) Columns(params RowsetSchemaColumn[] columns)
		{
			var cube = new Cube();
			// AddColumns uses neither constructor argument here, so both are passed as null.
			new PivotDataController(null, null).AddColumns(cube, columns);
			var hierarchies = cube.Dimensions.SelectMany(d => d.Hierarchies).ToArray();
			return (hierarchies.Select(h => h.UniqueName).ToArray(), hierarchies.SelectMany(h => h.Levels).Select(l => l.Field).ToArray(),
				cube.Measures.Select(m => $"{m.Aggregate} {m.Field} in {m.DisplayFolder}").ToArray());
		}

		[Fact]
		public void AQuerysColumnsBecomeHierarchiesForTextAndSumAndAverageForNumbers()
		{
			// A repeated field (in another case) and a nameless one are dropped; a caption already taken gets an ordinal.
			var cube = Columns(
				new RowsetSchemaColumn(0, "OrderRegion", "OrderRegion", DataTypes.String),
				new RowsetSchemaColumn(1, "Amount", "Amount", DataTypes.Numeric),
				new RowsetSchemaColumn(2, "orderregion", "orderregion", DataTypes.String),
				new RowsetSchemaColumn(3, "", "Blank", DataTypes.String),
				new RowsetSchemaColumn(4, "Region2", "Order Region", DataTypes.String));
			// "OrderRegion" is captioned "Order Region", so the fifth column's "Order Region" is
			// already taken and becomes "Order Region (2)".
			Assert.Equal(new[] { "[Order Region].[Order Region]", "[Order Region (2)].[Order Region (2)]" }, cube.hierarchies);
			// Levels keep the source field name, not the caption.
			Assert.Equal(new[] { "OrderRegion", "Region2" }, cube.levelFields);
			// Each numeric column gives two measures, Sum then Average, in a folder named after
			// its caption.
			Assert.Equal(new[] { "Sum Amount in Amount", "Average Amount in Amount" }, cube.measures);

			// Numbers alone still give the cube one hierarchy, from the first column.
			Assert.Equal(new[] { "[Amount].[Amount]" }, Columns(new RowsetSchemaColumn(0, "Amount", "Amount", DataTypes.Numeric)).hierarchies);
		}

		[Fact]
		public void FieldsGoneFromTheQueryTakeTheirLevelsEmptiedHierarchiesAndMeasuresWithThem()
		{
			var db = new Database();
			db.Cubes.Add(new Cube());
			var controller = new PivotDataController(null, null);
			controller.AddColumns(db.Cubes[0], new[] {
				new RowsetSchemaColumn(0, "Region", "Region", DataTypes.String),
				new RowsetSchemaColumn(1, "Product", "Product", DataTypes.String),
				new RowsetSchemaColumn(2, "Amount", "Amount", DataTypes.Numeric) });

			// Product takes its level, hierarchy and dimension with it, and Amount takes both of
			// its measures.
			controller.RemoveFields(db, new[] { "Product", "Amount" });

			Assert.Equal(new[] { "[Region]" }, db.Cubes[0].Dimensions.Select(d => d.UniqueName));
			Assert.Empty(db.Cubes[0].Measures);
			// Only fields still referenced by the cube are reported.
			Assert.Equal(new[] { "Region" }, controller.GetUsedFields(db));
		}

		[Fact]
		public void ATimeHierarchyCaptionedApartFromItsDimensionFindsItsWritebackColumns()
		{
			var year = new CD.Level { Caption = "Year", Type = CD.Level.LevelTypes.Year };
			// The hierarchy's caption "Calendar" differs from its dimension's "Date", so a lookup
			// by the dimension caption alone would miss it.
			var hier = new CD.Hierarchy { Caption = "Calendar" };
			hier.Levels.Add(year);
			var dim = new CD.Dimension { Caption = "Date", DimensionType = CD.Dimension.DimensionTypes.Time };
			dim.Hierarchies.Add(hier);
			var cube = new CD.Cube();
			cube.Dimensions.Add(dim);

			var layout = SpreadsheetCubeBuilder.GetWritebackWorksheetLayout(cube);
			int col = SpreadsheetCubeBuilder.GetWritebackWorksheetColumn(layout, hier, year, out int keyCol);

			// With one time level, the key sits in column 0 and the Year column follows at 1.
			Assert.Equal((0, 1), (keyCol, col));
		}
	}
}
