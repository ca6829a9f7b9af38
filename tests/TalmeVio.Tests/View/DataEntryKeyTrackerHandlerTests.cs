/*
 * Checks that DataEntryKeyTrackerHandler still collects key values when the handler it wraps reads
 * data but no headers, by feeding it begin, the two headers, then each cell by hand.
 */
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class DataEntryKeyTrackerHandlerTests
	{
		// A handler that reads data but no headers.
		private class DataOnlyHandler : RowsetReaderHandler
		{
			public override bool ReadData => true;
		}

		[Fact]
		public void KeysAreKeptWhenTheWrappedHandlerReadsNoHeaders()
		{
			var table = new Table();
			table.DataEntryOptions.KeyColumns.Add("ID");
			var tracker = new DataEntryKeyTrackerHandler(new DataOnlyHandler(), table);

			tracker.OnBegin();
			tracker.OnHeader(new RowsetColumn(0, "Name", "Name", DataTypes.Other));
			tracker.OnHeader(new RowsetColumn(1, "Id", "Id", DataTypes.Numeric));
			tracker.OnData(0, 0, "Bikes");
			tracker.OnData(1, 0, (double?)7);

			// Only the Id cell, 7, is expected as row 0's key, and the Name cell is left out.
			Assert.Equal(new object[] { 7d }, table.DataEntryOptions.RetrievedKeys[0]);
		}
	}
}
