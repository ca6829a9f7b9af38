/*
 * Builds a web-report URL from a formula and registers it as a link on the calling cell. Argument
 * 0 is the target path, argument 1 an optional display value and argument 2 an optional logoff
 * flag. Arguments from 3 on are name/value pairs that become URL parameters. Relative paths are
 * resolved against the workbook's location, with extra handling for hosted and SharePoint
 * workbooks, before the runtime formats the URL. RegisterLinkAndEvent does the same registration
 * for a link whose URL is already known.
 */
#region AutoRefactored

using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;

#endregion

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
    #region Using Directives

    #endregion

    class XL3WebReportLink : XL3FunctionBase
    {
        #region Constructors

        internal XL3WebReportLink(FunctionRuntime FuncRuntime, string Prefix)
            : base(FuncRuntime, Prefix + "XL3WebReportLink", Volatility.NonVolatile, ValueType.Variant
        )
        {
        }

        #endregion

        #region Protected Methods

        protected override void EvaluateImpl(IArguments arguments, IValue result)
        {
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                bool logoff;
                string url, formatted;

                // Pairs are read two at a time and each pair needs both items: with six arguments
                // only indexes 3 and 4 form a pair, and index 5 is ignored. A pair with an empty
                // name or no values is skipped. A repeated name makes Add throw, which ends as
                // #VALUE!.
                for (int i = 3; i < arguments.Count - 1; i += 2)
                {
                    string name = GetStringValue(arguments[i]);
                    object[] values = GetAllObjects(arguments, i + 1, i + 1, false);

                    if (!string.IsNullOrEmpty(name) && values != null)
                    {
                        parameters.Add(name, values);
                    }
                }

                // Parameters are gathered before this check, so a failing check discards them.
                if (!CheckForErrors(arguments, result, true))
                {
                    return;
                }

                int[] indexes = { 0 };
                ValueType[] types = { ValueType.Text };
                if (!CheckMandatoryArguments(arguments, result, indexes, types))
                {
                    return;
                }

                // Logoff starts as true whenever ad hoc use is not permitted. Argument 2 can only
                // switch it on, with TRUE or 1; it can't switch it off.
                logoff = !FuncRuntime.Workbook.Permissions.IsPermissionAllowed(BookPermissions.AllowAdHoc, true);

                if (arguments.Count > 2)
                {
                    IValue logoffArg = arguments[2];
                    if (logoffArg.Type == ValueType.Logical && logoffArg.Logical)
                    {
                        logoff = true;
                    }
                    else if (logoffArg.Type == ValueType.Number && logoffArg.Number == 1.0)
                    {
                        logoff = true;
                    }
                }

                url = arguments[0].Text;

                // For hosted workbooks, a leading dot is resolved against the folder of the
                // workbook file and a leading tilde against the tenant. TrimStart removes every
                // leading dot, so both ./x and ../x become /x appended to that folder.
                if (FuncRuntime.Workbook.IsLordanorHosted)
                {
                    if (url.StartsWith("."))
                    {
                        url = System.IO.Path.GetDirectoryName(FuncRuntime.Workbook.FilePath).Replace("\\", "/")
                              + url.TrimStart('.');
                    }
                    else if (url.StartsWith("~"))
                    {
                        url = FuncRuntime.Workbook.Tenant + url.TrimStart('~');
                    }

                    // Each .. segment is removed together with the segment before it, so a/b/../c
                    // becomes a/c.
                    if (url.Contains(".."))
                    {
                        List<string> segments = url.Split("/", StringSplitOptions.None).ToList();

                        //Remove the navigation from the path
                        //Relies on /path/whatever/child  (dir/dir/filename) format and doesn't handle cases like dir/dir/../subdir/filename

                        for (int i = 0; i < segments.Count; i++)
                        {
                            if (segments[i] == ".." && i > 0)
                            {
                                segments.RemoveRange(i - 1, 2);
                            }
                        }

                        url = string.Join("/", segments);
                    }

                    // Hosted links get toolbar set to true and the current display language unless
                    // the formula supplied those parameters.
                    if (!parameters.ContainsKey("toolbar"))
                    {
                        parameters["toolbar"] = "true";
                    }
                    if (!parameters.ContainsKey("lang"))
                    {
                        string lang = FuncRuntime.OnDisplayLanguageCalled();
                        parameters["lang"] = lang;
                    }
                }
                // Any path that still starts with a dot is resolved here. For SharePoint, the last
                // segment is cut off the workbook URI, so a URI ending in /site/book.xlsx combined
                // with ./r.xlsx ends in /site/r.xlsx. Otherwise the path is resolved against the
                // folder of ReportPath, or of FilePath when ReportPath is null.
                if (url.StartsWith("."))
                {
                    if (FuncRuntime.Workbook.IsSharepoint)
                    {
                        var uri = new Uri(FuncRuntime.Workbook.FilePath);
                        // TrimStart here also drops leading slashes, because the kept part of the
                        // URI already ends with one.
                        url = uri.AbsoluteUri.Remove(uri.AbsoluteUri.Length - uri.Segments.Last().Length) + url.TrimStart('.', '/');
                    }
                    else
                    {
                        url = System.IO.Path.GetDirectoryName(FuncRuntime.Workbook.ReportPath ?? FuncRuntime.Workbook.FilePath)
                            .Replace("\\", "/") + url.TrimStart('.');
                    }
                }
                formatted = Queries.FormulaController.GenerateXL3WebReportUrl(FuncRuntime.ApplicationUrl, url, parameters);

                // The formatted URL is shown when argument 1 can't be used as the result or is
                // empty.
                if (!TrySetResultToArgument(arguments, result, 1) || arguments[1].IsEmpty)
                {
                    result.Text = formatted;
                }

                // The link is registered with the collected parameters, the cell position and the
                // logoff flag.
                Link link = FuncRuntime.RegisterWebReportLink(arguments.CurrentFormula, formatted, LinkType.WebReportLink,
                    parameters, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow, logoff);
                link.Target = logoff ? Link.Targets.Blank : Link.Targets.Blank;
                if (RaiseEvents)
                {
                    FuncRuntime.SignalFunctionCalled(this, arguments);
                }
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Exception in function {Name}", Name);
                result.Error = ValueError.Value;
            }
        }
        #endregion

        /// <summary>
        /// Registers an already built link for a cell without any parameters, then signals by
        /// function name and cell position instead of by arguments.
        /// </summary>
        internal void RegisterLinkAndEvent(string formula, string LinkTo,
            Model.SpreadsheetFunctions.LinkType LinkType,
            string worksheet, int column, int row, bool openInNewWindow)
        {
            var link = FuncRuntime.RegisterWebReportLink(formula, LinkTo, LinkType, null, worksheet, column, row, openInNewWindow);
            link.Target = openInNewWindow ? Model.SpreadsheetFunctions.Link.Targets.Blank : Model.SpreadsheetFunctions.Link.Targets.Blank;

            if (RaiseEvents)
            {
                FuncRuntime.SignalFunctionCalled(Name, worksheet, column, row);
            }
        }
    }
}
