using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class ConnectionVueController : VueController
    {
        /// <summary>
        /// Only a definition with a parseable type name and a false relational flag counts as a
        /// dimension source; a missing member on the dynamic throws at runtime.
        /// </summary>
        protected bool IsDimensionConnectionDef(dynamic def, out ConnectionType ct)
        {
            // The non-short-circuit & always evaluates both sides, so the relational flag is read
            // even when parsing fails, and ct is then the enum's default.
            return System.Enum.TryParse((string)def.type.type, out ct) & !(bool)def.type.relational;
        }

        public async Task<ConnectionViewModel> GetConnection(Dictionary<string, string> query, string json, bool authorise = true)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The workbook connection, the data-sourced object's connection or the JSON
                // definition, as BuildConnectionFromJson finds them.
                return await BuildConnectionFromJson(query, json, authorise);
            }
            finally
            {
                Serilog.Log.Debug("{Method} took {Elapsed} ms", nameof(GetConnection), timer.ElapsedMilliseconds);
            }
        }

    }
}
