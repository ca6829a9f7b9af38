/*
 * Checks that a SyncedDictionaryCollection built over a dictionary writes row value edits, added
 * rows, removals by key and keyed sets straight into that same dictionary.
 */
using System.Collections.Generic;
using TalmeVio.ViewModel.BaseClasses;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class SyncedDictionaryCollectionTests
	{
		[Fact]
		public void EditsInThePropertiesGridReachTheConnectionProperties()
		{
			var properties = new Dictionary<string, string> { { "Timeout", "30" }, { "Locale", "1033" } };
			var grid = new SyncedDictionaryCollection<string, string>(properties);

			grid[0].Value = "60";
			grid.Add(new KeyValueViewModel<string, string> { Key = "Provider", Value = "MSOLAP" });
			grid.Remove("Locale");

			Assert.Equal(new Dictionary<string, string> { { "Timeout", "60" }, { "Provider", "MSOLAP" } }, properties);
		}

		[Fact]
		public void APropertyIsSetWhileANewGridRowHasNoKeyYet()
		{
			var properties = new Dictionary<string, string> { { "Timeout", "30" } };
			var grid = new SyncedDictionaryCollection<string, string>(properties);
			// A row with no key yet stays out of the dictionary while keyed writes still land: the
			// expected result holds only Timeout and Locale.
			grid.Add(new KeyValueViewModel<string, string>());

			grid["Locale"] = "1033";

			Assert.Equal(new Dictionary<string, string> { { "Timeout", "30" }, { "Locale", "1033" } }, properties);
		}
	}
}
