/*
 * Wraps a spreadsheet range so that it can be saved and reloaded. While a live Range is attached,
 * the address, sheet, name and scope all come from it. An invalid range reports "#REF!", null, or
 * workbook scope. With no Range attached, as after ReadXml or SetAddress, the stored strings are
 * returned instead. Assigning Range clears the stored values, and ReadXml fills only the stored
 * fields; it never attaches a Range.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Resources;
using Spreadsheet = TalmeVio.Model;

namespace TalmeVio.Model
{
	public class RangeContainer : TalmeVio.Xml.Serialization.SerialisableObject, IRangeContainer
	{
		private Spreadsheet.Range _range = null;

		protected string _address = null;
		protected string _worksheetName = null;
		protected string _rangeName = null;
		protected Spreadsheet.Name.Scopes _rangeNameScope = Spreadsheet.Name.Scopes.Workbook;

		public RangeContainer()
		{

		}

		#region IRangeContainer
		/// <summary>
		/// Get / Set the Range base Object
		/// </summary>
		public Spreadsheet.Range Range
		{
			get
			{
				return _range;
			}
			set
			{
				// Stored values are cleared so that assigning null afterwards yields nulls, not
				// stale text from an earlier read.
				_address = null;
				_worksheetName = null;
				_rangeName = null;
				_rangeNameScope = Spreadsheet.Name.Scopes.Workbook;
				_range = value;
			}
		}

		/// <summary>
		/// Returns whether the underlying range is valid.
		/// </summary>
		public bool RangeIsOK
		{
			get
			{
				// Checking validity may throw; any exception counts as not valid.
				try
				{
					return (_range != null && _range.IsValid);
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Returns the range address
		/// </summary>
		public string Address
		{
			get
			{
				if (_range != null)
				{
					if (_range.IsValid)
					{
						return _range.GetAddress(_range.RowAbsolute, _range.ColumnAbsolute, _range.SheetNameInAddress);
					}
					else
					{
						return "#REF!";
					}
				}
				return _address;
			}
		}

		/// <summary>
		/// Returns the Sheet name
		/// </summary>
		public string WorksheetName
		{
			get
			{
				if (_range != null)
				{
					if (_range.IsValid)
					{
						return _range.Worksheet.Name;
					}
					else
					{
						return null;
					}
				}
				return _worksheetName;
			}
		}

		/// <summary>
		/// Get the Range name (may be null)
		/// </summary>
		public string RangeName
		{
			get
			{
				if (_range != null)
				{
					if (_range.IsValid)
					{
						return _range.Name;
					}
					else
					{
						return null;
					}
				}
				return _rangeName;
			}
		}

		/// <summary>
		/// Get the Range name scope
		/// </summary>
		public Spreadsheet.Name.Scopes RangeNameScope
		{
			get
			{
				if (_range != null)
				{
					if (_range.IsValid)
					{
						return _range.NameScope;
					}
					else
					{
						return Spreadsheet.Name.Scopes.Workbook;
					}
				}
				return _rangeNameScope;
			}
		}

		internal void SetAddress(string addr)
		{
			_address = addr;
		}

		internal void SetWorksheetName(string ws)
		{
			_worksheetName = ws;
		}

		#endregion

		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("range");
			writer.WriteAttributeString("address", Address);
			writer.WriteAttributeString("worksheet", WorksheetName);
			// The name and scope are written only when a name exists. Otherwise a reload keeps the
			// default workbook scope.
			if (!string.IsNullOrEmpty(RangeName))
			{
				writer.WriteAttributeString("rangename", RangeName);
				// The scope is saved as its integer value, and ReadXml casts it back with
				// int.Parse.
				writer.WriteAttributeString("rangenamescope", ((int)RangeNameScope).ToString()); 
			}
			writer.WriteEndElement();
		}

		public override void ReadXml(System.Xml.XmlReader reader)
		{
			// Expects the reader positioned on the range element. WriteXml writes it with
			// attributes only, so after the attributes one Read steps past the whole element.
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "address":
						_address = reader.Value;
						break;
					case "worksheet":
						_worksheetName = reader.Value;
						break;
					case "rangename":
						_rangeName = reader.Value;
						break;
					case "rangenamescope":
						// A non-numeric scope makes int.Parse throw.
						_rangeNameScope = (Spreadsheet.Name.Scopes)int.Parse(reader.Value);
						break;
					default:
						break;
				}
			}
			reader.Read(); //End of Range Node
		}
	}
}
