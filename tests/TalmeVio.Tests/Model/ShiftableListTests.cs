/*
 * Checks that a sparse list keyed by row index shifts its entries when rows are inserted or
 * deleted.
 */
using TalmeVio.Collections;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class ShiftableListTests
	{
		[Fact]
		public void RowInfosMoveWithInsertedAndDeletedRows()
		{
			var rows = new ShiftableList<CellInfo>();
			rows[2] = new CellInfo { Flags = CellInfo.InfoFlags.IsHold };
			rows[5] = new CellInfo { Flags = CellInfo.InfoFlags.IsWriteable };

			// Two rows inserted at 3 copy row 2; then rows 0..1 are deleted.
			rows.Insert(3, 4, InsertedValueHandling.UseBeforeValues);
			rows.Delete(0, 1);

			// Keys 2 and 5 become 2, 3, 4 and 7 after the insert, then 0, 1, 2 and 5 after the
			// delete. Rows 0 to 2 hold IsHold, and the copies are separate instances.
			Assert.Equal(new[] { 0, 1, 2, 5 }, rows.Keys);
			Assert.Equal(CellInfo.InfoFlags.IsHold, rows[2].Flags);
			Assert.Equal(CellInfo.InfoFlags.IsWriteable, rows[5].Flags);
			Assert.NotSame(rows[0], rows[1]);
		}
	}
}
