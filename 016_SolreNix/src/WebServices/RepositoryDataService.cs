/*
 * Publishes repository usage statistics as a read-only WCF Data Service. Each WebGet operation
 * parses its start and end strings with GetDate and asks the data source's Repository for a
 * DataTable over that range in the given dateFormat. It copies each row into a flat class and
 * returns the list as IQueryable, so query options can apply to it. The classes after the service
 * are those row types, and DataServiceKey names the property that identifies each entity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Services;
using System.Data.Services.Common;
using System.Linq;
using System.ServiceModel.Web;
using TalmeVio.Web.Repository;


namespace SolreNix.WebServices
{
	public class RepositoryDataService : DataService<RepositoryData>
	{
		// This method is called only once to initialize service-wide policies.
		public static void InitializeService(DataServiceConfiguration config)
		{
			// Every entity set and service operation is readable and none is writable; the
			// protocol is capped at version 2.
			config.SetEntitySetAccessRule("*", EntitySetRights.AllRead);
			config.DataServiceBehavior.MaxProtocolVersion = DataServiceProtocolVersion.V2;

			// Service operation::
			config.SetServiceOperationAccessRule("*", ServiceOperationRights.AllRead);
		}

		/// <summary>
		/// A numeric string is read as an OLE Automation day count, so "1.5" means a day and twelve
		/// hours after that epoch, and a bare year like "2020" is taken as a day count rather than
		/// a year. Other text goes to DateTime.TryParse under the current culture. Unparseable
		/// text, or a number outside the range that FromOADate accepts, gives DateTime.MinValue.
		/// </summary>
		DateTime GetDate(string startDate)
		{
			DateTime retval = DateTime.MinValue;
		
			try
			{
				double res;
				if (Double.TryParse(startDate, out res))
				{
					return DateTime.FromOADate(res);
				}
				else
				{
					DateTime t;
					if (DateTime.TryParse(startDate, out t))
					{
						return t;
					}
				}
			}
			catch
			{
			}

			return retval;
		}

		[WebGet]
		public IQueryable<UserCount> GetUserCountHistory(string startDate, string endDate, string dateFormat)
		{
			List<UserCount> results = new List<UserCount>();
			DateTime sDate = GetDate(startDate);
			DateTime eDate = GetDate(endDate);

			// Each row must hold cDate and a boxed Int32 nCount; the cast to int throws on DBNull
			// or on any other numeric type.
			var dt = CurrentDataSource.Repository.GetUserCountHistory(sDate, eDate, dateFormat);
			foreach (DataRow dr in dt.Rows)
			{
				UserCount userCount = new UserCount();
				userCount.Date = dr["cDate"].ToString();
				userCount.Count = (int)dr["nCount"];
				results.Add(userCount);
			}

			return results.AsQueryable<UserCount>();	
		}

		[WebGet]
		public IQueryable<ReportView> GetReportViewHistory(string startDate, string endDate, string dateFormat)
		{
			DateTime sDate = GetDate(startDate);
			DateTime eDate = GetDate(endDate);

			// Run times pass through GetDoubleFromSQL and the three dates through GetDateFromSQL,
			// so NULL values there become 0 and DateTime.MinValue; the int columns have no such
			// guard.
			var dt = CurrentDataSource.Repository.GetReportViewHistory(sDate, eDate, dateFormat);
			List<ReportView> list = new List<ReportView>();
			foreach (DataRow row in dt.Rows)
			{
				ReportView reportView = new ReportView();
				reportView.ReportId = (int)row["nReportID"];
				reportView.Path = row["cPath"].ToString();
				reportView.Name = row["cName"].ToString();
				reportView.AccessCount = (int)row["nCount"];
				reportView.AverageRunTime = GetDoubleFromSQL(row["nAverageTime"]);
				reportView.TotalRunTime = GetDoubleFromSQL(row["nTotalTime"]);
				reportView.Date = row["cDate"].ToString();
				reportView.DatePublished = GetDateFromSQL(row["dtFirstPublished"]);
				reportView.DateUpdated = GetDateFromSQL(row["dtLastUpdated"]);
				reportView.DateLastRun = GetDateFromSQL(row["dtLastViewed"]);
				reportView.VersionCount = (int)row["ReportVersionCount"];
				reportView.IsDeleted = row["cDeleted"].ToString();
				list.Add(reportView);
			}
			return list.AsQueryable<ReportView>();	
		}

		private DateTime GetDateFromSQL(object val)
		{
			// Any value that is not a boxed DateTime, DBNull included, becomes DateTime.MinValue.
			if (val is DateTime)
			{
				return (DateTime)val;
			}
			return DateTime.MinValue;
		}

		[WebGet]
		public IQueryable<UserReportView> GetUserReportViewHistory(string startDate, string endDate, string dateFormat)
		{
			DateTime sDate = GetDate(startDate);
			DateTime eDate = GetDate(endDate);
			// One row per user, keyed by UserID, with the same run-time handling as report views.
			var dt = CurrentDataSource.Repository.GetUserReportViewHistory(sDate, eDate, dateFormat);
			List<UserReportView> list = new List<UserReportView>();
			foreach (DataRow row in dt.Rows)
			{
				UserReportView userReportView = new UserReportView();
				userReportView.UserID = (int)row["nUserID"];
				userReportView.UserName = row["cDisplayName"].ToString();
				userReportView.AccessCount = (int)row["nCount"];
				userReportView.AverageRunTime = GetDoubleFromSQL(row["nAverageTime"]);
				userReportView.TotalRunTime = GetDoubleFromSQL(row["nTotalTime"]);
				userReportView.Date = row["cDate"].ToString();
				userReportView.LoginCount = (int)row["nLoginCount"];
				userReportView.PublishCount = (int)row["nPublishCount"];
				list.Add(userReportView);
			}
			return list.AsQueryable<UserReportView>();	
		}

		[WebGet]
		public IQueryable<ReportCount> GetReportDataHistory(string startDate, string endDate, string dateFormat)
		{
			DateTime sDate = GetDate(startDate);
			DateTime eDate = GetDate(endDate);
			var dt = CurrentDataSource.Repository.GetReportDataHistory(sDate, eDate, dateFormat);
			List<ReportCount> list = new List<ReportCount>();
			foreach (DataRow row in dt.Rows)
			{
				ReportCount reportCount = new ReportCount();
				reportCount.Date = row["cDate"].ToString();
				reportCount.Loaded = (int)row["nLoadedCount"];
				reportCount.Published = (int)row["nPublishedCount"];
				reportCount.Refreshed = (int)row["nRefreshCount"];
				// Derived rather than read from the table: 5 loads and 3 refreshes give 8 views.
				reportCount.TotalViewed = reportCount.Loaded + reportCount.Refreshed;
				reportCount.Updated = (int)row["nUpdatedCount"];
				reportCount.Deleted = (int)row["nDeletedCount"];
				reportCount.AverageRunTime = GetDoubleFromSQL(row["nAverageTime"]);
				reportCount.TotalReports = (int)row["nTotalReports"];
				reportCount.Unused = (int)row["nUnusedReports"];
				list.Add(reportCount);
			}
			return list.AsQueryable<ReportCount>();	
		}

		/// <summary>
		/// Accepts a boxed double or decimal; anything else, including DBNull or an integer, gives
		/// 0.
		/// </summary>
		private double GetDoubleFromSQL(object val)
		{
			if (val is double)
			{
				return (double)val;
			}
			else if (val is decimal)
			{
				return (double)(decimal)val;
			}
			return 0;
		}
	}

	/// <summary>
	/// ReportId identifies each entity, and IsDeleted carries the cDeleted column as text.
	/// </summary>
	[DataServiceKey("ReportId")]
	public class ReportView
	{
		public int ReportId
		{
			get;
			set;
		}

		public string Path 
		{
			get;
			set;
		}
		
		public string Name 
		{
			get;
			set;
		}
		
		public int AccessCount 
		{
			get;
			set;
		}
		
		public double AverageRunTime 
		{
			get;
			set;
		}
		
		public double TotalRunTime 
		{
			get;
			set;
		}
		
		public string Date 
		{
			get;
			set;
		}
		
		public DateTime DatePublished 
		{
			get;
			set;
		}
		
		public DateTime DateUpdated 
		{
			get;
			set;
		}
		
		public DateTime DateLastRun 
		{
			get;
			set;
		}
		public int VersionCount 
		{
			get;
			set;
		}
		
		public string IsDeleted 
		{
			get;
			set;
		}
	}

	[DataServiceKey("UserID")]
	public class UserReportView
	{
		public int UserID
		{
			get;
			set;
		}

		public string UserName
		{
			get;
			set;
		}
		
		public int AccessCount
		{
			get;
			set;
		}
		
		public double AverageRunTime
		{
			get;
			set;
		}
		
		public double TotalRunTime
		{
			get;
			set;
		}
		
		public string Date
		{
			get;
			set;
		}

		public int LoginCount
		{
			get;
			set;
		}

		public int PublishCount
		{
			get;
			set;
		}
	}

	[DataServiceKey("ReportId")]
	public class ReportTree
	{
		public int ReportId { get; set; }
		public string Value { get; set; }
		public int Depth	{ get; set; }
	}

	[DataServiceKey("SessionID")]
	public class UserSession
	{
		public int SessionID { get; set; }
		public string User { get; set; }
		public DateTime SessionStart { get; set; }
	}

	/// <summary>
	/// Keyed by the Date string that the query returns, so each date value identifies one entity.
	/// </summary>
	[DataServiceKey("Date")]
	public class UserCount
	{
		public string Date { get; set; }
		public int Count { get; set; }
	}


	/// <summary>
	/// GetReportDataHistory fills TotalViewed as Loaded plus Refreshed rather than reading it from
	/// the query.
	/// </summary>
	[DataServiceKey("Date")]
	public class ReportCount
	{
		public string Date			{ get; set; }
		public int Loaded			{ get; set; }
		public int Refreshed		{ get; set; }
		public int TotalViewed		{ get; set; }
		public int Published		{ get; set; }
		public int Updated			{ get; set; }
		public int Deleted			{ get; set; }
		public int TotalReports		{ get; set; }
		public int Unused			{ get; set; }
		public double AverageRunTime{ get; set; }
	}
}
