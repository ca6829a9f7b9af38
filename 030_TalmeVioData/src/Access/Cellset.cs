/*
 * Records query results as a handler, plays them back, and converts them to and from compact XML.
 * As a QueryReaderHandler, Cellset collects each callback into AxisInfo, MemberInfo and CellInfo
 * lists, and counts dimension-0 members on axes other than -1 into AxisTupleCount. ReadAll replays
 * those lists to another handler in this order: axis info, members, cells. Each list is created by
 * its OnBefore… callback, so that callback must run before the matching item callbacks. WriteXml
 * and ReadXml map the same state onto a cellset element with axmemcounts, ais, mis and cis
 * children, and each item struct reads and writes its own element.
 */
namespace TalmeVio.Data.Access
{
	#region Using Directives

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Destructurama.Attributed;

	using TalmeVio.Collections;
	using TalmeVio.Xml.Serialization;

	#endregion Using Directives

	public class Cellset : QueryReaderHandler, ISerialisableObject
	{
		/// <summary>
		/// Part flags returned by the Read… overrides below; ReadAll checks the flags of the
		/// handler it is given, not these.
		/// </summary>
		private bool _ReadAxesInfo;
		private bool _ReadAxesFilters;
		private bool _ReadAxes;
		private bool _ReadCellData;

		/// <summary>
		/// Tuples per axis, indexed by axis number. Only members with DimensionIndex 0 on an axis
		/// other than -1 are counted, so each tuple adds exactly one.
		/// </summary>
		protected internal int[] AxisTupleCount;
		protected internal List<AxisInfo> AxisInfos;
		protected internal List<MemberInfo> MemberInfos;
		protected internal List<CellInfo> CellInfos;

		/// <summary>
		/// Asks for all four parts: axis info, axis -1 members, axis members and cells.
		/// </summary>
		public Cellset()
			: this(true, true, true, true)
		{
		}

		public Cellset(bool readAxesInfo, bool readAxesFilters, bool readAxes, bool readCellData)
		{
			this._ReadAxesInfo = readAxesInfo;
			this._ReadAxesFilters = readAxesFilters;
			this._ReadAxes = readAxes;
			this._ReadCellData = readCellData;
		}

		/// <summary>
		/// Axis number from the latest OnAxesInfo call; OnBeforeAxes sizes AxisTupleCount to it
		/// plus one.
		/// </summary>
		private int maxAxis;

		#region Reader Replacement of Cellset Builder---

		/// <summary>
		/// Replays the stored lists through the handler's callbacks, skipping any part the handler
		/// does not ask for or whose list is null. OnBegin and OnEnd are called even when every
		/// part is skipped.
		/// </summary>
		public void ReadAll(QueryReaderHandler handler)
		{
			handler.OnBegin();

			if (handler.ReadAxesInfo && this.AxisInfos != null)
			{
				handler.OnBeforeAxesInfo();
				foreach (AxisInfo info in this.AxisInfos)
				{
					handler.OnAxesInfo(info.Axis, info.UniqueName, info.Properties);
				}
				handler.OnAfterAxesInfo();
			}

			if (handler.ReadAxes && this.MemberInfos != null)
			{
				handler.OnBeforeAxes();
				foreach (MemberInfo info in this.MemberInfos)
				{
					// Entries on axis -1 go through only if the handler also asks for
					// ReadAxesFilters; members on other axes go through whenever ReadAxes is set.
					if (info.Axis != -1 || handler.ReadAxesFilters)
					{
						handler.OnAxes(info.Axis, info.DimensionIndex, info.UniqueName, info.Caption, info.LevelName,
							info.LevelNumber, info.DisplayInfo, info.Properties);
					}
				}
				handler.OnAfterAxes();
			}

			if (handler.ReadCellData && this.CellInfos != null)
			{
				handler.OnBeforeCells();
				foreach (CellInfo info in this.CellInfos)
				{
					// Picks one OnCell overload per cell, tested in this order: error, text, bool,
					// then numeric. A cell with none of these set, such as one read back from XML
					// with only an index, reaches the numeric overload with a null value.
					if (info.ErrorNumber != 0 || info.ErrorDescription != null)
					{
						handler.OnCell(info.CellIndex, info.ErrorNumber, info.ErrorDescription, info.Properties);
					}
					else if (info.Text != null)
					{
						handler.OnCell(info.CellIndex, info.Text, info.Properties);
					}
					else if (info.Bool != null)
					{
						handler.OnCell(info.CellIndex, info.Bool, info.Properties);
					}
					else
					{
						handler.OnCell(info.CellIndex, info.Value, info.FormatString, info.Properties);
					}
				}
				handler.OnAfterCells();
			}

			handler.OnEnd();
		}

