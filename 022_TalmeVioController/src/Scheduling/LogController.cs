/*
 * Records schedule activity either in text files under SchedulingPath or through stored procedures
 * on the SQL repository. The choice depends on the static SQLRepositoryConnectionString and
 * SchedulingPath, which are shared by all calls. Message lines go to the database when a
 * connection string is set and to error.log otherwise. Run results also append a line to
 * runlog.log and call the schedule-end procedure. A failed database write is logged again with
 * forceLogToFile, so it lands in error.log instead of going back to the database.
 */
using System;
using System.Data;
using System.Linq;
using TalmeVio.Model;

namespace TalmeVio.Controller.Scheduling
{
    public static class LogController
    {
        public static string SQLRepositoryConnectionString { get; set; }

        public static void LogLine(Guid scheduleID, DateTime logTime, LogLevel logLevel, string title, string description, params string[] details)
        {
            LogLine(scheduleID, logTime, logLevel, title, description, false, details);
        }

        public static string SchedulingPath { get; set; }

        private static string LogFile
        {
            get { return System.IO.Path.Combine(SchedulingPath, "error.log"); }
        }

        public static void LogScheduleRun(ReportSchedulerControllerBase.ScheduleRunResult result)
        {
            LogLine(result.Schedule.Guid, result.RunTime, result.Result, result.Schedule.Name, result.Message, result.Details);
            // Run log entries hold a round-trip timestamp, the level word and the schedule GUID,
            // separated by tabs, and are written only when SchedulingPath is set.
            if (!string.IsNullOrEmpty(SchedulingPath))
                LogToFile($"{result.RunTime:o}\t{GetDescriptionForLogLevel(result.Result)}\t{result.Schedule.Guid}\r\n", ReportRunLogFile);
            // The level enum is sent as its integer value for the run status.
            if (!string.IsNullOrEmpty(SQLRepositoryConnectionString))
                LogToDatabase("ap_XL3_LogScheduleEnd",
                    new object[,] { { "uniqueid", result.Schedule.Guid }, { "nRunStatus", (int)result.Result } });
        }

        private static string ReportRunLogFile
        {
            get { return System.IO.Path.Combine(SchedulingPath, "runlog.log"); }
        }

        private static string GetDescriptionForLogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Success:
                    return "Success";
                case LogLevel.Information:
                    return "Information";
                case LogLevel.Warning:
                    return "Warning";
                case LogLevel.Error:
                    return "Error";
                default:
                    return "Unknown";
            }
        }

        public static void LogScheduleStart(TalmeVio.Model.Scheduling.ReportSchedule reportSchedule)
        {
            if (!string.IsNullOrEmpty(SQLRepositoryConnectionString))
               LogToDatabase("ap_XL3_LogScheduleStart",
                    new object[,] { { "uniqueid", reportSchedule.Guid }, { "dtNextRunTime", reportSchedule.NextRunTime } });
        }


        private static void LogLine(Guid scheduleID, DateTime logTime,
            LogLevel logLevel, string title, string description, bool forceLogToFile, params string[] details)
        {
            // Layout: timestamp, tab, level word, tab, title, line break, description, then each
            // detail on its own line indented four spaces, then a blank line; with details
            // {"a","b"} the description is followed by "\r\n    a\r\n    b".
            var logString = string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\r\n{3}{4}\r\n\r\n", logTime, GetDescriptionForLogLevel(logLevel), title, description,
                        details == null || !details.Any() ? null : "\r\n    " + string.Join("\r\n    ", details));
            Log(logString, scheduleID, forceLogToFile);
        }

        private static void Log(string text, Guid scheduleid, bool forceLogToFile)
        {
            // forceLogToFile bypasses the database, so a database failure can be recorded without
            // calling LogToDatabase again.
            if (forceLogToFile || string.IsNullOrEmpty(SQLRepositoryConnectionString))
            {
                LogToFile(text, LogFile);
                return;
            }

            // Tabs become spaces before storing; messages without a schedule use the general
            // procedure with nWhoAmI set to -1.
            string sqlText = text.Replace("\t", " ");
            if (scheduleid != Guid.Empty)
                LogToDatabase("ap_XL3_LogScheduleMessage", new object[,] { { "uniqueid", scheduleid }, { "cMessage", sqlText } });
            else
                LogToDatabase("ap_XL3_LogSchedule", new object[,] { { "nWhoAmI", -1 }, { "cMessage", sqlText } });
        }

        private static void LogToFile(string text, string filePath)
        {
            try
            {
                using (var writer = System.IO.File.AppendText(filePath))
                    writer.Write(text);
            }
            catch (Exception ex)
            {
                // A failed file write goes to the service logger and is not rethrown.
                var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                logger.Error(ex, "LogToFile failed");
            }
        }

        public static DataTable LogToDatabase(string procedureName, object[,] parameters)
        {
            try
            {
                // Returns the procedure's result table, or null once a failure has been logged.
                return QueryTable.ExecuteProcedure(SQLRepositoryConnectionString, procedureName, parameters, null, ConnectionController.ConfigureConnectionForManagedIdentity);
            }
            catch (Exception ex)
            {
                var logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                logger.Error(ex, "LogToDatabase failed");
                LogLine(Guid.Empty, DateTime.Now, LogLevel.Error, "Logging to database failed", ex.ToString(), true);
            }

            return null;
        }
    }
}
