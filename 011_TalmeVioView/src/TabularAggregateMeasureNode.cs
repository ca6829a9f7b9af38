/*
 * A childless, draggable tree node for a tabular aggregate measure, copying its names,
 * description, aggregate and format string from a TabularAggregateMeasureMetadata.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.View
{
	public class TabularAggregateMeasureNode : MemberNode
	{
		public TabularAggregateMeasureNode(DataEngine dataEngine, Connection connection, TabularAggregateMeasureMetadata metadata, OlapNodeOptions options) 
			: base(dataEngine, connection, null, options, null)
		{
			this.UniqueName = metadata.UniqueName;
			this.Caption = metadata.Caption;
			this.Description = metadata.Description;
			// A null IsCalculated counts as false. Since the metadata constructor sets it to true,
			// these nodes show the calculated-measure image.
			this.IsCalculated = metadata.IsCalculated.GetValueOrDefault(false);
			this.TableName = metadata.TableName;
			this.ColumnName = metadata.ColumnName;
			this.AggregateType = metadata.AggregateType;
			this.FormatString = metadata.FormatString;
		}

		public string TableName { get; private set; }
		// column name
		public string ColumnName { get; private set; }
		// aggregate type
		public TabularAggregateTypes AggregateType { get; private set; }
		// format string
		public string FormatString { get; set; }

		public override OlapObjectType Type
		{
			get { return OlapObjectType.TabularAggregateMeasure; }
		}

		public override OlapObjectImageType Image
		{
			get
			{
				return IsCalculated ? OlapObjectImageType.MeasureCalculated : OlapObjectImageType.Measure;
			}
		}

		protected override void AddChildNodes()
		{
		}

		public override bool AllowDrag
		{
			get { return true; }
		}
	}
}
