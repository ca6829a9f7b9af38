/*
 * Rebuilds the list of recently opened reports from up to five numbered cookie pairs, each holding
 * an access time and a path. Paths whose mapped file is absent are dropped unless their format is
 * SQLWorkbook or SQLAnalyticsbook. The remaining entries are sorted by access time, loaded through
 * one Repository and returned as Files stamped with that time. Entries that raise
 * UnauthorizedAccessException or load as null are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using TalmeVio.Web.Repository;
using System.Data.SqlClient;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Site.Repository
{
	public static class RecentReports
	{
		#region Constants

		/// <summary>
		/// Number of cookie slots read, indexed 0 to 4.
		/// </summary>
		private const int RecentReportCount = 5;

		#endregion

		public static File[] GetRecentReports(HttpContext context)
		{
			var repository = new TalmeVio.Web.Repository.Repository();
			var recentReports = new List<RecentReport>();

			for (int recentReportIndex = 0; recentReportIndex < RecentReports.RecentReportCount; recentReportIndex++)
			{
				if (context.Request.Cookies.AllKeys.Contains("recrepdt" + recentReportIndex))
				{
					string lastAccessTime = context.Request.Cookies["recrepdt" + recentReportIndex].Value;
					string path = context.Request.Cookies["recreppath" + recentReportIndex].Value;

					// The path cookie holds the path URL-encoded, so decoding must come before
					// format detection and mapping.
					path = HttpUtility.UrlDecode(path);
					bool fileMustExistOnDisk = TalmeVio.Model.PublishedFiles.FileFormat.GetFileFormat(path) is TalmeVio.Model.PublishedFiles.FileFormats.SQLWorkbook or TalmeVio.Model.PublishedFiles.FileFormats.SQLAnalyticsbook ? false : true;

					try
					{
						string mappedFilePath = repository.MapPath(path);
                        // Workbook-style formats skip the disk check; all other formats need the
                        // mapped file to exist.
                        if (fileMustExistOnDisk && fileMustExistOnDisk && System.IO.File.Exists(mappedFilePath) || (!fileMustExistOnDisk))
						{
							var recentReport = new RecentReport();							
							recentReport.Path = path;
							recentReport.LastAccessed = Convert.ToInt64(lastAccessTime);
							recentReports.Add(recentReport);
						}
					}
					catch (UnauthorizedAccessException) { }
				}
			}

			// CompareTo orders by LastAccessed ascending, so the oldest access comes first.
			recentReports.Sort();

			var reportList = new List<File>();

			foreach (RecentReport recentReport in recentReports)
			{
				try
				{
					var report = repository.LoadReport(recentReport.Path);

					if (report != null)
					{
						// LastAccessed holds the cookie's millisecond count, which is turned into
						// a date here.
						report.LastAccessed = JavaScript.MillisecondsToDate(recentReport.LastAccessed);
						reportList.Add(report);
					}
				}
				catch (UnauthorizedAccessException) { }
			}
			return reportList.ToArray();
		}

		private class RecentReport : IComparable<RecentReport>
		{
			#region Properties

			public string Path { get; set; }

			public long LastAccessed { get; set; }

			private bool CheckFileExistsOnDisk { get; set; }
			#endregion

			#region IComparable<RecentReport> Interface

			public int CompareTo(RecentReport other)
			{
				return LastAccessed.CompareTo(other.LastAccessed);
			}

			#endregion
		}
	}
}
