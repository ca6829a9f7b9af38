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
		/// Returns the RefreshInfo element of the named query table on the named sheet, or null if
		/// no match is found.
		/// </summary>
		public XmlElement GetRefreshInfoNode(XmlDocument doc, string sheetName, string queryTableName, XmlNamespaceManager NsMgr)
		{
			foreach (XmlElement nodeSheet in doc.DocumentElement.SelectNodes("./ss:Worksheet", NsMgr))
			{
				// Both name comparisons are binary, so they are case-sensitive.
				if (Operators.CompareString(nodeSheet.Attributes["ss:Name"].Value, sheetName, false) == 0)
				{
					var nodes = nodeSheet.SelectNodes("./x:QueryTable", NsMgr);
					foreach (XmlElement node in nodes)
					{
						if (Operators.CompareString(node.SelectSingleNode("x:Name", NsMgr).InnerText, queryTableName, false) == 0)
						{
							// May still be null when the matching query table has no RefreshInfo
							// child.
							return (XmlElement)node.SelectSingleNode("x:RefreshInfo", NsMgr);
						}
					}
				}
			}
			// Second pass: underscores in the name are turned into spaces and the search is
			// repeated, e.g. "My_Query" is tried as "My Query".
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
		/// Returns the defined name for the range with any "Sheet!" prefix removed, or an empty
		/// string when no name covers it exactly.
		/// </summary>
		private string GetNamedRangeNameByRange(Microsoft.Office.Interop.Excel.Range rng)
		{
			Microsoft.Office.Interop.Excel.Name defn = GetNamedRangeByRange(rng);
			string name = "";
			if (defn != null)
			{
				string[] words = Strings.Split(defn.NameLocal, "!", -1, (Microsoft.VisualBasic.CompareMethod.Binary));
				// With a sheet-scoped name such as "Sheet1!Total", the split yields two parts and
				// the part after "!" is used.
				if (Information.UBound(words, 1) > 0)
					name = words[1];
				else
					name = defn.NameLocal;
			}
			return name;
		}

		/// <summary>
		/// Only names on the range's own worksheet are searched; the first one with the same
		/// top-left cell and the same row and column counts wins.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Name GetNamedRangeByRange(Microsoft.Office.Interop.Excel.Range rng)
		{
			foreach (Microsoft.Office.Interop.Excel.Name name in rng.Worksheet.Names)
			{
				Microsoft.Office.Interop.Excel.Range nameRng = name.RefersToRange;
				if ((rng.Column == nameRng.Column) & (rng.Row == nameRng.Row) & (rng.Columns.Count == nameRng.Columns.Count) & (rng.Rows.Count == nameRng.Rows.Count))
					return name;
			}
			return null;
		}

	}
}
