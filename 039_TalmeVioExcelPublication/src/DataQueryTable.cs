/*
 * Carries Excel query table settings into the publisher's XML. addQueryTablesNode walks each
 * sheet's free-standing query tables and those behind query-backed Excel tables, and writes one
 * QueryTable element per table under that sheet's Querytables element. Each element gets the
 * table's parameters, a name for its result range found through GetNamedRangeNameByRange, and the
 * RefreshInfo node that GetRefreshInfoNode finds in a saved XML spreadsheet. FixExcelTables turns
 * non-query Excel tables into plain ranges.
 */
using System;
using System.Xml;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TalmeVio.Excel.Publication
{
	public class DataQueryTable
	{
		public DataQueryTable()
		{
		}

		/// <summary>
		/// Matches the sheet by ss:Name and then the query table by x:Name, both case-sensitive,
		/// and returns that table's x:RefreshInfo child; the first name match returns even when it
		/// has no RefreshInfo, which gives null.
		/// </summary>
		public XmlElement GetRefreshInfoNode(XmlDocument doc, string sheetName, string queryTableName, XmlNamespaceManager NsMgr)
		{
			foreach (XmlElement nodeSheet in doc.DocumentElement.SelectNodes("./ss:Worksheet", NsMgr))
			{
				if (Operators.CompareString(nodeSheet.Attributes["ss:Name"].Value, sheetName, false) == 0)
				{
					var nodes = nodeSheet.SelectNodes("./x:QueryTable", NsMgr);
					foreach (XmlElement node in nodes)
					{
						if (Operators.CompareString(node.SelectSingleNode("x:Name", NsMgr).InnerText, queryTableName, false) == 0)
						{
							return (XmlElement)node.SelectSingleNode("x:RefreshInfo", NsMgr);
						}
					}
				}
			}
			// This second pass runs only when the first found no matching name; it retries with
			// every underscore turned into a space, so "Sales_Query_1" is also looked up as "Sales
			// Query 1".
			queryTableName = Strings.Replace(queryTableName, "_", " ", 1, -1, (Microsoft.VisualBasic.CompareMethod.Binary));
			foreach (XmlElement nodeSheet in doc.DocumentElement.SelectNodes("./ss:Worksheet", NsMgr))
			{
				if (Operators.CompareString(nodeSheet.Attributes["ss:Name"].Value, sheetName, false) == 0)
				{
					var nodes = nodeSheet.SelectNodes("./x:QueryTable", NsMgr);
					foreach (XmlElement node in nodes)
					{
						if (Operators.CompareString(node.SelectSingleNode("x:Name", NsMgr).InnerText, queryTableName, false) == 0)
						{
							return (XmlElement)node.SelectSingleNode("x:RefreshInfo", NsMgr);
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Turns the book's Excel tables that fetch no data into plain ranges (their cells and formats stay), since
		/// the XML spreadsheet the publisher reads cell styles from keeps no tables; tables that fetch data stay.
		/// </summary>
		public void FixExcelTables(Microsoft.Office.Interop.Excel.Workbook wb)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
			{
				// Tables are collected first and unlisted afterwards, so the ListObjects
				// collection is not changed while it is being enumerated.
				var plain = new System.Collections.Generic.List<dynamic>();
				foreach (dynamic table in (System.Collections.IEnumerable)((dynamic)ws).ListObjects)
				{
					// SourceType 3 is xlSrcQuery
					if (Convert.ToInt32(table.SourceType) != 3)
						plain.Add(table);
				}
				foreach (dynamic table in plain)
					table.Unlist();
			}
		}

		/// <summary>
		/// Writes each sheet's Excel query tables ("Querytables" list of QueryTable elements): connection, command,
		/// result placing and options, parameters, and the refresh settings from the saved XML spreadsheet.
		/// </summary>
		public void addQueryTablesNode(Microsoft.Office.Interop.Excel.Workbook wb, TalmeVio.Model.Workbook xl3wb, XmlDocument doc, XmlElement root,
			System.Collections.Generic.Dictionary<string, XmlElement> dictSheetNameToElement, XmlDocument xmlXLSaveDoc, XmlNamespaceManager ns)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
			{
				// A sheet with no element in the dictionary gets no query table output.
				if (!dictSheetNameToElement.TryGetValue(ws.Name, out XmlElement sheetNode))
					continue;
				// The list element is created only when the first table is written, so a sheet
				// without query tables gets no empty Querytables element.
				XmlElement list = null;
				// Each entry pairs a QueryTable with whether it belongs to an Excel table; that
				// flag is written as the WorksheetConnection attribute.
				var tables = new System.Collections.Generic.List<Tuple<dynamic, bool>>();
				foreach (dynamic qt in (System.Collections.IEnumerable)((dynamic)ws).QueryTables)
					tables.Add(Tuple.Create(qt, false));
				foreach (dynamic table in (System.Collections.IEnumerable)((dynamic)ws).ListObjects)
				{
					if (Convert.ToInt32(table.SourceType) == 3)
						tables.Add(Tuple.Create((dynamic)table.QueryTable, true));
				}
				foreach (var t in tables)
				{
					dynamic qt = t.Item1;
					XmlElement el = doc.CreateElement("QueryTable");
					Microsoft.Office.Interop.Excel.Range result = qt.ResultRange;
					string name = Convert.ToString(qt.Name);
					el.SetAttribute("name", name);
					el.SetAttribute("Connection", Convert.ToString(qt.Connection));
					el.SetAttribute("CommandText", Convert.ToString(qt.CommandText));
					// bool.ToString writes "True" or "False"; QueryType and RefreshStyle are
					// written as their integer values.
					el.SetAttribute("FieldNames", Convert.ToBoolean(qt.FieldNames).ToString());
					el.SetAttribute("QueryType", Convert.ToInt32(qt.QueryType).ToString());
					el.SetAttribute("RefreshStyle", Convert.ToInt32(qt.RefreshStyle).ToString());
					el.SetAttribute("RefreshOnFileOpen", Convert.ToBoolean(qt.RefreshOnFileOpen).ToString());
					el.SetAttribute("ResultRangeColumn", result.Column.ToString());
					el.SetAttribute("ResultRangeRow", result.Row.ToString());
					el.SetAttribute("ResultRangeColumns", result.Columns.Count.ToString());
					el.SetAttribute("ResultRangeRows", result.Rows.Count.ToString());
					el.SetAttribute("AdjustColumnWidth", Convert.ToBoolean(qt.AdjustColumnWidth).ToString());
					el.SetAttribute("RowNumbers", Convert.ToBoolean(qt.RowNumbers).ToString());
					el.SetAttribute("FillAdjacentFormulas", Convert.ToBoolean(qt.FillAdjacentFormulas).ToString());
					el.SetAttribute("PreserveFormatting", Convert.ToBoolean(qt.PreserveFormatting).ToString());
					el.SetAttribute("WorksheetConnection", t.Item2.ToString());
					// ResultRangeName is added only when a name on the sheet covers exactly the
					// result range; an empty string means no such name.
					string rangeName = GetNamedRangeNameByRange(result);
					if (rangeName.Length > 0)
						el.SetAttribute("ResultRangeName", rangeName);
					XmlElement parameters = doc.CreateElement("Parameters");
					// Parameters are read inside a try. Any failure keeps the parameters written
					// so far, possibly none, and the Parameters element is appended either way.
					try
					{
						foreach (dynamic p in (System.Collections.IEnumerable)qt.Parameters)
						{
							XmlElement pe = doc.CreateElement("Parameter");
							pe.SetAttribute("Name", Convert.ToString(p.Name));
							pe.SetAttribute("DataType", Convert.ToInt32(p.DataType).ToString());
							pe.SetAttribute("Type", Convert.ToInt32(p.Type).ToString());
							pe.SetAttribute("PromptString", Convert.ToString(p.PromptString));
							pe.SetAttribute("RefreshOnChange", Convert.ToBoolean(p.RefreshOnChange).ToString());
							// xlRange (2) parameters read a cell; the others hold a value
							if (Convert.ToInt32(p.Type) == 2)
								pe.SetAttribute("SourceRange", Convert.ToString(((Microsoft.Office.Interop.Excel.Range)p.SourceRange).get_Address(true, true, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, true, Type.Missing)));
							else
								pe.SetAttribute("Value", Convert.ToString(p.Value));
							parameters.AppendChild(pe);
						}
					}
					catch
					{
						// not a parameter query
					}
					el.AppendChild(parameters);
					// Without a saved XML spreadsheet no refresh settings are added; a found node
					// belongs to another document, so ImportNode deep-copies it into doc.
					XmlElement refreshInfo = xmlXLSaveDoc == null ? null : GetRefreshInfoNode(xmlXLSaveDoc, ws.Name, name, ns);
					if (refreshInfo != null)
						el.AppendChild(doc.ImportNode(refreshInfo, true));
					if (list == null)
					{
						list = doc.CreateElement("Querytables");
						sheetNode.AppendChild(list);
					}
					list.AppendChild(el);
				}
			}
		}

		/// <summary>
		/// Strips a sheet prefix from the matching name's NameLocal: "Sheet1!Result" splits into
		/// two parts and gives "Result"; a name without "!" is kept whole; with no matching name
		/// the result is an empty string.
		/// </summary>
		private string GetNamedRangeNameByRange(Microsoft.Office.Interop.Excel.Range rng)
		{
			Microsoft.Office.Interop.Excel.Name defn = GetNamedRangeByRange(rng);
			string name = "";
			if (defn != null)
			{
				string[] words = Strings.Split(defn.NameLocal, "!", -1, (Microsoft.VisualBasic.CompareMethod.Binary));
				if (Information.UBound(words, 1) > 0)
					name = words[1];
				else
					name = defn.NameLocal;
			}
			return name;
		}

		/// <summary>
		/// Returns the first name in the range's sheet's Names whose range has the same top-left
		/// row and column and the same row and column counts; names whose RefersToRange throws a
		/// COMException are skipped.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Name GetNamedRangeByRange(Microsoft.Office.Interop.Excel.Range rng)
		{
			foreach (Microsoft.Office.Interop.Excel.Name name in rng.Worksheet.Names)
			{
				Microsoft.Office.Interop.Excel.Range nameRng;
				try
				{
					nameRng = name.RefersToRange;
				}
				catch (System.Runtime.InteropServices.COMException)
				{
					continue;
				}
				// Ranges are matched by position and size, not by identity: a name over $B$2:$D$10
				// matches a result range that starts at B2 and has 9 rows and 3 columns.
				if ((rng.Column == nameRng.Column) & (rng.Row == nameRng.Row) & (rng.Columns.Count == nameRng.Columns.Count) & (rng.Rows.Count == nameRng.Rows.Count))
					return name;
			}
			return null;
		}

	}
}
