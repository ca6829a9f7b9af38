/*
 * Provides the specialised parameter types, the parameter collection and a permission map, all
 * serialised as XML. CellParameter ties a parameter to a worksheet cell that Initialize resolves
 * against a loaded workbook. GridDimensionParameter carries a grid guid and a hierarchy name. Both
 * wrap the base "parameter" element as a child and call base.ReadXml when they reach it.
 * ParameterCollection reads a "parameters" element, creating a type for each child element name,
 * and can also be built from a flat JSON object. PermissionCollection stores an allowed or denied
 * state per enum key, where a missing key means Unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class CellParameter : Parameter, IRangeContainer
	{
		/// <summary>
		/// CellReference, Sheet, Row and Column are set only from XML attributes and are used only
		/// in Initialize, as alternative ways to locate the cell. WriteXml never writes them back.
		/// </summary>
		internal string CellReference;
		private string Sheet;
		private int Row;
		private int Column;
		RangeContainer _rngcontainer;


		public CellParameter()
		{
			_rngcontainer = new RangeContainer();
		}
		public CellParameter(string Name, Range cell) : base(Name)
		{
			_rngcontainer = new RangeContainer();
			this.Range = cell;
		}
		public CellParameter(string Name, Range cell, string hierarchyUniqueName, int connectionId) : base(Name)
		{
			_rngcontainer = new RangeContainer();
			this.Range = cell;
			this.HierarchyUniqueName = hierarchyUniqueName;
			this.ConnectionId = connectionId;
		}

		public Range Range { get { return _rngcontainer.Range; } set { _rngcontainer.Range = value; } }
		public bool RangeIsOK { get { return _rngcontainer.RangeIsOK; } }

		public string Address { get { return _rngcontainer.Address; } }
		public string WorksheetName { get { return _rngcontainer.WorksheetName; } }
		public string RangeName { get { return _rngcontainer.RangeName; } }
		public Model.Name.Scopes RangeNameScope { get { return _rngcontainer.RangeNameScope; } }

		public bool IsNamedRange { get; set; }
		public string HierarchyUniqueName { get; set; }
		public int ConnectionId { get; set; }
		public string Mask { get; set; }


		/// <summary>
		/// Lookup priority is the container's Address through GetRangeWhileLoading, then the sheet
		/// name with row and column, then CellReference evaluated on the first worksheet. If none
		/// is set, Range is cleared.
		/// </summary>
		internal override void Initialize(Workbook book)
		{
			if (!String.IsNullOrEmpty(Address))
				this.Range = book.GetRangeWhileLoading(this);
			else if (!String.IsNullOrEmpty(Sheet))
				this.Range = book.Worksheets[Sheet].Cells[this.Row, this.Column];
			else if (!String.IsNullOrEmpty(CellReference))
				this.Range = book.Worksheets[0].EvaluateRange(CellReference);
			else
				this.Range = null;
		}

		/// <summary>
		/// A "range" child fills the range container, and a "parameter" child fills the inherited
		/// name and values. The loop ends at the closing "cellparameter" node.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "cellparameter") { throw new Exception("Unexpected Node"); }


			bool bIsEmptyElement = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "cellref":
						CellReference = reader.Value;
						break;
					case "sheet":
						Sheet = reader.Value;
						break;
					case "row":
						// Convert.ToInt32 throws on text that is not an integer, which aborts the
						// whole read.
						Row = Convert.ToInt32(reader.Value);
						break;
					case "column":
						Column = Convert.ToInt32(reader.Value);
						break;
					case "mask":
						Mask = reader.Value;
						break;
					case "connectionid":
						ConnectionId = Convert.ToInt32(reader.Value);
						break;
					case "hierarchyuniquename":
						HierarchyUniqueName = reader.Value;
						break;
				}
			}

			if (bIsEmptyElement) { reader.Read(); return; }

			reader.Read();
			for (; ; )
			{
				switch (reader.LocalName)
				{
					case "cellparameter":
						reader.Read();
						return;
					case "range":
						_rngcontainer.ReadXml(reader);
						break;
					case "parameter":
						base.ReadXml(reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		/// <summary>
		/// Nothing is written when Range is null, so such a parameter is dropped from the saved
		/// XML. connectionid is written only together with a hierarchy name, and the range only
		/// when it is valid.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			if (this.Range == null) { return; }

			writer.WriteStartElement("cellparameter");

			if (!string.IsNullOrEmpty(this.Mask)) { writer.WriteAttributeString("mask", this.Mask); }
			if (!string.IsNullOrEmpty(this.HierarchyUniqueName)) 
			{ 
				writer.WriteAttributeString("connectionid", this.ConnectionId.ToString());
				writer.WriteAttributeString("hierarchyuniquename", this.HierarchyUniqueName);
			}

			if (this.Range != null && this.Range.IsValid)
				_rngcontainer.WriteXml(writer);

			base.WriteXml(writer);


			writer.WriteEndElement();
		}
	}

	public class GridDimensionParameter : Parameter
	{
		internal GridDimensionParameter() { }

		public GridDimensionParameter(Guid Guid, string Hierarchy)
		{
			this.Guid = Guid;
			this.Hierarchy = Hierarchy;
		}

		public Guid Guid { get; set; }
		public string Hierarchy { get; set; }



		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "griddimensionparameter") { throw new Exception("Unexpected Node"); }

			bool bIsEmptyElement = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "guid":
						// A malformed guid string makes the Guid constructor throw a
						// FormatException.
						Guid = new Guid(reader.Value);
						break;
					case "hierarchy":
						Hierarchy = reader.Value;
						break;
				}
			}

			if (bIsEmptyElement) { reader.Read(); return; }

			reader.Read();
			for (; ; )
			{
				switch (reader.LocalName)
				{
					case "griddimensionparameter":
						reader.Read();
						return;
					case "parameter":
						base.ReadXml(reader);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("griddimensionparameter");

			writer.WriteAttributeString("guid", Guid.ToString());
			writer.WriteAttributeString("hierarchy", Hierarchy);

			base.WriteXml(writer);


			writer.WriteEndElement();
		}
	}

	public class ParameterCollection : List<Parameter>, ISerialisableObject, System.Xml.Serialization.IXmlSerializable, Extensions.IWorkbookParameterCollection
	{
		/// <summary>
		/// These factories let a derived collection substitute its own subclasses when reading XML.
		/// </summary>
		protected virtual CellParameter CreateCellParameter() { return new CellParameter(); }
		protected virtual GridDimensionParameter CreateGridDimensionParameter() { return new GridDimensionParameter(); }

		/// <summary>
		/// Call this after reading, so every CellParameter gets its Range.
		/// </summary>
		public void Initialize(Workbook book) { this.ForEach(param => param.Initialize(book)); }

		/// <summary>
		/// The lookup ignores case using the current culture. With duplicate names the first match
		/// wins, and an unknown name gives null.
		/// </summary>
		public Parameter this[string Name] { get { return this.FirstOrDefault(p => String.Equals(p.Name, Name, StringComparison.CurrentCultureIgnoreCase)); } }

		public string Xml
		{
			get { return this.GetXml(); }
			set { this.SetXml(value); }
		}

		public void LoadXml(string Path) { SerialisableObject.LoadXml(this, Path); }
		public void SaveXml(string Path) { SerialisableObject.SaveXml(this, Path); }

		public System.Xml.Schema.XmlSchema GetSchema() { return null; }
		/// <summary>
		/// The collection is cleared first, so a read replaces the contents instead of appending.
		/// Child elements with other names are handed to ReadUnknownElement.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			this.Clear();

			if (reader.LocalName != "parameters") { throw new Exception("Unexpected Node"); }

			if (reader.IsEmptyElement) { reader.Read(); return; }

			reader.Read();
			for (; ; )
			{
				switch (reader.LocalName)
				{
					case "parameters":
						reader.Read();
						return;
					case "parameter":
						Parameter oParameter = new Parameter();
						oParameter.ReadXml(reader);
						Add(oParameter);
						break;
					case "cellparameter":
						CellParameter oCellParameter = CreateCellParameter();
						oCellParameter.ReadXml(reader);
						Add(oCellParameter);
						break;
					case "griddimensionparameter":
						GridDimensionParameter oGridParameter = CreateGridDimensionParameter();
						oGridParameter.ReadXml(reader);
						Add(oGridParameter);
						break;
					default:
						this.ReadUnknownElement(reader);
						break;
				}
			}
		}


		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("parameters");
			foreach (Parameter oParam in this) { oParam.WriteXml(writer); }
			writer.WriteEndElement();
		}

		Extensions.IWorkbookParameter Extensions.IWorkbookParameterCollection.this[int Index] { get { return this[Index]; } }
		Extensions.IWorkbookParameter Extensions.IWorkbookParameterCollection.this[string Name] { get { return this[Name]; } }

		/// <summary>
		/// Each key of the JSON object becomes a parameter name. Array values keep only scalar
		/// items, so nested arrays or objects inside them are dropped. A scalar becomes a
		/// one-element array. Any other token is stored as the token itself. For example,
		/// {"A":[1,2],"B":"x"} gives A with {1,2} (as Int64, per Json.NET) and B with {"x"}.
		/// </summary>
		public static ParameterCollection FromJson(string str)
		{
			Dictionary<string, object> values = JsonConvert.DeserializeObject<Dictionary<string, object>>(str);
			ParameterCollection base_result = new ParameterCollection();

			foreach (var keyvalue in values)
			{
				JArray array = keyvalue.Value as JArray;

				object[] newValue;
				if (array != null)
					newValue = array.OfType<JValue>().Select(t => t.Value).ToArray();
				else if (keyvalue.Value as JValue != null)
					newValue = new object[] { (keyvalue.Value as JValue).Value };
				else
					newValue = new object[] { keyvalue.Value };

				Parameter parameter = new Parameter(keyvalue.Key);
				parameter.Values = newValue;
				base_result.Add(parameter);
			}
			return base_result;

		}
	}

	public class PermissionCollection<T> : Xml.Serialization.SerialisableObject, IEnumerable<KeyValuePair<T, PermissionAllowed>> where T : struct
	{
		readonly Dictionary<T, PermissionAllowed> m_Permissions;

		public PermissionCollection()
		{
			this.m_Permissions = new Dictionary<T, PermissionAllowed>();
			this.m_IsAllowed = new PermissionAllowedAccessor(this.m_Permissions);
		}

		/// <summary>
		/// The accessor shares the collection's dictionary instance, so changes made through
		/// IsAllowed are seen by enumeration and by WriteXml.
		/// </summary>
		public class PermissionAllowedAccessor
		{
			readonly Dictionary<T, PermissionAllowed> m_Permissions;

			internal PermissionAllowedAccessor(Dictionary<T, PermissionAllowed> Permissions)
			{
				this.m_Permissions = Permissions;
			}

			public PermissionAllowed this[T Permission]
			{
				get
				{
					if (this.m_Permissions.TryGetValue(Permission, out PermissionAllowed value)) { return value; }
					return PermissionAllowed.Unset;
				}

				// Assigning Unset removes the key instead of storing it, which keeps Unset and
				// absence equivalent.
				set
				{
					if (value == Model.PermissionAllowed.Unset)
						this.m_Permissions.Remove(Permission);
					else
						this.m_Permissions[Permission] = value;
				}
			}

			public void Clear()
			{
				this.m_Permissions.Clear();
			}
		}

		readonly PermissionAllowedAccessor m_IsAllowed;

		public PermissionAllowedAccessor IsAllowed { get { return this.m_IsAllowed; } }

		/// <summary>
		/// Allowed gives true and Denied gives false. Unset, or any other value, falls back to
		/// allowedByDefault. The one-argument overload below passes true.
		/// </summary>
		public bool IsPermissionAllowed(T permissionRequested, bool allowedByDefault)
		{
			switch (this.IsAllowed[permissionRequested])
			{
				case PermissionAllowed.Allowed: return true;
				case PermissionAllowed.Denied: return false;
				case PermissionAllowed.Unset:
				default:
					return allowedByDefault;
			}
		}
		public bool IsPermissionAllowed(T permissionRequested)
		{
			return this.IsPermissionAllowed(permissionRequested, true);
		}

		public void Clear() { this.IsAllowed.Clear(); }


		/// <summary>
		/// An empty map writes no element at all, and Unset entries are skipped. Each entry stores
		/// the key's ToString text and the state's integer value.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			if (this.m_Permissions.Count <= 0) { return; }

			writer.WriteStartElement("permissions");

			foreach (KeyValuePair<T, PermissionAllowed> oKVPair in this.m_Permissions)
			{
				if (oKVPair.Value == PermissionAllowed.Unset) { continue; }

				writer.WriteStartElement("permission");
				writer.WriteAttributeString("name", oKVPair.Key.ToString());
				writer.WriteAttributeString("value", ((int)oKVPair.Value).ToString());
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Existing entries are cleared before reading. Any exception from parsing a name or value,
		/// or from adding a duplicate key, is swallowed, and that entry is skipped.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			this.m_Permissions.Clear();


			if (reader.LocalName != "permissions") { throw new Exception("Unexpected Node"); }

			if (reader.IsEmptyElement) { reader.Read(); return; }

			reader.Read();
			for (; ; )
			{
				switch (reader.LocalName)
				{
					case "permissions":
						reader.Read();
						return;
					case "permission":
					{
							string strName = reader.GetAttribute("name");
							string strValue = reader.GetAttribute("value");
							try { this.m_Permissions.Add(Enum.ParseEnum<T>(strName, true), (PermissionAllowed)System.Convert.ToInt32(strValue)); } catch { }
							reader.Read();
							break;
					}
					default:
						reader.Skip();
						break;
				}
			}
		}

		public IEnumerator<KeyValuePair<T, PermissionAllowed>> GetEnumerator() { return this.m_Permissions.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return this.GetEnumerator(); }
	}
}
