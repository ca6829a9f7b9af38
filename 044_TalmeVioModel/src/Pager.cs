/*
 * Represents a floating pager that links a report (ReportGuid and ReportAxis) to the paging state
 * it inherits: Position, PageSize and TotalSize. The total size comes from one of three caches:
 * the row count of a Rowset, the size of a Cellset along ReportAxis, or a worksheet cell. Each
 * UpdateCache overload calls ClearCache first, which resets Position to 0. ReadXml and WriteXml
 * round-trip a "paging" element, with scalar values as attributes and the report link, page size,
 * associated rectangle and ranges as child elements. After a read, AfterReadXml rebuilds the
 * cell-based cache. GetDrivingRanges lists the cells whose changes should refresh the pager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using System.Globalization;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.Access;

#nullable enable

namespace TalmeVio.Model
{
	public class Pager : PagingBase, IFloatingObject, IRangeDrivenObject, IGuidObject
	{
		/// <summary>
		/// A new pager gets a fresh Guid, pages the Columns axis horizontally, and is visible,
		/// enabled and printable. It ignores no render type.
		/// </summary>
		public Pager()
		{
			Guid = System.Guid.NewGuid();
			IgnorePagerOnRenderType = PagerRenderTypes.None;
			ReportAxis = Data.ReportDefinition.Axes.Columns;
			Layout = Directions.Horizontal;
			TextboxVisible = true;
			PrintObject = true;
			Enabled = true;
			Visible = true;
			Placement = FloatingObjectPlacement.MoveAndSize;
		}


		#region Public Properties

		public System.Guid Guid { get; set; }
		public string? Name { get; set; }

		public bool Visible { get; set; }

		/// <summary>
		/// Hidden has no storage of its own. It is always the inverse of Visible.
		/// </summary>
		public bool Hidden { get { return !Visible; } set { Visible = !value; } }

		public Directions Layout { get; set; }
		public bool TextboxVisible { get; set; }

		public float Left { get; set; }
		public float Top { get; set; }
		public float Width { get; set; }
		public float Height { get; set; }
		public string? AssociatedShapeName { get; set; }

		public FloatingObjectPlacement Placement { get; set; }
		
		public bool PrintObject { get; set; }
		public System.Drawing.Rectangle AssociatedRectangle { get; set; }

		public Guid ReportGuid { get; set; }
		public Data.ReportDefinition.Axes ReportAxis { get; set; }

		public bool Enabled { get; set; }

		public PagerRenderTypes IgnorePagerOnRenderType { get; set; }


		/// <summary>
		/// These values combine as bits. For example, ExcelFixed | Print is stored as 5 in the
		/// "ignorepageron" attribute.
		/// </summary>
		[Flags]
		public enum PagerRenderTypes
		{
			None = 0,
			ExcelFixed = 1,
			ExcelLive = 2,
			Print = 4,
			HTML5 = 8,
			Local = 16,
			Preview = 32
		}

		/// <summary>
		/// ClearCache sets TotalSize to -1, so a cleared pager, or one cached from a null rowset or
		/// cellset, reports false.
		/// </summary>
		public bool HasCachedData { get { return TotalSize.Value > -1; } }

		public Rowset? CachedRowset { get; private set; }
		public int CachedPivotAtIndex { get; private set; }

		public Cellset? CachedCellset { get; private set; }

		public Range? TotalSizeCell { get; private set; }

		// Output ranges
		public Range? PageIndexOutputRange { get; set; }
		public Range? PageCountOutputRange { get; set; }
		public Range? PageSizeOutputRange { get; set; }
        public Range? TotalSizeOutputRange { get; set; }

        public Range? RowIndexOutputRange { get; set; }

        /// <summary>
        /// This is true when at least one of the five output ranges is set.
        /// </summary>
        public bool HasOutputRange { get { return PageIndexOutputRange != null || PageCountOutputRange != null || PageSizeOutputRange != null || TotalSizeOutputRange != null || RowIndexOutputRange != null; } }

		/// <summary>
		/// ClearCache runs first, so caching also resets Position to 0 and drops any previous
		/// cellset or cell.
		/// </summary>
		public void UpdateCache(Rowset rowset, int cachedPivotAtIndex)
		{
			ClearCache();

			CachedRowset = rowset;
			CachedPivotAtIndex = cachedPivotAtIndex;

			// The total is the rowset's row count, so 250 rows give a TotalSize of 250. A null
			// rowset gives -1.
			TotalSize = new IntVariable(rowset == null ? -1 : rowset.Data.Count);
		}

		public void UpdateCache(Cellset cellset)
		{
			ClearCache();

			CachedCellset = cellset;

			// The size is taken along ReportAxis at the moment of caching, so changing ReportAxis
			// afterwards does not update TotalSize.
			TotalSize = new IntVariable(cellset == null ? -1 : cellset.GetAxisSize(ReportAxis));
		}

		public void UpdateCache(Range cell)
		{
			ClearCache();

			TotalSizeCell = cell;

			// Here TotalSize follows the cell through IntRangeVariable instead of holding a fixed
			// number.
			TotalSize = new IntRangeVariable(cell);
		}

		/// <summary>
		/// This resets all three cache sources, sets Position to 0 and CachedPivotAtIndex to -1,
		/// and marks TotalSize as unknown with -1.
		/// </summary>
		public void ClearCache()
		{
			CachedRowset = null;
			CachedPivotAtIndex = -1;
			CachedCellset = null;
			TotalSizeCell = null;

			Position = 0;
			TotalSize = new IntVariable(-1);
		}

		#endregion

		#region XML
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("paging");

			writer.WriteAttributeString("guid", Guid.ToString());

			// The name is written only when it is non-empty, so a pager with an empty name reads
			// back with Name left null.
			if (!string.IsNullOrEmpty(Name))
				writer.WriteAttributeString("name", Name.ToString());

			// Invariant culture keeps these numbers in the same format that the invariant Convert
			// calls in ReadXml expect.
			writer.WriteAttributeString("position", Position.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("left", Left.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("top", Top.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("width", Width.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("height", Height.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("placement", ((int)Placement).ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("print", BoolToString(PrintObject));
			writer.WriteAttributeString("enabled", BoolToString(Enabled));
			writer.WriteAttributeString("visible", BoolToString(Visible));

			writer.WriteAttributeString("layout", ((int)Layout).ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("textboxvisible", BoolToString(TextboxVisible));

			writer.WriteAttributeString("ignorepageron", ((int)IgnorePagerOnRenderType).ToString());

			// PageSize writes its own child element named "pagesize". On read it comes back
			// through the ReadUnknownElement fallback at the end of the loop.
			PageSize.WriteXml(writer, "pagesize");

			this.WriteAssociatedRectangle(writer);

			writer.WriteElementString("reportguid", ReportGuid.ToString());
			writer.WriteElementString("reportaxis", ((int)ReportAxis).ToString());

			// The cell is written only when it is set and valid. Otherwise nothing is saved, and
			// no cell-based cache is rebuilt after reading.
			if (TotalSizeCell != null && TotalSizeCell.IsValid)
				Workbook.WriteRangeElementWithName(writer, TotalSizeCell, "totalsizecell");

			// The output ranges are passed on whether or not they are set.
			Workbook.WriteRangeElementWithName(writer, PageIndexOutputRange, "pageindexoutput");
			Workbook.WriteRangeElementWithName(writer, PageCountOutputRange, "pagecountoutput");
			Workbook.WriteRangeElementWithName(writer, PageSizeOutputRange, "pagesizeoutput");
			Workbook.WriteRangeElementWithName(writer, TotalSizeOutputRange, "totalsizeoutput");
            Workbook.WriteRangeElementWithName(writer, RowIndexOutputRange, "rowindexoutput");

            writer.WriteEndElement();
		}
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			if (reader.LocalName != "paging")
				throw new Exception("Unexpected Node");

			var empty = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "guid":
						Guid = new Guid(reader.Value);
						break;
					case "name":
						Name = reader.Value;
						break;

					// This handles an attribute form of the page size as a plain integer,
					// alongside the child element that WriteXml produces.
					case "pagesize":
						PageSize = new IntVariable(Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture));
						break;
					case "position":
						Position = Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
						break;

					case "left":
						Left = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "top":
						Top = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "width":
						Width = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "height":
						Height = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
						break;

					case "placement":
						Placement = (FloatingObjectPlacement)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
						break;

					case "print":
						PrintObject = IsTrue(reader.Value);
						break;
					case "enabled":
						Enabled = IsTrue(reader.Value);
						break;
					case "visible":
						Visible = IsTrue(reader.Value);
						break;

					case "layout":
						Layout = (Directions)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
						break;
					case "textboxvisible":
						TextboxVisible = IsTrue(reader.Value);
						break;

					// Deprecated!
					case "pageonsavetoexcel":
						// A true value maps to None, so the pager is never ignored, and false maps
						// to ignoring it on ExcelFixed. If "ignorepageron" is also present,
						// whichever attribute comes later in the element wins.
						IgnorePagerOnRenderType = IsTrue(reader.Value) ? PagerRenderTypes.None : PagerRenderTypes.ExcelFixed;
						break;
					case "ignorepageron":
						IgnorePagerOnRenderType = (PagerRenderTypes)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
						break;

				}
			}

			if (empty)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "paging":
						reader.Read();
                        // This runs only after the end tag, once both PageSize and TotalSizeCell
                        // have been read. A self-closing paging element returns above without
                        // calling it.
                        AfterReadXml();
						return;

					case "reportguid":
						// ReadElementContentAsString moves past the whole element, so the loop
						// continues without calling Skip.
						ReportGuid = new System.Guid(reader.ReadElementContentAsString());
						continue;
					case "reportaxis":
						ReportAxis = (Data.ReportDefinition.Axes)reader.ReadElementContentAsInt();
						continue;

					case "totalsizecell":
						TotalSizeCell = Workbook.ReadRangeElementWithName(reader, "totalsizecell", ReadUnknownElement);
						continue;

					case "associatedrange":
						this.ReadAssociatedRectangle(reader);
						continue;

					case "pageindexoutput":
						PageIndexOutputRange = Workbook.ReadRangeElementWithName(reader, "pageindexoutput", ReadUnknownElement);
						continue;
					case "pagecountoutput":
						PageCountOutputRange = Workbook.ReadRangeElementWithName(reader, "pagecountoutput", ReadUnknownElement);
						continue;
					case "pagesizeoutput":
						PageSizeOutputRange = Workbook.ReadRangeElementWithName(reader, "pagesizeoutput", ReadUnknownElement);
						continue;
					case "totalsizeoutput":
						TotalSizeOutputRange = Workbook.ReadRangeElementWithName(reader, "totalsizeoutput", ReadUnknownElement);
						continue;
					case "rowindexoutput":
						RowIndexOutputRange = Workbook.ReadRangeElementWithName(reader, "rowindexoutput", ReadUnknownElement);
						continue;
				}

				// Any element not matched above goes to ReadUnknownElement. Of its results, only
				// an IVariable named "pagesize" is kept.
				if (ReadUnknownElement(reader) is IVariable variable)
				{
					if (variable.Name == "pagesize")
						PageSize = variable as IVariable<int>;
				}
			}
		}

        /// <summary>
        /// UpdateCache calls ClearCache, which sets Position to 0. The saved value is restored
        /// afterwards, so a position of 3 read from XML stays 3 instead of becoming 0.
        /// </summary>
        private void AfterReadXml()
        {
            // We need to do this after we have read in both the paging Range and TotalSize Range, as UpdateCache overwrites TotalSize
            if (TotalSizeCell != null)
            {
                var position = Position;
                UpdateCache(TotalSizeCell);
                Position = position;
            }
        }

        #endregion


        #region Application

        /// <summary>
        /// A Table can be paged only by Columns, while a Grid or Repeater can be paged by Rows or
        /// Columns. Any other object, and null, gets an empty array.
        /// </summary>
        public static Data.ReportDefinition.Axes[] GetApplicableAxes(IGuidObject? obj)
		{
			if (obj is Table)
				return new Data.ReportDefinition.Axes[] { Data.ReportDefinition.Axes.Columns };
			if (obj is Grid)
				return new Data.ReportDefinition.Axes[] { Data.ReportDefinition.Axes.Rows, Data.ReportDefinition.Axes.Columns };
			if (obj is Repeater)
				return new Data.ReportDefinition.Axes[] { Data.ReportDefinition.Axes.Rows, Data.ReportDefinition.Axes.Columns };

			return new Data.ReportDefinition.Axes[] { };
		}

		#endregion

		/// <summary>
		/// The list holds PageSize's cell when the page size comes from an IntRangeVariable, plus
		/// TotalSizeCell when one is set. It is empty when neither exists.
		/// </summary>
		public List<Range> GetDrivingRanges()
		{
			List<Range> ranges = new List<Range>();

			if (PageSize is IntRangeVariable)
			{
				ranges.Add(((IntRangeVariable)PageSize).Range);
			}

			if (TotalSizeCell != null)
			{
				ranges.Add(TotalSizeCell);
			}

			return ranges;
		}

		/// <summary>
		/// A change to a driving cell always refreshes the pager.
		/// </summary>
		public bool RefreshOnDrivingCellChange
		{
			get
			{
				return true;
			}
		}
	}
}
