/*
 * Takes a JSON report request by HTTP POST, renders the named report in the requested format and
 * returns the file Base64-encoded inside a JSON object. The body's parameters array is unpacked
 * into lists, wrapped in RenderParameters and passed to one SchedulingRenderer method chosen by
 * the format string. Any exception is handed to HandleError, whose result becomes the response,
 * and the thread's task context is cleared on every exit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json;
using TalmeVio;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.Scheduler;

namespace SolreNix.API
{
    public class ReportController : BaseController
    {
        public object Post(HttpRequestMessage value)
        {
            try
            {
                // The disposable from StartRequestTimer spans initialisation, parsing and
                // rendering, and it is disposed before the catch block runs if any of these steps
                // throws.
                using (StartRequestTimer())
                {
                    Inititialise();

                    // The body is read by blocking on Result and parsed to a dynamic object, so
                    // parameters, path and format are looked up at runtime, and a missing member
                    // comes back as null.
                    dynamic item = JsonConvert.DeserializeObject(value.Content.ReadAsStringAsync().Result);
                    List<string> slicers = new List<string>();
                    List<object[]> parameters = new List<object[]>();
                    List<string> ranges = new List<string>();

                    // Without a parameters member the name and value lists stay empty and the
                    // report renders with no parameters.
                    if (PropertyExists(item, "parameters"))
                    {
                        // Each entry adds its name to slicers and its value, wrapped as a
                        // one-element array, to parameters, so the two lists stay aligned by
                        // index; for [{name:"Region",value:"North"}], slicers is ["Region"] and
                        // parameters is [["North"]].
                        foreach (var param in item.parameters)
                        {
                            slicers.Add((string)param.name);
                            parameters.Add(new object[] { (string)param.value });
                            ranges.Add((string)param.value);
                        }
                    }

                    string file = (string)item.path;
                    string format = (string)item.format;


                    DisposableObjectDictionary<MvcWorkbook> openWorkbooks = new DisposableObjectDictionary<MvcWorkbook>();
                    SchedulingRenderer renderer = new SchedulingRenderer(Context, CultureInfo.CurrentCulture, openWorkbooks, null);

                    // The parameter names go in as the fourth argument and the single-value arrays
                    // as the fifth, and the other string and array arguments are passed empty.
                    RenderParameters renderParameters = new RenderParameters(file, "", new string[0], slicers.ToArray(), parameters.ToArray(), "", "");
                    SchedulingRenderer.RenderResult result;

                    // Matching is exact and case-sensitive, so any other value, including null or
                    // "PDF", falls to the default branch and renders a PDF.
                    switch (format)
                    {
                        case "pdf":
                            result = renderer.RenderReportAsPdfForScheduler(renderParameters, AreaParameters.Empty, "", 0);
                            break;

                        case "excellive":
                            result = renderer.RenderReportAsLiveExcel(renderParameters, AreaParameters.Empty);
                            break;

                        case "excel":
                            result = renderer.RenderReportAsStaticExcelForScheduler(renderParameters, AreaParameters.Empty, false);
                            break;

                        case "powerpoint":
                            result = renderer.RenderReportAsPowerPoint(renderParameters, AreaParameters.Empty, "");
                            break;

                        default:
                            result = renderer.RenderReportAsPdfForScheduler(renderParameters, AreaParameters.Empty, "", 0);
                            break;
                    }

                    // Only the rendered bytes leave the method, as a Base64 string under the data
                    // member.
                    return new
                    {
                        data = Convert.ToBase64String(result.File)
                    };
                }
            }
            catch (Exception ex)
            {
                return HandleError(ex);
            }
            finally
            {
                // Runs after both the normal and the error return, so no task context is left on
                // this thread once the request ends.
                TaskThreadContext.Current = null;
            }

        }
    }
}
