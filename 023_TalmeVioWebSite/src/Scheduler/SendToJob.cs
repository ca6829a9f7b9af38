/*
 * Runs a scheduled send-to job. Execute reads the run ID and report path from the Quartz job data,
 * opens a database history row, and then either runs every workbook under a repository folder or
 * runs a single report. Plain reports render to the file share once per aspect, or once with no
 * parameters. Reports flagged as complex go through RunComplexReport: each row of its RepeatFor
 * range produces one output workbook, built from a ComplexDef tree of input reports whose named
 * ranges are copied onto new sheets. A static list of SendToJobStatus entries, locked on itself,
 * holds in-memory progress per run ID for GetQueuedRuns, and its HistoryID links each per-file
 * database detail row to the run's history row.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using TalmeVio.Model;
using Quartz;
using TalmeVio.Controller;
using TalmeVio.Web.Extensions;
using TalmeVio.Model.PublishedFiles;
using GemBox.Spreadsheet;
using TalmeVio.Web.Core;
using System.Data;
using System.Web;
using TalmeVio.Resources;
using TalmeVio.Controller.Scheduling;
using PublishedFile = TalmeVio.Model.PublishedFiles.PublishedFile;

namespace TalmeVio.Web.Site.Scheduler
{
    public class SendToJob : ReportScheduleJob
    {
        /// <summary>
        /// Shared by all job instances and threads; every access goes through lock(_runStatus).
        /// Entries are keyed by run ID and pruned by ClearOldRuns.
        /// </summary>
        private static List<SendToJobStatus> _runStatus = new List<SendToJobStatus>();
        private static TalmeVio.TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVio.TalmeVioLogger>();

        /// <summary>
        /// One report to render inside a complex workbook: Path is the report, RepeatDataRange
        /// optionally names a range whose rows each drive a separate render, and Sections lists the
        /// named ranges to copy out of every render.
        /// </summary>
        private class InputReport
        {
            public InputReport()
            {
                Sections = new List<OutputSection>();
            }

            public List<OutputSection> Sections { get; private set; }
            public string Path { get; set; }
            public string RepeatDataRange { get; set; }
        }
        /// <summary>
        /// A named range to copy into the output workbook; its InputReports are child reports
        /// rendered right after the section is copied, which gives the nested structure.
        /// </summary>
        private class OutputSection
        {
            public OutputSection()
            {
                InputReports = new List<InputReport>();
            }
            public string NamedRange { get; set; }
            public string HeadingRange { get; set; }
            public List<InputReport> InputReports { get; private set; }
        }

        /// <summary>
        /// Renders the complex report with no parameters and reads its RepeatFor range as a table:
        /// the first row holds headings; in each later row, column 0 is the output file name,
        /// column 1 the format, and columns 2 onward are parameter values named by the heading in
        /// their column.
        /// </summary>
        private static void RunComplexReport(string runid, SchedulingRenderer rend, string report, string basename)
        {
            var start = DateTime.Now;
            try
            {
                List<string> parmnames = new List<string>();
                List<string> parmvalues = new List<string>();
                var rp = new RenderParameters(report, AppSettings.SendToLocale,Array.Empty<string>(), parmnames.ToArray(), parmvalues.ToArray(), "", "");
                var ap = new AreaParameters();
                var reportresult = rend.RenderReportAsStaticExcel(rp, ap);

                using (MemoryStream ms = new MemoryStream(reportresult.File))
                {
                    var wb = ExcelFile.Load(ms);
                    var repeatfor = GetRange(wb, "RepeatFor");
                    if (repeatfor == null)
                        throw new Exception("Invalid RepeatFor range in " + report);

                    int lastrow = -1;
                    int col = 0;
                    string filename = null;
                    var parms = new Dictionary<string, string>();
                    string format = "excel";
                    foreach (var cell in repeatfor)
                    {
                        // The loop treats cells as arriving row by row, and a row change flushes
                        // the previous row. Example: heading row 0 with data rows 1 and 2;
                        // entering row 1 flushes nothing because row 0 holds the headings,
                        // entering row 2 runs row 1, and row 2 runs after the loop.
                        if (lastrow != cell.Row.Index && lastrow != -1)
                        {
                            // new row
                            col = 0;
                            if (lastrow != repeatfor.FirstRowIndex && !string.IsNullOrEmpty(filename))
                            {
                                RunComplexWorkbook(runid, rend, report, filename, parms, format);
                            }
                        }
                        string v = cell.Value?.ToString();
                        if (col == 0)
                        {
                            // first
                            filename = v;
                        }
                        else if (col == 1)
                        {
                            // second
                            format = v ?? "excel";
                        }
                        else
                        {
                            // rest
                            var p = repeatfor[0, col].Value?.ToString() ?? "";
                            parms[p] = v;
                        }
                        col++;
                        lastrow = cell.Row.Index;
                    }
                    // Runs the last data row, which no later row change would trigger.
                    if (!string.IsNullOrEmpty(filename))
                    {
                        RunComplexWorkbook(runid, rend, report, filename, parms, format);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged under basename with no aspect and zero counts, then
                // rethrown so that Execute records the whole run as failed.
                LogReportRun(runid, basename, null, start, "FAIL", GetError(ex), 0, 0);
                throw;
            }
            LogReportRun(runid, basename, null, start, "FINISH", null, 0, 0);
        }

        /// <summary>
        /// Renders the complex report again with this row's parameters and reads its ComplexDef
        /// range into a tree of InputReport and OutputSection nodes. It then renders each top-level
        /// input into one new workbook and uploads that workbook to the file share.
        /// </summary>
        private static void RunComplexWorkbook(string runid, SchedulingRenderer rend, string report, string outputfile, Dictionary<string, string> parms, string format)
        {
            var rp = new RenderParameters(report, AppSettings.SendToLocale, Array.Empty<string>(), parms.Keys.ToArray(), parms.Values.ToArray(), "", "");
            var ap = new AreaParameters();

            var reportresult = rend.RenderReportAsStaticExcel(rp, ap);

            List<InputReport> reports = new List<InputReport>();

            using (MemoryStream ms = new MemoryStream(reportresult.File))
            {
                var wb = ExcelFile.Load(ms);
                var complexdef = GetRange(wb, "ComplexDef");
                if (complexdef == null)
                    throw new Exception("Invalid ComplexDef range in " + report);

                // inputReports[level] holds the most recent input seen at each nesting level, so a
                // row at level n attaches under the last section of the level n-1 input; the array
                // is sized to the range's row count.
                InputReport[] inputReports = new InputReport[complexdef.LastRowIndex - complexdef.FirstRowIndex + 1];
                InputReport lastinput = new InputReport();
                int lastlevel = -1;
                // Row 0 of ComplexDef is skipped as headings; columns are level, report path,
                // repeat-data range and named range, and a row is read only when its level cell is
                // numeric.
                for (int i = 1; i <= complexdef.LastRowIndex - complexdef.FirstRowIndex; i++)
                {
                    if (complexdef[i, 0].ValueType == CellValueType.Double)
                    {
                        int level = complexdef[i, 0].IntValue;
                        string path = complexdef[i, 1].StringValue;
                        string repeatdatarange = complexdef[i, 2].StringValue;
                        string namedrange = complexdef[i, 3].StringValue;
                        // Another input is looked up only when the level, path or repeat range
                        // changes; consecutive rows with the same values add further sections to
                        // the current input.
                        if (lastlevel != level ||
                            lastinput.Path != path ||
                            lastinput.RepeatDataRange != repeatdatarange)
                        {
                            var container = reports;
                            if (level != 0)
                            {
                                // A nested row goes into the child list of the last section of the
                                // current input one level up.
                                container = inputReports[level - 1].Sections.Last().InputReports;
                            }
                            var last = container.LastOrDefault();
                            // Reuses the container's last input when path and repeat range match.
                            // Example: rows (0,A,S1), (0,A,S2), (1,B,T1), (0,A,S3) give A with
                            // sections S1, S2 and S3, and B under S2, rather than a second A.
                            if (last != null && last.Path == path && last.RepeatDataRange == repeatdatarange)
                            {
                                lastinput = last;
                            }
                            else
                            {
                                lastinput = new InputReport();
                                container.Add(lastinput);
                                lastinput.Path = path;
                                lastinput.RepeatDataRange = repeatdatarange;
                            }
                        }

                        var os = new OutputSection();
                        os.NamedRange = namedrange;
                        lastinput.Sections.Add(os);
                        // Records this input as current at its level for any deeper rows that
                        // follow.
                        inputReports[level] = lastinput;

                        lastlevel = level;
                    }
                }
            }

            // Setup output file
            ExcelFile outputWB = new ExcelFile();

            // Every top-level input renders into the same output workbook, so sheets are appended
            // in tree order.
            foreach (var report1 in reports)
            {
                RunAndLogComplexReport(runid, rend, report1, parms.Keys.ToList(), parms.Values.ToList(), outputWB, outputfile);
            }

            using (MemoryStream outputms = new MemoryStream())
            {
                // Saved as xlsx in memory and sent to the file share under the row's file name
                // with .xlsx appended.
                outputWB.Save(outputms, SaveOptions.XlsxDefault);
                rend.SendFileToFileShare(outputms.ToArray(), outputfile + ".xlsx");
            }


        }


        /// <summary>
        /// Without a repeat-data range this renders one instance with the given parameters. With
        /// one, the range's first row supplies parameter names, and each following row containing
        /// any non-empty cell renders one instance. The render just below is read only to find the
        /// repeat range; every instance renders again in RunReportInstance.
        /// </summary>
        private static void RunAndLogComplexReport(string runid, SchedulingRenderer rend, InputReport inputReport, List<string> parmnames, List<string> parmvalues, ExcelFile destFile, string basename)
        {
            var report = inputReport.Path;

            _logger.Debug("SendToJob.RunReport running '{report}'", report);

            rend.FromEmbeddedScheduler = true;
            // The shared run status shows the report path currently being processed.
            UpdateRunStatus(runid, RunStatus.Running, report);

            RenderParameters rp = new RenderParameters(report, AppSettings.SendToLocale, Array.Empty<string>(), parmnames.ToArray(), parmvalues.ToArray(), "", "");
            AreaParameters ap = new AreaParameters();
            var reportresult = rend.RenderReportAsStaticExcel(rp, ap);

            if (!string.IsNullOrEmpty(inputReport.RepeatDataRange))
            {
                using (var ms = new MemoryStream(reportresult.File))
                {
                    var wb = ExcelFile.Load(ms);
                    var rpt = GetRange(wb, inputReport.RepeatDataRange);

                    // A repeat range that cannot be found ends this input with nothing rendered or
                    // logged.
                    if (rpt == null)
                        return;

                    // Copy the initial Parms into the output one
                    Dictionary<string, string> outputParm = new Dictionary<string, string>();
                    // Starts from the caller's parameters, so repeat columns override same-named
                    // ones and all others pass through; parmnames and parmvalues are paired by
                    // index.
                    int p = 0;
                    foreach (var parm in parmnames)
                    {
                        outputParm[parm] = parmvalues[p++];
                    }
                    int lastrow = -1;
                    List<string> headers = new List<string>();
                    // Rows are flushed as in RunComplexReport. Example: heading row 0 with data
                    // rows 1 and 2; row 1 renders when row 2's first cell arrives, and row 2
                    // renders after the loop.
                    bool valuesFound = false;
                    foreach (var rf in rpt)
                    {
                        var hasValue = !string.IsNullOrEmpty(rf.Value?.ToString());
                        if (rf.Row.Index == rpt.FirstRowIndex)
                        {
                            // Store heading
                            headers.Add(rf.Value?.ToString());
                            if (hasValue)
                                valuesFound = true;
                        }
                        else
                        {
                            if (lastrow != rf.Row.Index && lastrow != -1)
                            {
                                if (valuesFound)
                                {
                                    RunReportInstance(runid, rend, inputReport, outputParm.Keys.ToList(), outputParm.Values.ToList(), destFile, report, basename);
                                    valuesFound = false;
                                }
                            }
                            lastrow = rf.Row.Index;
                            // Finds the heading by offsetting the cell's column from the range's
                            // first column; outputParm persists across rows, so each row
                            // overwrites only the columns it covers.
                            outputParm[headers[rf.Column.Index - rpt.FirstColumnIndex]] = rf.Value?.ToString();
                            // Always assume that repeatFor range has a single row of headings
                            if (hasValue)
                                valuesFound = true;
                        }
                    }
                    // Save off final report
                    if (valuesFound)
                        RunReportInstance(runid, rend, inputReport, outputParm.Keys.ToList(), outputParm.Values.ToList(), destFile, report, basename);
                }
            }
            else
            {
                // No repeat range: one instance using the inherited parameters unchanged.
                RunReportInstance(runid, rend, inputReport, parmnames, parmvalues, destFile, report, basename);
            }
        }

        /// <summary>
        /// Renders the report with one parameter set. For each section it copies that named range
        /// onto a new sheet appended to destFile, then recurses into the section's child inputs, so
        /// their sheets follow the parent section's sheet. Once rendering succeeds, the logged name
        /// switches from the input path to the rendered report name.
        /// </summary>
        private static void RunReportInstance(string runid, SchedulingRenderer rend, InputReport inputReport, List<string> parmnames, List<string> parmvalues, ExcelFile destFile, string report, string basename)
        {
            var start = DateTime.Now;
            string repname = inputReport.Path;
            try
            {
                RenderParameters rp = new RenderParameters(report, AppSettings.SendToLocale, Array.Empty<string>(), parmnames.ToArray(), parmvalues.ToArray(), "", "");
                AreaParameters ap = new AreaParameters();
                var reportresult = rend.RenderReportAsStaticExcel(rp, ap);
                repname = reportresult.ReportName;

                using (var ms = new MemoryStream(reportresult.File))
                {
                    var wb = ExcelFile.Load(ms);

                    foreach (var section in inputReport.Sections)
                    {

                        // Output to file
                        ExcelWorksheet ws = destFile.Worksheets.Add("Sheet " + destFile.Worksheets.Count.ToString("0000"));
                        // look for named range
                        var wsfound = wb.Worksheets.FirstOrDefault(sheet => sheet.NamedRanges.Any(r => r.Name == section.NamedRange));

                        // Need to apply the flag to the newly created worksheet in order to copy last options (GC-49418)
                        ws.ViewOptions.ShowGridLines = wsfound.ViewOptions.ShowGridLines;

                        // Copies everything CopyTypes.All covers, starting at the new sheet's
                        // top-left cell.
                        wsfound.NamedRanges[section.NamedRange].Range.CopyTo(ws, "A1", new CopyOptions() { CopyTypes = CopyTypes.All });

                        // The print area covers the used cells, and printing fits the sheet to one
                        // page wide.
                        ws.NamedRanges.SetPrintArea(ws.GetUsedCellRange(false));
                        ws.PrintOptions.FitWorksheetWidthToPages = 1;

                        if (section.InputReports.Any())
                        {
                            // Run recursively
                            foreach (var input in section.InputReports)
                            {
                                // Children receive this instance's parameters, so values taken
                                // from a repeat row flow down into nested reports.
                                RunAndLogComplexReport(runid, rend, input, parmnames, parmvalues, destFile, basename);
                            }
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                // Logged under the output base name, using the rendered report name when the
                // render got that far and the input path otherwise.
                LogReportRun(runid, basename, repname, start, "FAIL", GetError(ex), 0, 0);
                throw;
            }
            LogReportRun(runid, basename, repname, start, "FINISH", null, 0, 0);
        }


        // Looks for a named range, then for a cell reference on the first worksheet
        private static CellRange GetRange(ExcelFile wb, string reference)
        {
            try
            {
                // GetSubrange() throws if not found and CellRange is not nullable. Therefore have to do our own search.
                var worksheet = wb.Worksheets.FirstOrDefault(ws => ws.NamedRanges.Any(r => r.Name == reference));
                // A named range takes precedence; the first worksheet that defines the name is
                // used.
                if (worksheet != null)
                {
                    return worksheet.NamedRanges[reference].Range;
                }
                else
                {
                    // Otherwise the reference is treated as a cell address on the first worksheet,
                    // such as A1:D10.
                    return wb.Worksheets[0].Cells.GetSubrange(reference);
                }
            }
            catch
            {
                // Any failure, including an unresolvable address or a workbook with no sheets,
                // gives null, and every caller tests for it.
                return null;
            }
        }


        /// <summary>
        /// Prunes old runs, then copies each status into an anonymous object with one flag per
        /// RunStatus value, all under the list lock; the returned list holds new objects, separate
        /// from _runStatus.
        /// </summary>
        public static object GetQueuedRuns()
        {
            var runids = new List<object>();
            lock (_runStatus)
            {
                ClearOldRuns();
                foreach (var s in _runStatus)
                {
                    runids.Add(new
                    {
                        ID = s.ID,
                        Name = s.Name,
                        State = s.State,
                        StartTime = s.StartTime,
                        LastUpdate = s.LastUdpate,
                        Failed = s.Status == SendToJob.RunStatus.Failed,
                        Completed = s.Status == SendToJob.RunStatus.Completed,
                        Waiting = s.Status == SendToJob.RunStatus.Waiting,
                        Running = s.Status == SendToJob.RunStatus.Running,
                        Report = s.Report,
                        IsScheduled = s.IsScheduled
                    });
                }
            }

            _logger.Debug("SendToJob.GetQueuedRuns found {count} runs", runids.Count);

            return runids;
        }

        /// <summary>
        /// Progress record for one run ID. StartTime is set at creation and, for scheduled runs,
        /// moved to the next fire time by UpdateNextRunTime; HistoryID points at the run's database
        /// history row.
        /// </summary>
        public class SendToJobStatus
        {
            public SendToJobStatus(string id)
            {
                StartTime = DateTime.Now;
                ID = id;
            }

            public DateTime LastUdpate { get; set; }
            public DateTime StartTime { get; set; }

            public string ID { get; set; }
            public string Name { get; set; }
            public string State { get; set; }
            public string Report { get; internal set; }
            public bool IsScheduled { get; internal set; }
            public RunStatus Status { get; internal set; }
            public int HistoryID { get; set; }
        }
        public enum RunStatus
        {
            Waiting,
            Running,
            Completed,
            Failed
        }

        /// <summary>
        /// The status entry must exist and carry HistoryID before any report runs, because
        /// LogReportRun reads HistoryID from it. Every exception, rendering failures included, is
        /// caught here and recorded as a failed run instead of reaching Quartz.
        /// </summary>
        public override async Task Execute(IJobExecutionContext context)
        {
            string id = context.JobDetail.JobDataMap.GetString("RunID");
            try
            {
                _logger.Information("SendToJob.Execute executing {runid}", id);

                TalmeVio.Web.Repository.Repository repository = new Web.Repository.Repository(null, true);

                var run = UpdateRunStatus(id, RunStatus.Running, "");
                var description = context.JobDetail.JobDataMap.ContainsKey("name") ? context.JobDetail.JobDataMap.GetString("name") : null;
                // HistoryID stays -1 when the start procedure returns no row.
                run.HistoryID = LogRunHistoryStart(id, description);
                // Fake a context so we can use a query
                if (HttpContext.Current == null)
                    HttpContext.Current = FakeHttpContext();

                OnJobStart(context);

                var rend = new SchedulingRenderer(this, CurrentCulture,_openWorkbooks);

                rend.FromEmbeddedScheduler = true;

                string report = context.JobDetail.JobDataMap.GetString("Path");
                _logger.Debug("SendToJob.Execute got path '{path}'", report);
                var extension = System.IO.Path.GetExtension(report);
                // A path with no extension is treated as a folder: every workbook file under it
                // runs, subfolders included.
                if (string.IsNullOrEmpty(extension))
                {
                    var folder = repository.GetRepositoryLayout(new string[] { "*." + TalmeVio.Model.PublishedFiles.FileFormat.GetFileExtension(FileFormats.Workbook) }, report, true, false);
                    RunFolder(id,rend,folder);
                }
                else
                {
                    RunReport(id,rend,report);
                }
                _logger.Information("SendToJob.Execute completed {runid}", id);

                var complete = UpdateRunStatus(id, RunStatus.Completed, "");
                // For scheduled runs, the status StartTime then shows the next fire time; the
                // history row is closed with FINISH.
                UpdateNextRunTime(context.Trigger, complete);
                LogRunHistoryEnd("FINISH", null, complete.HistoryID);
            }
            catch (Exception ex)
            {
                var message = GetError(ex);
                _logger.Error(ex, "SendToJob.Execute failed {runid}", id);
                var run = UpdateRunStatus(id, RunStatus.Failed, message);
                UpdateNextRunTime(context.Trigger, run);
                // On failure, the history row is closed with FAILED and the error text from
                // GetError.
                LogRunHistoryEnd("FAILED", message, run.HistoryID);
            }
        }

        /// <summary>
        /// Gives the exception message only when ShowErrorMessages is set, and the localized
        /// generic text otherwise, so stored details follow the same setting.
        /// </summary>
        internal static string GetError(Exception ex)
        {
            return AppSettings.ShowErrorMessages ? ex.Message : TextResources.GetString("AnErrorOccured");
        }

        private void LogRunHistoryEnd(string status, string detail, int historyid)
        {
            LogController.LogToDatabase("ap_XL3_SendToRunEnd",
                new object[,]{
                    { "@nWhoAmI", -1 },
                    { "historyid",historyid },
                    { "status", status },
                    { "detail", detail }});
        }

        private int LogRunHistoryStart(string runid, string description)
        {
            int historyid = -1;
            var ret = LogController.LogToDatabase("ap_XL3_SendToRunStart",
                new object[,]{
                    { "@nWhoAmI", -1 },
                    { "id", runid },
                    { "description", description}});
            if (ret?.Rows?.Count > 0)
            {
                // A boxed decimal cannot be unboxed directly as int, so nRunID is unboxed as
                // decimal first and then narrowed.
                historyid = (int)(decimal)ret.Rows[0]["nRunID"];
            }

            return historyid;
        }

        /// <summary>
        /// Only scheduled runs are adjusted, and a trigger with no further fire time leaves
        /// StartTime unchanged.
        /// </summary>
        internal static void UpdateNextRunTime(ITrigger trigger, SendToJobStatus complete)
        {
            if (complete.IsScheduled)
            {
                var next = trigger.GetNextFireTimeUtc();
                if (next != null)
                {
                    complete.StartTime = next.Value.LocalDateTime;
                }
            }
        }

        /// <summary>
        /// Depth-first: subfolders run before the reports in this folder, all under one run ID; an
        /// exception from any report stops the rest.
        /// </summary>
        private static void RunFolder(string runid, SchedulingRenderer rend, global::TalmeVio.Web.Repository.Folder folder)
        {
            _logger.Debug("SendToJob.RunFolder running '{folder}'", folder.Path);
            foreach (var f in folder.SubFolders)
            {
                RunFolder(runid, rend, f);
            }
            foreach (var f in folder.Reports)
            {
                RunReport(runid, rend, f.Path);
            }
        }

        private static void RunReport(string runid, SchedulingRenderer rend, string report)
        {
            _logger.Debug("SendToJob.RunReport running '{report}'", report);

            rend.FromEmbeddedScheduler = true;
            var status = UpdateRunStatus(runid, RunStatus.Running, report);

            string repname = "";
            string filename;
            int conncount;
            int gridcount;
            bool isComplex;
            // GetAspects also returns the base file name, the connection and grid counts, and
            // whether the report is complex.
            var aspects = rend.GetAspects(report, AppSettings.SendToLocale, out filename, out conncount, out gridcount, out isComplex);

            if (isComplex)
            {
                RunComplexReport(runid, rend, report, filename);
                return;
            }

            // One file per aspect, named filename_aspect and rendered with that aspect's
            // parameters; for example, file Sales with aspects North and South gives Sales_North
            // and Sales_South.
            if (aspects.Any())
            {
                // With an aspect
                foreach (var aspect in aspects)
                {
                    var basename = filename + "_" + aspect.Name;

                    List<string> parmnames = new List<string>();
                    List<string> parmvalues = new List<string>();
                    foreach (var parameter in aspect.Parameters)
                    {
                        parmnames.Add(parameter.Name);
                        parmvalues.Add(parameter.Value);
                    }
                    RunAndLogReport(runid, rend, report, status, repname, conncount, gridcount, aspect.Name, basename, parmnames, parmvalues);
                }
            }
            else
            {
                // No aspect
                RunAndLogReport(runid, rend, report, status, repname, conncount, gridcount, null, filename, new List<string>(), new List<string>());
            }
        }

        /// <summary>
        /// Renders directly to the file share in AppSettings.SendToFileType and records the
        /// rendered report name on the shared status. Each call logs exactly one detail row, FINISH
        /// or FAIL, and a failure is rethrown so the remaining reports of the run are skipped.
        /// </summary>
        private static void RunAndLogReport(string runid, SchedulingRenderer rend, string report, SendToJobStatus status, string repname, int conncount, int gridcount, string aspectname, string basename, List<string> parmnames, List<string> parmvalues)
        {
            var start = DateTime.Now;
            try
            {
                RenderParameters rp = new RenderParameters(report, AppSettings.SendToLocale, Array.Empty<string>(), parmnames.ToArray(), parmvalues.ToArray(), "", "");
                AreaParameters ap = new AreaParameters(0, null);
                SchedulingRenderer.RenderResult reportresult;
                rend.RenderReportToFileshare(rp, ap, AppSettings.SendToFileType, "", out reportresult, basename);
                status.Report = reportresult.ReportName;
            }
            catch (Exception ex)
            {
                LogReportRun(runid, basename, aspectname, start, "FAIL", GetError(ex), conncount, gridcount);
                throw;
            }
            LogReportRun(runid, basename, aspectname, start, "FINISH", null, conncount, gridcount);

        }

        /// <summary>
        /// Writes one detail row per output file, tied to the run's history row; report is the
        /// output base name and aspect is the aspect name or the rendered report name.
        /// </summary>
        private static void LogReportRun(string runid, string report, string aspect, DateTime starttime, string status, string detail, int conncount, int gridcount)
        {
            // Read under the lock; assumes UpdateRunStatus has already created the entry for
            // this run ID.
            int historyid;
            lock (_runStatus)
            {
                var status1 = _runStatus.FirstOrDefault(s => s.ID == runid);
                historyid = status1.HistoryID;
            }
            LogController.LogToDatabase("ap_XL3_SendToRunDetail",
                new object[,]{
                    { "@nWhoAmI", -1 },
                    { "historyid",historyid },
                    { "creport", report },
                    { "caspect", aspect },
                    { "dtStart", starttime },
                    { "dtEnd", DateTime.Now },
                    { "nConnectionCount", conncount },
                    { "nGridCount", gridcount },
                    { "cStatus", status },
                    { "cDetail", detail }});
        }


        /// <summary>
        /// Creates the entry on first use of an ID, so Execute's first call registers the run. Each
        /// call overwrites State with detail and stamps LastUdpate, and it returns the live shared
        /// entry, so later writes by callers show up in GetQueuedRuns.
        /// </summary>
        public static SendToJobStatus UpdateRunStatus(string id, RunStatus runStatus, string detail)
        {
            lock (_runStatus)
            {
                ClearOldRuns();

                var existing = _runStatus.FirstOrDefault(s => s.ID == id);
                if (existing == null)
                {
                    existing = new SendToJobStatus(id);
                    _runStatus.Add(existing);
                }

                existing.State = detail;
                existing.Status = runStatus;
                existing.LastUdpate = DateTime.Now;

                return existing;
            }
        }

        private static void ClearOldRuns()
        {
            // Callers hold the lock. Drops runs that are not scheduled, started more than 60
            // minutes ago and are not running; for example, a completed run started 61 minutes ago
            // is removed, while one started 59 minutes ago stays.
            _runStatus.RemoveAll(s => !s.IsScheduled && DateTime.Now.Subtract(s.StartTime).TotalMinutes > 60 && s.Status != RunStatus.Running);
        }

        /// <summary>
        /// Removes every scheduled entry whatever its status, leaving runs that are not scheduled
        /// in place.
        /// </summary>
        internal static void ClearScheduledRuns()
        {
            lock (_runStatus)
            {
                _runStatus.RemoveAll(s => s.IsScheduled);
            }

        }
    }
}
