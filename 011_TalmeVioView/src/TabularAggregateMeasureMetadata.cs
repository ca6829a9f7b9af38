/*
 * Holds the metadata of a tabular aggregate measure. The data engine builds the measure from the
 * table and column names, and its name, caption, aggregate and format string are copied from it.
 * Folder, description and measure group come from the metadata dictionaries. All values are fixed
 * at construction.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Resources;

namespace TalmeVio.View
{
	public class TabularAggregateMeasureMetadata : IMeasureBaseMetadata, IDisplayFolderedMetadata
	{
		private readonly string _uniqueName;
		private readonly string _caption;
		private readonly string _displayFolder;
		private readonly string _description;
		private readonly string _measureGroup;

		internal TabularAggregateMeasureMetadata(DataEngine dataEngine, Connection connection, Dictionary<string, string> tableMetadata, Dictionary<string, string> columnMetadata)
		{
			TabularAggregateMeasure measure = dataEngine.InitTabularAggregateMeasure(connection, columnMetadata["XL3_TABLE_NAME"], columnMetadata["XL3_COLUMN_NAME"]);

			this.TableName = measure.TableName;
			this.ColumnName = measure.ColumnName;
			this.AggregateType = measure.Aggregate;
			this.FormatString = measure.FormatString;

			this._caption = measure.Caption;
			this._uniqueName = measure.UniqueName;

			// A missing or null display folder becomes an empty string.
			if (!columnMetadata.TryGetValue("XL3_COLUMN_DISPLAYFOLDER", out _displayFolder) || null == _displayFolder)
			{
				this._displayFolder = String.Empty;
			}

			// The table caption key is required: the Dictionary indexer throws if it is absent, as
			// it does for the table and column name keys above.
			this._measureGroup = tableMetadata["XL3_TABLE_CAPTION"];

			// Only a missing key gives an empty description; a key that is present with a null
			// value keeps null.
			if (!columnMetadata.TryGetValue("XL3_COLUMN_LONGDESC", out _description))
			{
				this._description = String.Empty;
			}

			// Set to true for every instance.
			this._isCalculated = true;
		}

		public string UniqueName
		{
			get
			{
				return this._uniqueName;
			}
		}

		public string Caption
		{
			get
			{
				return this._caption;
			}
		}

		public string DisplayFolder
		{
			get
			{
				return this._displayFolder;
			}
		}

		public string Description
		{
			get
			{
				return this._description;
			}
		}

		public string MeasureGroup
		{
			get
			{
				return this._measureGroup;
			}
		}

		private readonly bool? _isCalculated;

		public bool? IsCalculated
		{
			get
			{
				return this._isCalculated;
			}
		}

		public string TableName { get; private set; }
		// column name
		public string ColumnName { get; private set; }
		// aggregate type
		public TabularAggregateTypes AggregateType { get; private set; }
		// format string
		public string FormatString { get; private set; }
	}
}
