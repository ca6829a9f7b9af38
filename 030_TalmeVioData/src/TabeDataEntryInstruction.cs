/*
 * Plain data holders for inserting, updating and deleting table rows; nothing here checks that the
 * value lists line up with the column lists.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Data
{
	public class TableDataEntryInsertInstruction
	{
		public IEnumerable<String> InsertedColumns { get; set; }
		public List<List<object>> InsertedValues { get; set; }
	}

	public class TableDataEntryUpdateInstruction
	{
		public IEnumerable<String> AllColumns { get; set; }
		public IEnumerable<String> UpdatedColumns { get; set; }
		public List<List<object>> UpdateValues { get; set; }
	}

	public class TableDataEntryDeleteInstruction
	{
		public List<object> KeyValues { get; set; }
	}
}