		public override bool ReadAxesInfo
		{
			get { return this._ReadAxesInfo; }
		}

		public override bool ReadAxesFilters
		{
			get { return this._ReadAxesFilters; }
		}

		public override bool ReadAxes
		{
			get { return this._ReadAxes; }
		}

		public override bool ReadCellData
		{
			get { return this._ReadCellData; }
		}

		/// <summary>
		/// Returns the count at the position given by ReportDefinition.Axis.GetAxisPosition, or 0
		/// past the end of the array. With counts [3, 5], position 1 gives 5 and position 2 gives
		/// 0. AxisTupleCount must already be set by OnBeforeAxes, ReadXml or a builder.
		/// </summary>
		public int GetAxisSize(ReportDefinition.Axes axis)
		{
			int position = ReportDefinition.Axis.GetAxisPosition(axis);
			if (position >= this.AxisTupleCount.Length)
			{
				return 0;
			}
			return this.AxisTupleCount[position];
		}

		public override void OnBeforeAxesInfo()
		{
			// Starts a new list and drops any earlier axis info; OnAxesInfo adds to this list.
			this.AxisInfos = new List<AxisInfo>();
		}

		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			this.maxAxis = Axis;

			this.AxisInfos.Add(new AxisInfo(Axis, UniqueName, Properties));
		}

		public override void OnBeforeAxes()
		{
			// Presized from the latest axis seen in OnAxesInfo; OnAxes still grows the array for a
			// higher axis. With no OnAxesInfo calls, maxAxis stays 0, so the array starts with one
			// slot.
			this.AxisTupleCount = new int[this.maxAxis + 1];

			this.MemberInfos = new List<MemberInfo>();
		}

		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			// Each tuple on a real axis has one member with DimensionIndex 0, so counting those
			// gives the tuples per axis. Example: members on axis 1 with indexes 0, 1, 0, 1 raise
			// AxisTupleCount[1] by 2, after growing the array if it had only one slot.
			if (Axis != -1 && DimensionIndex == 0)
			{
				if (Axis >= this.AxisTupleCount.Length)
				{
					Array.Resize(ref this.AxisTupleCount, Axis + 1);
				}
				this.AxisTupleCount[Axis]++;
			}

