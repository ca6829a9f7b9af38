/*
 * Answers two editor requests with JSON strings, using the shared data engine and the editor's
 * connection: one looks up a single column's member count from the per-table counts, and the other
 * serializes the view model of the column currently being edited.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Repository;

using Newtonsoft.Json;

namespace TalmeVio.ViewModel.VueControllers
{
	public partial class TabularReportVueController : VueController
	{
		//*****************************************************************************
		string GetTableRowCount(Dictionary<string, string> query)
		{
			var dataEngine = dhl.DataEngine;

			// A missing "table" key makes the indexer throw before any lookup.
			var tableName = query["table"];

			if (query.ContainsKey("column"))
			{
				var columnName = query["column"];

				var columnRowCounts = dataEngine.GetColumnMemberCounts(Editor.Connection, tableName);

				if (!columnRowCounts.ContainsKey(columnName))
					throw new Exception("Column not found");

				return JsonConvert.SerializeObject(columnRowCounts[columnName]);
			}

			// Without a "column" key, the reply is the JSON text "-1".
			return JsonConvert.SerializeObject(-1);
		}

		//*****************************************************************************
		string GetEditingColumn()
		{
			// The column to edit must be set before this request arrives.
			if (Column == null)
				throw new Exception("No column set");

			var colViewModel = ColumnSetsViewModel.GetColumnViewModel(dhl, Editor.Connection, Column);

			var json = TabularTreeVue.GetColumnJson(Editor.Connection, colViewModel, true);

			return JsonConvert.SerializeObject(json);
		}
	}
}
