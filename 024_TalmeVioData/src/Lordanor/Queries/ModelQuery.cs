using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.Lordanor.Queries
{
	/// <summary>A model query</summary>
	[Serializable]
	public class ModelQuery : ICustomXmlSerializable 
	{
		/// <summary>Give this model query a name</summary>
		[XmlAttribute]
		public string Name { get;  set; }

		/// <summary>The model to open</summary>
		[XmlAttribute]
		public string Model { get;  set; }

		/// <summary>Where the data is coming from</summary>
		[XmlAttribute]
		public string Source { get;  set; } = "AppDb";

		/// <summary>The rows to use</summary>
		public QueryAxisSpec Rows { get; set; } = new QueryAxisSpec();

		/// <summary>The columns to use</summary>
		public QueryAxisSpec Columns { get; set; } = new QueryAxisSpec();

		/// <summary>The extra axes to use</summary>
		[XmlElement("Axis")]
		public List<QueryAxisSpec> Axes { get; set; } = new List<QueryAxisSpec>();

		/// <summary>The slicers to use</summary>
		public AxisSpec Slicers { get;  set; } = new AxisSpec();

		/// <summary>Controls whether merging takes place, and what kind</summary>
		[XmlIgnore]
		public MemberMergingModes? MemberMergingMode { get;  set; }

		/// <summary>Returns true if the request should be serialized</summary>
		/// <returns>true to serialize</returns>
		public bool ShouldSerializeMemberMergingModeString() => MemberMergingMode.HasValue;

		/// <summary>Returns or sets the MemberMergingModes as as string, for serialization</summary>
		[XmlAttribute("MemberMergingMode")]
		public string MemberMergingModeString
		{
			// A null mode gives a null string, and the ShouldSerialize check keeps the attribute
			// out of the XML entirely.
			get { return MemberMergingMode?.ToString(); }
			// A null or empty attribute reads back as no mode rather than failing to parse.
			set { MemberMergingMode = value.IsNullOrEmpty() ? default(MemberMergingModes?) : value.ParseEnum<MemberMergingModes>(); }
		}

		/// <summary>Only needed if MemberMergingMode = ExplicitAsOf</summary>
		[XmlIgnore]
		public DateTime? MemberMergingEffectiveDate { get;  set; }

		/// <summary>Returns true if the request should be serialized</summary>
		/// <returns>true to serialize</returns>
		public bool ShouldSerializeMemberMergingEffectiveDateString() => MemberMergingEffectiveDate.HasValue;

		/// <summary>Returns or sets the MemberMergingEffectiveDate as a string, for serialization</summary>
		[XmlAttribute("MemberMergingEffectiveDate")]
		public string MemberMergingEffectiveDateString
		{
			// This is read only when ShouldSerialize says a date is set, because Value throws on
			// an empty nullable.
			get { return MemberMergingEffectiveDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
			// This must match the getter's format exactly; any other text makes ParseExact throw.
			set { MemberMergingEffectiveDate = DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);}
		}

		/// <summary>The members to drill through</summary>
		public List<DrillMember> DrillMembers { get; private set; } = new List<DrillMember>();

		/// <summary>The cell properties to return</summary>
		[XmlArray]
		[XmlArrayItem("CellProperty")] 
		public List<string> CellProperties { get; private set; } = new List<string>();

		/// <summary>How to optimize queries</summary>
		[XmlIgnore]
		public ServerQueryModes? QueryMode { get;  set; }

		/// <summary>Returns true if the request should be serialized</summary>
		/// <returns>true to serialize</returns>
		public bool ShouldSerializeQueryModeString() => QueryMode.HasValue;

		/// <summary>Returns or sets the QueryMode as a string, for serialization</summary>
		[XmlAttribute("QueryMode")]
		public string QueryModeString
		{
			// A null mode leaves the QueryMode attribute out of the XML.
			get { return QueryMode?.ToString(); }
			// An empty attribute means no query mode, as with the merging mode.
			set { QueryMode = value.IsNullOrEmpty() ? default(ServerQueryModes?) : value.ParseEnum<ServerQueryModes>(); }
		}

		/// <summary>Returns true if the request should be serialized</summary>
		/// <returns>true to serialize</returns>
		public bool ShouldSerializeDrillMembers()
		{
			// An empty list writes no DrillMembers element at all.
			return DrillMembers.Count > 0;
		}

		/// <summary>Returns true if the request should be serialized</summary>
		/// <returns>true to serialize</returns>
		public bool ShouldSerializeCellProperties()
		{
			// An empty list writes no CellProperties element at all.
			return CellProperties.Count > 0;
		}

		/// <summary>An override of the whole query</summary>
		[XmlIgnore]
		public string XmlOverride { get; set; }

		/// <summary>Returns the QueryAxisSpec class for an axes</summary>
		/// <param name="axis">The axes enum value</param>
		/// <returns>A QueryAxisSpec</returns>
		public QueryAxisSpec GetQueryAxisSpec(Axes axis)
		{
			switch (axis)
			{
				case ReportDefinition.Axes.Columns:
					return Columns;
				case ReportDefinition.Axes.Rows:
					return Rows;
				default:
					// Columns and Rows take the first two positions, so position 2 maps to
					// Axes[0].
					var index = Axis.GetAxisPosition(axis) - 2;
					// An axis beyond the extra axes present gives null instead of throwing.
					return index >= Axes.Count ? null : Axes[index];
			}
		}
	}
}