			this.MemberInfos.Add(new MemberInfo(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties));
		}

		public override void OnBeforeCells()
		{
			// Preallocates room for 512 cells; the list still grows past that.
			this.CellInfos = new List<CellInfo>(512);
		}

		/// <summary>
		/// Each OnCell overload stores one CellInfo of the matching kind, in arrival order.
		/// </summary>
		public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
		{
			this.CellInfos.Add(new CellInfo(CellIndex, Value, FormatString, Properties));
		}

		public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
		{
			this.CellInfos.Add(new CellInfo(CellIndex, Text, Properties));
		}

		public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
		{
			this.CellInfos.Add(new CellInfo(CellIndex, Value, Properties));
		}

		public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
		{
			this.CellInfos.Add(new CellInfo(CellIndex, ErrorNumber, ErrorDescription, Properties));
		}
		#endregion

		#region ISerialisableObject Members

		/// <summary>
		/// NotLogged keeps this text out of Destructurama's structured-log output; get and set go
		/// through the ISerialisableObject GetXml and SetXml helpers.
		/// </summary>
		[NotLogged]
		public string Xml
		{
			get
			{
				return ((ISerialisableObject)this).GetXml();
			}

			set
			{
				((ISerialisableObject)this).SetXml(value);
			}
		}

		public void LoadXml(string Path)
		{
			SerialisableObject.LoadXml((ISerialisableObject)this, Path);
		}

		public void SaveXml(string Path)
		{
			SerialisableObject.SaveXml((ISerialisableObject)this, Path);
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Expects the reader on the cellset start tag and leaves it on the node after the matching
		/// end tag. A field is set only when its child element appears, so on a fresh instance a
		/// missing ais, mis or cis leaves that list null. WriteXml omits empty lists, so they come
		/// back this way.
		/// </summary>
		public virtual void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "cellset")
			{
				throw new Exception("Unexpected Node");
			}

			// An empty cellset element has no end tag, so one Read consumes it.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			while (true)
			{
				// Each case must leave the reader on the next sibling or on the closing cellset
				// tag. That end tag has LocalName cellset and ends the loop. Other unknown nodes,
				// including those with an empty LocalName, are skipped.
				switch (reader.LocalName)
				{
					case "cellset":

						reader.Read();
						return;

					case "axmemcounts":

						List<int> atcs = new List<int>();

						// Each axmemcount child is parsed with int.Parse in document order, so
						// index n in AxisTupleCount again holds axis n.
						atcs.ReadXml(reader, "axmemcounts", "axmemcount", s => int.Parse(s));

						this.AxisTupleCount = atcs.ToArray();
						break;

					case "ais":

						// The list is replaced even for an empty ais element, which gives an empty
						// list rather than null.
						this.AxisInfos = new List<AxisInfo>();

						if (reader.IsEmptyElement)
						{
							reader.Read();
							break;
						}

						reader.Read();

						// AxisInfo.ReadXml leaves the reader after each ai element. The loop stops
						// at the first other node, expected to be the closing ais tag, which the
						// next Read consumes.
						while (reader.LocalName == "ai")
						{
							AxisInfo ai = new AxisInfo();
							ai.ReadXml(reader);
							this.AxisInfos.Add(ai);
						}

						reader.Read();
						break;

					case "mis":

						this.MemberInfos = new List<MemberInfo>();

						if (reader.IsEmptyElement)
						{
							reader.Read();
							break;
						}

						reader.Read();

						// Same pattern as ais: each MemberInfo.ReadXml consumes its own mi
						// element.
						while (reader.LocalName == "mi")
						{
							MemberInfo mi = new MemberInfo();
							mi.ReadXml(reader);
							this.MemberInfos.Add(mi);
						}

						reader.Read();
						break;

					case "cis":

						this.CellInfos = new List<CellInfo>();

						if (reader.IsEmptyElement)
						{
							reader.Read();
							break;
						}

						reader.Read();

						// Same pattern again: each CellInfo.ReadXml consumes its own ci element.
						while (reader.LocalName == "ci")
						{
							CellInfo ci = new CellInfo();
							ci.ReadXml(reader);
							this.CellInfos.Add(ci);
						}

						reader.Read();
						break;

					default:

						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Writes a single cellset element. Lists that are null or empty are left out, so on a
		/// fresh instance they read back as null.
		/// </summary>
		public virtual void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("cellset");

			if (this.AxisTupleCount != null)
			{
				this.AxisTupleCount.WriteXml(writer, "axmemcounts", "axmemcount", i => i.ToString(CultureInfo.InvariantCulture), false);
			}

			if (this.AxisInfos != null && this.AxisInfos.Count > 0)
			{
				writer.WriteStartElement("ais");
				foreach (AxisInfo ai in this.AxisInfos)
				{
					ai.WriteXml(writer);
				}
				writer.WriteEndElement();
			}

			if (this.MemberInfos != null && this.MemberInfos.Count > 0)
			{
				writer.WriteStartElement("mis");
				foreach (MemberInfo mi in this.MemberInfos)
				{
					mi.WriteXml(writer);
				}
				writer.WriteEndElement();
			}

			if (this.CellInfos != null && this.CellInfos.Count > 0)
			{
				writer.WriteStartElement("cis");
				foreach (CellInfo ci in this.CellInfos)
				{
					ci.WriteXml(writer);
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Orders cells by CellIndex alone; CellsetBuilder.AddOrUpdateCell uses it to binary-search
		/// a CellInfos list kept in that order.
		/// </summary>
		internal class CellOrdinalComparer : IComparer<CellInfo>
		{
			public static IComparer<CellInfo> Instance = new CellOrdinalComparer();

			public int Compare(CellInfo x, CellInfo y)
			{
				return x.CellIndex.CompareTo(y.CellIndex);
			}
		}
		#endregion

		/// <summary>
		/// One axis description: axis number, unique name and an optional list of property strings.
		/// Only Xml, ReadXml and WriteXml work; the file methods and GetSchema throw.
		/// </summary>
		[DebuggerDisplay("{UniqueName}")]
		public struct AxisInfo : ISerialisableObject
		{
			#region Constructor

			public AxisInfo(int axis, string uniqueName, List<string> properties)
				: this()
			{
				this.Axis = axis;
				this.UniqueName = uniqueName;
				this.Properties = properties;
			}

			#endregion

			#region Data Members

			public int Axis { get; private set; }
			public string UniqueName { get; private set; }
			public List<string> Properties { get; private set; }
			#endregion

			#region ISerialisableObject Members

			[NotLogged]
			public string Xml
			{
				get
				{
					return ((ISerialisableObject)this).GetXml();
				}

				set
				{
					((ISerialisableObject)this).SetXml(value);
				}
			}

			public void LoadXml(string Path)
			{
				throw new NotSupportedException();
			}

			public void SaveXml(string Path)
			{
				throw new NotSupportedException();
			}

			public XmlSchema GetSchema()
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Reads the a and un attributes and ignores any others, then reads an optional ps
			/// child. IsEmptyElement is captured first because it reports false once the reader
			/// sits on an attribute. A missing a attribute leaves Axis at 0.
			/// </summary>
			public void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "ai")
				{
					throw new Exception("Unexpected Node");
				}

				bool empty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{
						case "a":

							this.Axis = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "un":

							this.UniqueName = reader.Value;
							break;
					}
				}

				if (empty)
				{
					reader.Read();
					return;
				}

				// Calling Read while on the last attribute moves to the element's first child
				// node.
				reader.Read();

				while (true)
				{
					switch (reader.LocalName)
					{
						// Closing ai tag: consume it and stop.
						case "ai":
							reader.Read();
							return;

						case "ps":

							this.Properties = new List<string>();

							this.Properties.ReadXml(reader, "ps", "p");
							break;

						default:

							reader.Skip();
							break;
					}
				}
			}

			/// <summary>
			/// The a and un attributes are always written, but ps only when there are properties,
			/// so an empty list reads back as null.
			/// </summary>
			public void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("ai");
				writer.WriteAttributeString("a", this.Axis.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("un", this.UniqueName);

				if (this.Properties != null && this.Properties.Count > 0)
				{
					this.Properties.WriteXml(writer, "ps", "p", false);
				}

				writer.WriteEndElement();
			}
			#endregion
		}

		/// <summary>
		/// One member of an axis, or of axis -1, carrying its axis, dimension index, names, level
		/// data, display info and an optional PropertyCollection.
		/// </summary>
		[DebuggerDisplay("{UniqueName}")]
		public struct MemberInfo : ISerialisableObject
		{
			#region Constructor

			public MemberInfo(int axis, int dimensionIndex, string uniqueName, string caption, string levelName, int levelNumber, MemberDisplayInfo displayInfo, PropertyCollection properties)
				: this()
			{
				this.Axis = axis;
				this.DimensionIndex = dimensionIndex;
				this.UniqueName = uniqueName;
				this.Caption = caption;
				this.LevelName = levelName;
				this.LevelNumber = levelNumber;
				this.DisplayInfo = displayInfo;
				this.Properties = properties;
			}

			#endregion

			#region Data Members

			public int Axis { get; private set; }
			public int DimensionIndex { get; private set; }
			public string UniqueName { get; private set; }
			public string Caption { get; private set; }
			public string LevelName { get; private set; }
			public int LevelNumber { get; private set; }
			public MemberDisplayInfo DisplayInfo { get; private set; }
			public PropertyCollection Properties { get; private set; }
			#endregion

			#region ISerialisableObject Members

			[NotLogged]
			public string Xml
			{
				get
				{
					return ((ISerialisableObject)this).GetXml();
				}

				set
				{
					// Boxing copies the struct, so SetXml updates the boxed copy; assigning it
					// back to this carries the result into this instance.
					ISerialisableObject boxed = this;
					boxed.SetXml(value);
					this = (MemberInfo)boxed;
				}
			}

			public void LoadXml(string Path)
			{
				throw new NotSupportedException();
			}

			public void SaveXml(string Path)
			{
				throw new NotSupportedException();
			}

			public XmlSchema GetSchema()
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Attributes map as follows: a to Axis, d to DimensionIndex, un to UniqueName, cap to
			/// Caption, lun to LevelName, ln to LevelNumber and di to DisplayInfo, which is stored
			/// as the enum's int value. Unknown attribute names are ignored.
			/// </summary>
			public void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "mi")
				{
					throw new Exception("Unexpected Node");
				}

				bool empty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{
						case "a":

							this.Axis = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "d":

							this.DimensionIndex = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "un":

							this.UniqueName = reader.Value;
							break;

						case "cap":

							this.Caption = reader.Value;
							break;

						case "lun":

							this.LevelName = reader.Value;
							break;

						case "ln":

							this.LevelNumber = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "di":

							this.DisplayInfo = (MemberDisplayInfo)int.Parse(reader.Value, CultureInfo.InvariantCulture);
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
						case "mi":
							reader.Read();
							return;

						case "ps":

							this.Properties = new PropertyCollection();
							reader.Read();

							// Each p element is expected to be self-closing, as WriteXml writes
							// it, so one Read moves to the next p or to the closing ps tag; the
							// Read after the loop consumes that tag. The os string is turned back
							// into an object using the type string in ot.
							while (reader.LocalName == "p")
							{
								string key = reader.GetAttribute("k");
								string value = reader.GetAttribute("v");
								string objt = reader.GetAttribute("ot");
								object obj = reader.GetAttribute("os").GetObject(objt);

								this.Properties.Add(key, value, obj);
								reader.Read();
							}

							reader.Read();
							break;

						default:

							reader.Skip();
							break;
					}
				}
			}

			/// <summary>
			/// Every attribute is written every time. Each property stores its key and string
			/// value, plus the type and string form of its object value from GetObjectString.
			/// </summary>
			public void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("mi");
				writer.WriteAttributeString("a", this.Axis.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("d", this.DimensionIndex.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("un", this.UniqueName);
				writer.WriteAttributeString("cap", this.Caption);
				writer.WriteAttributeString("lun", this.LevelName);
				writer.WriteAttributeString("ln", this.LevelNumber.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("di", ((int)this.DisplayInfo).ToString(CultureInfo.InvariantCulture));

				if (this.Properties != null && this.Properties.Count > 0)
				{
					writer.WriteStartElement("ps");

					foreach (KeyValuePair<string, string> kv in this.Properties)
					{
						string key = kv.Key;
						string value = kv.Value;
						string objt;
						string os = this.Properties.GetValue(key).GetObjectString(out objt);

						writer.WriteStartElement("p");
						writer.WriteAttributeString("k", key);
						writer.WriteAttributeString("v", value);
						writer.WriteAttributeString("ot", objt);
						writer.WriteAttributeString("os", os);
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
			#endregion
		}

		/// <summary>
		/// One cell result holding one kind of content: a number with an optional format string,
		/// text, a boolean, or an error. Each constructor sets its own kind and clears the rest.
		/// </summary>
		[DebuggerDisplay("{CellIndex} - {Value}")]
		public struct CellInfo : ISerialisableObject
		{
			#region Constructor

			public CellInfo(int cellIndex, double? value, string formatString, OrderedDictionary<string, string> properties)
				: this()
			{
				this.CellIndex = cellIndex;
				this.Value = value;
				this.FormatString = formatString;
				this.Text = null;
				this.Bool = null;
				this.ErrorNumber = 0;
				this.ErrorDescription = null;
				this.Properties = properties;
			}

			public CellInfo(int cellIndex, bool? bln, OrderedDictionary<string, string> properties)
				: this()
			{
				this.CellIndex = cellIndex;
				this.Value = null;
				this.FormatString = null;
				this.Text = null;
				this.Bool = bln;
				this.ErrorNumber = 0;
				this.ErrorDescription = null;
				this.Properties = properties;
			}

			public CellInfo(int cellIndex, string text, OrderedDictionary<string, string> properties)
				: this()
			{
				this.CellIndex = cellIndex;
				this.Value = null;
				this.FormatString = null;
				this.Text = text;
				this.Bool = null;
				this.ErrorNumber = 0;
				this.ErrorDescription = null;
				this.Properties = properties;
			}

			public CellInfo(int cellIndex, long errorNumber, string errorDescription, OrderedDictionary<string, string> properties)
				: this()
			{
				this.CellIndex = cellIndex;
				this.Value = null;
				this.FormatString = null;
				this.Text = null;
				this.Bool = null;
				this.ErrorNumber = errorNumber;
				this.ErrorDescription = errorDescription;
				this.Properties = properties;
			}

			#endregion

			#region Data Members

			public int CellIndex { get; private set; }
			public double? Value { get; private set; }
			public string FormatString { get; private set; }
			public string Text { get; private set; }
			public bool? Bool { get; private set; }
			public long ErrorNumber { get; private set; }
			public string ErrorDescription { get; private set; }
			public OrderedDictionary<string, string> Properties { get; private set; }
			#endregion

			#region ISerialisableObject Members

			[NotLogged]
			public string Xml
			{
				get
				{
					return ((ISerialisableObject)this).GetXml();
				}

				set
				{
					((ISerialisableObject)this).SetXml(value);
				}
			}

			public void LoadXml(string Path)
			{
				throw new NotSupportedException();
			}

			public void SaveXml(string Path)
			{
				throw new NotSupportedException();
			}

			public XmlSchema GetSchema()
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Attributes map as follows: i to CellIndex, en to ErrorNumber, ed to
			/// ErrorDescription, t to Text, v to Value, b to Bool and f to FormatString. Numbers
			/// are parsed with the invariant culture, and b accepts True or False as WriteXml
			/// writes them.
			/// </summary>
			public void ReadXml(XmlReader reader)
			{
				if (reader.LocalName != "ci")
				{
					throw new Exception("Unexpected Node");
				}

				bool empty = reader.IsEmptyElement;

				while (reader.MoveToNextAttribute())
				{
					switch (reader.Name)
					{
						case "i":

							this.CellIndex = int.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "en":

							this.ErrorNumber = long.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "ed":

							this.ErrorDescription = reader.Value;
							break;

						case "t":

							this.Text = reader.Value;
							break;

						case "v":

							this.Value = double.Parse(reader.Value, CultureInfo.InvariantCulture);
							break;

						case "b":

							this.Bool = bool.Parse(reader.Value);
							break;

						case "f":

							this.FormatString = reader.Value;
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
						case "ci":
							reader.Read();
							return;

						case "ps":

							this.Properties = new OrderedDictionary<string, string>();
							reader.Read();

							// The p elements are self-closing, so one Read per property; the Read
							// after the loop consumes the closing ps tag.
							while (reader.LocalName == "p")
							{
								string key = reader.GetAttribute("k");
								string value = reader.GetAttribute("v");

								this.Properties.Add(key, value);
								reader.Read();
							}

							reader.Read();
							break;

						default:

							reader.Skip();
							break;
					}
				}
			}

			public void WriteXml(XmlWriter writer)
			{
				writer.WriteStartElement("ci");
				writer.WriteAttributeString("i", this.CellIndex.ToString(CultureInfo.InvariantCulture));

				// Only one kind is written, chosen in this order: error, text, number, then bool.
				// Because each constructor sets a single kind, this matches ReadAll's choice even
				// though ReadAll tests bool before number. A numeric cell with a null Value writes
				// only i.
				if (this.ErrorNumber != 0 || this.ErrorDescription != null)
				{
					writer.WriteAttributeString("en", this.ErrorNumber.ToString(CultureInfo.InvariantCulture));
					writer.WriteAttributeString("ed", this.ErrorDescription);
				}
				else if (this.Text != null)
				{
					writer.WriteAttributeString("t", this.Text);
				}
				else if (this.Value != null)
				{
					writer.WriteAttributeString("v", this.Value.Value.ToString(CultureInfo.InvariantCulture));

					if (this.FormatString != null)
					{
						writer.WriteAttributeString("f", this.FormatString);
					}
				}
				else if (this.Bool != null)
				{
					writer.WriteAttributeString("b", this.Bool.ToString());
				}

				if (this.Properties != null && this.Properties.Count > 0)
				{
					writer.WriteStartElement("ps");

					foreach (KeyValuePair<string, string> kv in this.Properties)
					{
						string key = kv.Key;
						string value = kv.Value;

						writer.WriteStartElement("p");
						writer.WriteAttributeString("k", key);
						writer.WriteAttributeString("v", value);
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
			#endregion
		}
	}
}
