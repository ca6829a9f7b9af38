using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Lists the file formats relevant to TalmeVio
	/// </summary>
	public enum FileFormats
	{
		/// <summary>
		/// Contains none of the reporting elements
		/// </summary>
		None,
		/// <summary>
		/// A Workbook, .xml file
		/// </summary>
		Workbook,
		/// <summary>
		/// A Url, .url file
		/// </summary>
		Url,
		/// <summary>
		/// A Connection, .xl3connection file
		/// </summary>
		Connection,
		/// <summary>
		/// A Grid, .xl3grid file
		/// </summary>
		Grid,
		/// <summary>
		/// A ReportingServices link, .rslink file
		/// </summary>
		ReportingServicesLink,
		/// <summary>
		/// A SqlQuery question, .sqlquery file
		/// </summary>
		SqlQuery,
		/// <summary>
		/// A Table, .xl3table file
		/// </summary>
		Table,
		/// <summary>
		/// An Analyticsbook, .xl3ab file
		/// </summary>
		Analyticsbook,
		/// <summary>
		/// A PowerPivot connection, .xl3ppconnection file
		/// </summary>
		PowerPivotConnection,
		/// <summary>
		/// Zipped workbook
		/// </summary>
		WorkbookZip,
		/// <summary>
		/// Zipped analyticsbook
		/// </summary>
		AnalyticsbookZip,
		/// <summary>
		/// Workbook stored in SQL
		/// </summary>
		SQLWorkbook,
		/// <summary>
		/// Analyticsbook stored in SQL
		/// </summary>
		SQLAnalyticsbook,
		/// <summary>
		/// SharePoint link
		/// </summary>
		SharepointLink,
		/// <summary>
		/// Excel Presentation template
		/// </summary>
		PowerpointTemplate,
		/// <summary>
		/// Lordanor workbook zip.
		/// </summary>
		LordanorWorkbookZip,
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown,
		JsonV7Template,
		JFF,
		Dorrilia
	}

	/// <summary>
	/// Allows the conversion of strings to file extensions and vice versa, and also knows about the TalmeVio .NET types, and their equivalent file extensions
	/// </summary>
	public static class FileFormat
	{
		/// <summary>
		/// Returns whether this file is a report or not
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public static bool IsReport(string FileName)
		{
			// Connections, grids, SQL queries, tables, PowerPivot connections and PowerPoint
			// templates are not counted as reports.
			switch (GetFileFormat(FileName))
			{
				case FileFormats.Workbook:
				case FileFormats.Url:
				case FileFormats.ReportingServicesLink:
				case FileFormats.Analyticsbook:
				case FileFormats.WorkbookZip:
				case FileFormats.AnalyticsbookZip:
				case FileFormats.SQLWorkbook:
				case FileFormats.SQLAnalyticsbook:
				case FileFormats.SharepointLink:
				case FileFormats.LordanorWorkbookZip:
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Takes a file name and returns the TalmeVio file type that it's referring to
		/// </summary>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public static FileFormats GetFileFormat(string FileName)
		{
			// For example, "Book.XL3AB" gives ".XL3AB", which becomes "xl3ab" and then
			// Analyticsbook.
			string ext = Path.GetExtension(FileName);

			//remove leading dot
			if (!String.IsNullOrEmpty(ext))
				ext = ext.Substring(1).ToLower();
			else
				ext = FileName;

			switch (ext)
			{
				case "xml":
					return FileFormats.Workbook;
				case "url":
					return FileFormats.Url;
				case "xl3connection":
					return FileFormats.Connection;
				case "xl3grid":
					return FileFormats.Grid;
				case "rslink":
					return FileFormats.ReportingServicesLink;
				case "sqlquery":
					return FileFormats.SqlQuery;
				case "xl3table":
					return FileFormats.Table;
				case "xl3ab":
					return FileFormats.Analyticsbook;
				case "xl3ppconnection":
					return FileFormats.PowerPivotConnection;
				case "xl3fluz":
					return FileFormats.LordanorWorkbookZip;
                case "xl3wbz":  
					return FileFormats.WorkbookZip;
				case "xl3abz":
					return FileFormats.AnalyticsbookZip;
				case "wbsql":
					return FileFormats.SQLWorkbook;
				case "absql":
					return FileFormats.SQLAnalyticsbook;
				case "xl3lnk":
					return FileFormats.SharepointLink;
				case "pptx":
					return FileFormats.PowerpointTemplate;
				// This case is reached only when FileName is empty, so an empty name gives None
				// and not Unknown.
				case "":
					return FileFormats.None;
			}

			// Extensions not listed above give Unknown. Passing Unknown to GetFileExtension
			// throws.
			return FileFormats.Unknown;
		}

		/// <summary>
		/// Takes a file format and returns the extension for the file
		/// </summary>
		/// <param name="Format"></param>
		/// <returns></returns>
		public static string GetFileExtension(FileFormats Format)
		{
			// This mapping must stay the inverse of the one in GetFileFormat, because
			// ConvertFileExtensionsToSharePoint round-trips through both.
			switch (Format)
			{
				case FileFormats.Workbook:
					return "xml";
				case FileFormats.Url:
					return "url";
				case FileFormats.Connection:
					return "xl3connection";
				case FileFormats.Grid:
					return "xl3grid";
				case FileFormats.ReportingServicesLink:
					return "rslink";
				case FileFormats.SqlQuery:
					return "sqlquery";
				case FileFormats.Table:
					return "xl3table";
				case FileFormats.Analyticsbook:
					return "xl3ab";
				case FileFormats.PowerPivotConnection:
					return "xl3ppconnection";
				case FileFormats.WorkbookZip:
					return "xl3wbz";
				case FileFormats.AnalyticsbookZip:
					return "xl3abz";
				case FileFormats.SQLAnalyticsbook:
					return "absql";
				case FileFormats.SQLWorkbook:
					return "wbsql";
				case FileFormats.SharepointLink:
					return "xl3lnk";
				case FileFormats.PowerpointTemplate:
					return "pptx";
                case FileFormats.LordanorWorkbookZip:
                    return "xl3fluz";
				case FileFormats.None:
					return "";
			}

			// Unknown has no extension, so it ends up here.
			throw new Exception("Unknown file type.");
		}

		/// <summary>
		/// Sharepoint restricts the file name extensions that can be used to store on the server, we do a
		/// conversion to suit, for workbooks and analyticsbooks
		/// </summary>
		/// <param name="formats"></param>
		/// <returns></returns>
		public static FileFormats[] ConvertFileFormatsToSharePoint(IEnumerable<FileFormats> formats)
		{
			List<FileFormats> converted = new List<FileFormats>();

			foreach (FileFormats format in formats)
			{
				// Only Workbook and Analyticsbook are swapped for their zip forms. Every other
				// format passes through, and the output keeps the input's order and length.
				switch (format)
				{
					case FileFormats.Workbook:
						converted.Add(FileFormats.WorkbookZip);
						break;
					case FileFormats.Analyticsbook:
						converted.Add(FileFormats.AnalyticsbookZip);
						break;
					default:
						converted.Add(format);
						break;
				}
			}

			return converted.ToArray();
		}

		/// <summary>
		/// Converts a set of file extensions to their Sharepoint counterparts - this specifically converts
		/// xml to xl3wbz, xl3ab to xl3abz, others remain the same.
		/// </summary>
		/// <param name="extensions"></param>
		/// <returns></returns>
		public static string[] ConvertFileExtensionsToSharePoint(IEnumerable<string> extensions)
		{
			// For example, {"xml", "xl3grid"} becomes {"xl3wbz", "xl3grid"}. An unrecognized
			// extension becomes Unknown and then throws.
			return (from fmt in ConvertFileFormatsToSharePoint(from ext in extensions select GetFileFormat(ext))
					select GetFileExtension(fmt)).ToArray();
		}
	}
}
