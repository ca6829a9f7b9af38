/*
 * Describes one output target for dashboards: ID, description, grid rows and columns, viewed rows
 * and columns, landscape and printing flags, aspect ratio with a lock, optional lower and upper
 * range bounds, and fixed row and column maps. It reads and writes all of this as a
 * dashboardtarget element, and a collection groups targets under dashboardtargets.
 */
using System;
using System.Globalization;
using TalmeVio.Collections;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class DashboardTargetCollection : SerialisableObjectCollection<DashboardTarget>
    {
        public DashboardTargetCollection() : base("dashboardtargets")
        {

        }
    }

    /// <summary>
    ///Target media for a dashboard
    ///has potentially a range which is used
    ///to determine if the target is active
    /// </summary>
    public class DashboardTarget : SerialisableObject
	{
		#region Constructors

		public DashboardTarget()
		{
			// Both dictionaries exist in every constructor path because ReadXml reads into them
			// and WriteXml writes them without a null check.
			FixedColumns = new SerialisableDictionary<int, int>("fixedcolumns");
			FixedRows = new SerialisableDictionary<int, int>("fixedrows");
		}

		public DashboardTarget(int id, string description):this()
		{
			TargetID = id;
			Description = description;

			// Only this constructor sets Ratio to 1; the parameterless one leaves it at 0 unless a
			// ratio element is read.
			Ratio = 1;
			LockAspectRatio = false;
		}

		#endregion Constructors

		#region Constants

		public const int ZoomedItemTargetID = -1;

		#endregion Constants

		#region Properties

		public bool IsLandscape { get; set; }
		public bool IsForPrinting { get; set; }
		public double? LowerRange { get; set; }
		public double? UpperRange { get; set; }
		public SerialisableDictionary<int, int> FixedRows { get; private set; }
		public SerialisableDictionary<int, int> FixedColumns { get; private set; }

		/// <summary>
		/// Aspect Ratio Width/Height
		/// </summary>
		public double Ratio { get; set; }

		public int TargetID { get; set; }
		public string Description { get; set; }

		public int Rows { get; set; }
		public int Columns { get; set; }

		/// <summary>
		/// For engines, which can display in multiple widths or heights e.g.
		/// web, where scroll bars are provided.
		/// </summary>
		public int ViewedRows { get; set; }
		public int ViewedColumns { get; set; }

		public bool LockAspectRatio { get; set; }

		#endregion Properties

		#region Xml

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "dashboardtarget") throw new Exception("Unexpected Node");
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			// Bounds are reset to null because WriteXml omits null bounds, so an absent element
			// must mean no bound. An empty element returns earlier and keeps the previous values.
			LowerRange = null;
			UpperRange = null;

			reader.Read();
			while (reader.LocalName != "dashboardtarget")
			{
				switch (reader.LocalName)
				{
					case "targetid":
						TargetID = reader.ReadElementContentAsInt();
						break;
					case "description":
						Description = reader.ReadElementContentAsString();
						break;
					case "rows":
						Rows = reader.ReadElementContentAsInt();
						break;
					case "columns":
						Columns = reader.ReadElementContentAsInt();
						break;
					case "viewedrows":
						ViewedRows = reader.ReadElementContentAsInt();
						break;
					case "viewedcolumns":
						ViewedColumns = reader.ReadElementContentAsInt();
						break;
					case "islandscape":
						IsLandscape = IsTrue(reader.ReadElementContentAsString());
						break;
					case "lockaspectratio":
						LockAspectRatio = IsTrue(reader.ReadElementContentAsString());
						break;
					case "ratio":
						double i;
						// Parsed with invariant culture, matching how the value is written; text
						// written by WriteXml, such as 1.5, parses back to the same value, and
						// text that fails to parse leaves the previous value.
						if (!double.TryParse(reader.ReadElementContentAsString(), NumberStyles.Any, CultureInfo.InvariantCulture, out i))
							break; //Incorrect so ignoring.
						Ratio = i;
						break;
					case "lowerrange":
						double j;
						// Same rule as for ratio: a lower bound that fails to parse keeps the null
						// set above.
						if (!double.TryParse(reader.ReadElementContentAsString(), NumberStyles.Any, CultureInfo.InvariantCulture, out j))
							break; //Incorrect so ignoring.
						LowerRange = j;
						break;
					case "upperrange":
						double k;
						if (!double.TryParse(reader.ReadElementContentAsString(), NumberStyles.Any, CultureInfo.InvariantCulture, out k))
							break; //Incorrect so ignoring.
						UpperRange = k;
						break;
					case "isforprinting":
						IsForPrinting = IsTrue(reader.ReadElementContentAsString());
						break;
					case "fixedrows":
						FixedRows.ReadXml(reader);
						break;
					case "fixedcolumns":
						FixedColumns.ReadXml(reader);
						break;
					default:
						// Elements not named above go to the base handler so that the loop still
						// advances.
						base.ReadUnknownElement(reader);
						break;
				}
			}

			// Consumes the dashboardtarget end tag.
			reader.Read();
		}


		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("dashboardtarget");
			writer.WriteElementString("targetid", TargetID.ToString());
			writer.WriteElementString("description", Description);
			writer.WriteElementString("rows", Rows.ToString());
			writer.WriteElementString("columns", Columns.ToString());
			writer.WriteElementString("viewedrows", ViewedRows.ToString());
			writer.WriteElementString("viewedcolumns", ViewedColumns.ToString());
			writer.WriteElementString("islandscape", BoolToString(IsLandscape));
			// Each bound is written only when set, which ReadXml relies on when it resets the
			// bounds to null.
			if (LowerRange != null) writer.WriteElementString("lowerrange", LowerRange.Value.ToString(CultureInfo.InvariantCulture));
			if (UpperRange != null) writer.WriteElementString("upperrange", UpperRange.Value.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("ratio", Ratio.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("lockaspectratio", BoolToString(LockAspectRatio));
			writer.WriteElementString("isforprinting", BoolToString(IsForPrinting));
			// The fixed-row and fixed-column maps are written after the scalar values, each under
			// its own element name.
			FixedRows.WriteXml(writer);
			FixedColumns.WriteXml(writer);
			writer.WriteEndElement();
		}

		#endregion Xml
	}
}
