/*
 * Writes Power BI filter values into a display object's output cells and supplies the Power BI
 * resource, scopes and a cached access token. OutputFilters pairs each output with a filter by
 * table and column name, then writes the filter's values into the output's range cell by cell. An
 * update scope from BeginUpdating is opened only at the first changed cell and disposed at the
 * end. AccessToken first looks for a token registered under a fixed service name; otherwise it
 * asks the subclass through GetAccessToken and registers the result as a singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.PowerBI.Json;
using Filter = TalmeVio.Model.PowerBI.Json.Filter;
using Output = TalmeVio.Model.PowerBI.Output;

namespace TalmeVio.Controller
{
    public abstract class PowerBIController
    {
        public static string Resource
        {
            get { return "https://analysis.windows.net/powerbi/api"; }
        }

        public static string ApplicationID
        {
            get { return "00000009-0000-0000-c000-000000000000"; }
        }

        public static string[] Scopes
        {
            get
            {
                return new string[] { "Capacity.Read.All", "Dashboard.Read.All", "Dataset.Read.All", "Report.Read.All", "Workspace.Read.All" };
            }
        }

        /// <summary>
        /// Each scope is prefixed with ApplicationID and a slash, and the sequence is rebuilt
        /// lazily on every enumeration.
        /// </summary>
        public static IEnumerable<string> ApplicationIDScopes
        {
            get
            {
                foreach (var s in Scopes)
                {
                    yield return ApplicationID + "/" + s;
                }
            }
        }

        public Workbook Workbook
        {
            get;
            private set;
        }

        public DisplayObject DisplayObject
        {
            get;
            private set;
        }

        /// <summary>
        /// This constructor leaves DisplayObject unset, while OutputFilters reads it, so only the
        /// two-argument constructor prepares the controller for output.
        /// </summary>
        public
        PowerBIController() { }

        public
        PowerBIController(Workbook book, DisplayObject displayObject)
        {
            Workbook = book;
            DisplayObject = displayObject;
        }

        public 
        void OutputFilters(Filter[] filts, out bool anyChanged)
        {
            anyChanged = false;

            List<Tuple<Output, Filter>> outFilts = new List<Tuple<Output, Filter>>();

            foreach (var o in DisplayObject.Outputs)
            {
                // Only the first filter matching both table and column is used; outputs without a
                // match are left as they are.
                Filter filt = filts.FirstOrDefault(f => f.Table == o.Column.TableName && f.Column == o.Column.ColumnName);
                if (filt != null)
                {
                    outFilts.Add(Tuple.Create(o, filt));
                }
            }

            if (outFilts.Count == 0)
                return;

            IDisposable updating = null;

            try
            {
                // for each filter, list out the values
                foreach (var pair in outFilts)
                {
                    int idx = 0;
                    foreach (var r in pair.Item1.Range)
                    {
                        // Cells past the end of the filter's values get null, so three values over
                        // five cells clears the last two.
                        object val = pair.Item2?.Values.Length > idx ? ((object[])pair.Item2.Values)[idx] : null;

                        if (r.Value != val)
                        {
                            // The scope opens lazily, so nothing is started when every cell
                            // already holds its value.
                            if (updating == null)
                                updating = BeginUpdating();

                            r.Value = val;
                            anyChanged = true;
                        }
                        idx++;
                    }
                }
            }
            finally
            {
                // Disposing in finally closes the scope even if a cell write throws.
                if (updating != null)
                    updating.Dispose();
            }
        }

        /// <summary>
        /// The base returns null, which the null check before Dispose allows; subclasses may return
        /// a real scope.
        /// </summary>
        protected virtual
        IDisposable BeginUpdating()
        {
            return null;
        }

        public
        string AccessToken
        {
            get
            {
                string token;
                if (!ServiceProvider.Current.TryGetInstance("PowerBIAccessToken", out token))
                {
                    token = GetAccessToken();
                    // A null or empty token is not registered, so the next read calls
                    // GetAccessToken again.
                    if (token.IsNullOrEmpty())
                        return null;

                    ServiceProvider.RegisterSingleton(token, "PowerBIAccessToken");
                }

                return token;
            }
        }

        protected abstract
        string GetAccessToken();
    }
}
