/*
 * Holds which sorting and paging steps a caller wants pushed down to a data source
 * (RequestedTypes), which of them were applied (AppliedTypes), and the sort fields and paging
 * used. Only RequestedTypes goes into the "pushdownops" XML as an invariant-culture integer
 * attribute; the other members are not written or read. Clear resets the applied state but keeps
 * RequestedTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
	public class PushDownOperations : SerialisableObject
	{
		[Flags]
		public enum Types
		{
			None = 0,
			Sorting = 1 << 0,
			Paging = 1 << 1,

			/// <summary>
			/// All is 3 (Sorting | Paging); the flags from Names onward are separate bits and are
			/// not part of All.
			/// </summary>
			All = Sorting | Paging,
			Names = 4,
			IsEmpty = 8,
			SummarisePartitioned = 16,
			ResolveUnpartitioned = 32
		}

		public Types RequestedTypes { get; set; }
		public void Clear()
		{
			AppliedTypes = Types.None;
			OrderBy = null;
			Paging = null;
		}

		public Types AppliedTypes { get; set; } = Types.None;

		public class OrderByField
		{
			public string Field { get; set; }
			public SortingDirection Direction { get; set; }
		}

		public List<OrderByField> OrderBy { get; set; } = null;
		public ReportDefinition.Paging Paging { get; set; } = null;

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("pushdownops");
			writer.WriteAttributeString("requestedTypes", ((Int32)RequestedTypes).ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "pushdownops") throw new Exception("Unexpected Node");

			// This is read before walking the attributes, because the reader is positioned on an
			// attribute afterwards and can no longer report whether the element was empty.
			var isEmpty = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "requestedTypes":
						RequestedTypes = (Types)Convert.ToInt32(reader.Value);
						break;
				}
			}

			if (isEmpty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "pushdownops":
						reader.Read();
						return;
				}

				// Every child element is skipped until the closing "pushdownops" node is reached.
				reader.Skip();
			}
		}
	}
}
