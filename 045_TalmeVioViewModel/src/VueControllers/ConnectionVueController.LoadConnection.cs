/*
 * Loads a connection for a request. It builds a decorated core from the URL-decoded id, loads the
 * connection through a repository resolved from the application's IoC container, and wraps it in a
 * view model. Elapsed time is logged whether loading succeeds or fails. It also tests whether a
 * definition describes a non-relational connection type.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Autofac;
using TalmeVio.Data;
using TalmeVio.Logging;
using TalmeVio.Repository.ViewModel;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class ConnectionVueController : VueController
    {
        protected bool IsDimensionConnectionDef(dynamic def, out ConnectionType ct)
        {
            // With the non-short-circuit &, relational is read even when the type fails to parse.
            // The result is true only for a parsable type whose relational flag is false.
            return System.Enum.TryParse((string)def.type.type, out ct) & !(bool)def.type.relational;
        }

        public async Task<ConnectionViewModel> GetConnection(Dictionary<string, string> query, string json, bool authorise = true)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();

            ConnectionViewModel connection = null;
            try
            {
                string id = (string)query["id"];

                //instantiate the core from the stack
                var core = GetDecoratedCore<ConnectionVueController>(WebUtility.UrlDecode(query["id"]));

                IConnectionRepository rep = core.Application.IoC.Resolve<IConnectionRepository>();
                var con = await rep.LoadConnection(id, core.Model, query, authorise);
                // Builds the view model on a thread-pool task.
                connection = await Task.Run(() => new ConnectionViewModel(core, con.Connection, con.UsageStats, query));
                return connection;
            }
            catch (Exception e)
            {
                throw WrapIfCancelException(query, e);
            }
            finally
            {
                // This is non-null only after a successful load, so a failure logs timing alone.
                if (connection != null)
                {
                    // A connection without an Id is logged as new; otherwise it is logged as a
                    // refresh carrying its workbook id.
                    CreateViewModelLogEntry log = connection.Connection?.Id == null ? CreateViewModelLogEntry.CreateNewConnectionEntry(timer.ElapsedMilliseconds) :
                        CreateViewModelLogEntry.RefreshConnectionEntry(timer.ElapsedMilliseconds, connection.Core.ConnectionDefinition.WorkbookId, connection.Id);

                    log.WriteSerialisedData(ref timer, connection, query["id"].ToString(), WorkbookSession);
                }
                else
                {
                    WriteTimeToLog(ref timer, nameof(GetConnection));
                }

            }
        }

    }
}
