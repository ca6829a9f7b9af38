/*
 * Streams an XMLA rowset response. ReadAll finds the inline schema, turns each element definition
 * of the row type into a RowsetColumn, then walks the row elements and converts each cell into a
 * double, DateTime, bool or string before passing it to the handler. The handler must be set
 * before ReadAll, and its ReadHeaders and ReadData flags decide which callbacks fire; the schema
 * is parsed in either case because ReadCell looks up each cell's column by element name. Row
 * numbers are counted here from zero and passed with every cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.AnalysisServices
{
	public class RowsetXmlReader : ReaderBase
	{
		/// <summary>
		/// Columns in schema order; OnAllNullRow walks them by position.
		/// </summary>
		List<RowsetColumn> m_Fields;
		/// <summary>
		/// Maps each element name to the same column object held in m_Fields, so both collections
		/// are filled together.
		/// </summary>
		Dictionary<string, RowsetColumnWithXsdType> m_FieldPositions;
		protected RowsetReaderHandler m_handler;


		/// <summary>
		/// Captions are prettified by default, and string parsing stays off as the base constructor
		/// sets it.
		/// </summary>
		public RowsetXmlReader(System.Globalization.CultureInfo currentCulture,	System.Xml.XmlReader reader) : base(currentCulture, reader)
		{
			OnBeforeRowset();
            PrettifyFieldCaptions = true;
		}
		protected void OnBeforeRowset()
		{
			m_Fields = new List<RowsetColumn>();
			m_FieldPositions = new Dictionary<string, RowsetColumnWithXsdType>();
		}
		public RowsetReaderHandler Handler
		{
			set { m_handler = value; }
			get { return m_handler; }
		}
        /// <summary>
        /// Should we remove any SQL [ ] and remove dimension entities in field captions to make them look nicer in reports
        /// Some downstream functions relies on this (eg in labelling SpreadOnKey instruction) so we leave it on by default
        /// </summary>
        public bool PrettifyFieldCaptions { get; set; }

		/// <summary>
		/// The order matters: the reader must reach the schema's first xsd:complexType before
		/// ReadHeaders, and ReadHeaders leaves the reader inside the schema, from which the scan
		/// below searches forward for the first row.
		/// </summary>
		public virtual void ReadAll()
		{
            using (SerialisationCulture.BeginSerialisation()) //Ensure that parsing follows US numbering conventions not depending on current culture
            {
                _xmlreader.MoveToContent();

                // Without an inline schema there are no columns, so reading stops here with an
                // exception.
                if (!_xmlreader.ReadToFollowing("xsd:complexType"))
                {
                    throw new Exception("Could not find xsd:complexType");
                }

                if (m_handler.ReadHeaders)
                {
                    m_handler.OnBeforeHeaders();
                    ReadHeaders();
                    m_handler.OnAfterHeaders();
                }
                else
                {
                    ReadHeaders();
                }

                if (m_handler.ReadData)
                {
                    // Find Row element
                    bool foundrow = false;
                    // Reaching root before any row means the rowset has no rows. An Exception
                    // element becomes a DataException that carries the Error description when one
                    // is found, or a fixed message otherwise.
                    while (_xmlreader.Read())
                    {
                        if (_xmlreader.Name == "row")
                        {
                            foundrow = true;
                            break;
                        }
                        else if (_xmlreader.Name == "root")
                        {
                            foundrow = false;
                            break;
                        }
                        else if (_xmlreader.Name == "Exception")
                        {
                            TryReadError(out var message);
                            if (string.IsNullOrEmpty(message))
                            {
                                message = "Error in Rowset";
                            }
                            throw new DataException(message);
                        }
                    }

                    // OnBeforeData and OnAfterData fire even for an empty rowset, so handlers can
                    // set up and finish in them unconditionally.
                    m_handler.OnBeforeData();
                    if (foundrow)
                    {
                        ReadData();
                    }
                    m_handler.OnAfterData();
                }
            }// Return culture
		}

		/// <summary>
		/// Check for AS connection message contain exceptions.
		/// </summary>
		void TryReadError(out string message)
		{
			// Scans forward to the next Error element and returns its Description attribute, or
			// null if the document ends first.
			while(_xmlreader.Read())
			{
				if (_xmlreader.Name == "Error")
				{
					message = _xmlreader.GetAttribute("Description");
					return;
				}
			}
			message = null;
		}
		private void ReadHeaders()
		{
			// Expects the reader on an xsd:complexType, searches forward for the one named row,
			// then reads each xsd:element in its sequence as a column until the next
			// xsd:complexType node.
			if (_xmlreader.Name != "xsd:complexType")
				throw new Exception("Invalid position");

			// Find first row def
			bool foundrow = false;
			do
			{
				if (_xmlreader.NodeType == XmlNodeType.Element && _xmlreader.Name == "xsd:complexType")
				{
					if (_xmlreader.GetAttribute("name") == "row")
					{
						foundrow = true;
						break;
					}
				}
			}while(_xmlreader.Read());

			if (!foundrow) throw new Exception ("Could not find xsd:complexType for row");

			// Column indexes follow schema order and are the column positions handlers receive.
			int index = 0;
			// Process sequence
			while (_xmlreader.Read())
			{
				// Found element
				switch(_xmlreader.Name)
				{
					case "xsd:complexType":
						return;
					case "xsd:element":
						// Read before the attributes are visited, while the reader is still on the
						// element node.
						bool Empty = _xmlreader.IsEmptyElement;
						string SqlFieldName = null;
						string FieldName = null;
						string xsdType = null;
						bool isComplex = false;	// had child elements
						while (_xmlreader.MoveToNextAttribute())
						{
							switch(_xmlreader.Name)
							{
								case "sql:field":
									SqlFieldName = _xmlreader.Value;
									break;
								case "name":
									FieldName = _xmlreader.Value;
									break;
								case "type":
									xsdType = _xmlreader.Value;
									break;
							}
						
						}
						// A non-empty definition is read until the next node named xsd:element,
						// either its end tag or a following element. An xsd:complexType met on the
						// way marks the column as complex, and ReadCell passes the cells of such
						// columns on as raw inner XML.
						if (!Empty)
						{
							bool continueLoop=true;
							while(continueLoop && _xmlreader.Read())
							{
								switch(_xmlreader.Name)
								{
									case "xsd:element":
										continueLoop=false;
										break;
									case "xsd:complexType":
										isComplex=true;
										break;
								}
							}
						}

                        // Keeps the text inside the last bracket pair and drops a leading $, so
                        // [Measures_].[$Amount_x0020_Date] becomes Amount_x0020_Date. The regex
                        // then replaces each _xHHHH_ escape with its character, which gives
                        // "Amount Date". A caption that comes out as MEMBER_CAPTION is set back to
                        // the full sql:field name.
                        string caption = SqlFieldName;
                        if (PrettifyFieldCaptions)
                        {

                            if (caption.Contains("[") && caption.EndsWith("]"))
                            { // eg. [Dim_x0020_Date], or [Measures_].[$Amount_x0020_Date]
                                int n = caption.LastIndexOf('[');
                                caption = SqlFieldName.Substring(n + 1, SqlFieldName.Length - n - 2);
                                if (caption.StartsWith("$"))
                                {
                                    caption = caption.Substring(1);
                                }
                            }
                            caption = System.Text.RegularExpressions.Regex.Replace(caption,
                                 "_x([0-9A-Fa-f]+)_",
                                 match =>
                                 {
                                     // A run of hex digits too long for an int fails this parse,
                                     // and the escape is left unchanged.
                                     if (int.TryParse(match.Groups[1].Value,
                                         System.Globalization.NumberStyles.AllowHexSpecifier,
                                         System.Globalization.CultureInfo.InvariantCulture, out var charnum))
                                     {
                                         return ((char)charnum).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                     }
                                     return match.Value;
                                 }
                                 );
                            if (caption == "MEMBER_CAPTION") caption = SqlFieldName; // fallback position
                        }

                        // With TryParseStrings the guessing column type is used, so ReadCell can
                        // report through GuessDataType which kind of value each string cell held.
                        RowsetColumn col = TryParseStrings
                            ? new RowsetColumnWithXsdDataTypeGuess(index, SqlFieldName, caption, xsdType, isComplex)
                            : new RowsetColumnWithXsdType(index, SqlFieldName, caption, xsdType, isComplex);
						if (m_handler.ReadHeaders)
						{
							m_handler.OnHeader(col);
						}
						m_Fields.Add(col);
						// Dictionary.Add throws when two definitions share a name; cells are found
						// by this element name, not by sql:field.
						m_FieldPositions.Add(FieldName, (RowsetColumnWithXsdType) col);
						index++;
						break;
				}
			}
		}

		private void ReadData()
		{
			// Walks from the first row to root and tracks whether the reader is between a row's
			// start and end tags. An empty row element sends nulls for every column, a row end tag
			// moves the counter on, and elements outside a row are skipped whole. Cells missing
			// from a row are simply not reported.
			if (_xmlreader.Name != "row")
				throw new Exception("Invalid position");

			bool InData = false;
			int row = 0;
			do
			{
				if (_xmlreader.Name == "row")
				{
					if (_xmlreader.NodeType == XmlNodeType.Element && _xmlreader.IsEmptyElement)
					{
						OnAllNullRow(row);
						++row;
					}
					else if (_xmlreader.NodeType == XmlNodeType.EndElement)
					{
						InData = false;
						++row;
					}
					else
					{
						InData = true;
					}
					_xmlreader.Read();
				}
				else
				{
					if (InData)
					{
						ReadCell(row);
					}
					else
					{
						_xmlreader.Skip();
					}
				}
			}while(_xmlreader.Name != "root");
		}




		private void ReadCell(int Row)
		{
			// Picks how to read one cell. Complex columns and xmlDocument cells pass their inner
			// XML as a string, an xsi:type on the cell overrides the column type, and otherwise
			// the column's DataType selects a typed helper. Every branch consumes the element, so
			// ReadData continues from the next node.
			RowsetColumnWithXsdType colinfo = m_FieldPositions[_xmlreader.LocalName];

			string xsitype = null;
			if (_xmlreader.HasAttributes)
			{
				// Stops at the first xsi:type found; MoveToElement is needed because reading
				// content from an attribute node would fail.
				while (xsitype == null && _xmlreader.MoveToNextAttribute())
				{
					if (_xmlreader.Name == "xsi:type")
					{
						xsitype = _xmlreader.Value;
					}
				}
				_xmlreader.MoveToElement(); // Back to node
			}

			// An empty complex cell falls through and is read below as an ordinary null value.
			if ((xsitype ?? colinfo.XsdType) == "xmlDocument" || colinfo.IsComplex)
			{
				if (!_xmlreader.IsEmptyElement)
				{
					string samxml = _xmlreader.ReadInnerXml();
					OnData(colinfo.Index, Row, samxml, null, null, null);
					return;
				}
				// Fall through for null
			}

			string strVal;
			double? num;
			DateTime? datetime;
			bool? bln;

			if (xsitype != null)
			{
				// For example, xsi:type xsd:double with text 3.5 gives num 3.5, while a type that
				// ParseElementContent does not list keeps the text.
				ReadElementContent(xsitype, out strVal, out num, out datetime, out bln);
				OnData(colinfo.Index, Row, strVal, num, datetime, bln);
				return;
			}

			switch (colinfo.DataType)
			{
				case DataTypes.Numeric:
					datetime = null; bln = null;
					// Text that fails to parse, such as "N/A" or "NaN", is still passed on as a
					// string in a numeric column.
					TryReadElementContentAsNumber(out strVal, out num); //AS nearly always sends number data as a string
					OnData(colinfo.Index, Row, strVal, num, datetime, bln);
					return;

				case DataTypes.DateTime:
                    num = null; bln = null;
					TryReadElementContentAsDateTime(out strVal, out datetime);
					OnData(colinfo.Index, Row, strVal, num, datetime, bln);
					return;

				case DataTypes.Boolean:
                    num = null; datetime = null;
					TryReadElementContentAsBoolean(out strVal, out bln);
					OnData(colinfo.Index, Row, strVal, num, datetime, bln);
					return;

				case DataTypes.String:
				default:
                    // Each string cell is parsed by guessing, and the kind that succeeded is
                    // reported to the column; an empty cell reports nothing.
                    if (TryParseStrings)
                    {
                        ReadElementContentAsAny(out strVal, out num, out datetime, out bln); //AS nearly always sends number data as a string
                        var colreader=(RowsetColumnWithXsdDataTypeGuess)colinfo;
                        if (num != null)
                        {
                            colreader.GuessDataType(DataTypes.Numeric);
                        }
                        else if (datetime != null)
                        {
                            colreader.GuessDataType(DataTypes.DateTime);
                        }
                        else if (bln != null)
                        {
                            colreader.GuessDataType(DataTypes.Boolean);
                        }
                        else if (strVal != null)
                        {
                            colreader.GuessDataType(DataTypes.String);
                        }
                    }
                    else
                    {
                        // Without parsing, an empty cell becomes an empty string instead of null.
                        strVal = ReadElementContentAsString() ?? "";
                        num = null; datetime = null; bln = null;
                    }
					OnData(colinfo.Index, Row, strVal, num, datetime, bln);
					return;
			}
		}

		/// <summary>
		/// This should respond with the most relevant data type.  If the caller has previously received a number for a column,
		/// it should be a number, so pass it as such;
		/// </summary>
		private void OnData(int col, int row, string s, double?dbl, DateTime? dt, bool? b)
		{
			// Checks number, then date, then boolean, and falls back to the string overload, so a
			// null string still reaches the handler as a string cell.
			if (dbl != null)
			{
				m_handler.OnData(col, row, dbl);
			}
			else if (dt != null)
			{
				m_handler.OnData(col, row, dt);
			}
			else if (b != null)
			{
				m_handler.OnData(col, row, b);
			}
			else
			{
				m_handler.OnData(col, row, s);
			}
		}

		private void OnAllNullRow(int Row)
		{
			// Sends a null of each column's own type so every position in the row is reported, and
			// the overload is chosen from the column's DataType.
			for (int c = 0; c < m_Fields.Count; c++)
			{
				switch (m_Fields[c].DataType)
				{
					case DataTypes.Numeric:
						m_handler.OnData(c, Row, (double?)null);
						break;
					case DataTypes.DateTime:
						m_handler.OnData(c, Row, (DateTime?)null);
						break;
					case DataTypes.Boolean:
						m_handler.OnData(c, Row, (bool?)null);
						break;
					default:
						m_handler.OnData(c, Row, (string)null);
						break;
				}
			}
		}
	}
}
