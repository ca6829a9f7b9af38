/*
 * Exposes connection operations to a web front end by mapping request paths to methods that return
 * JSON strings. The constructor registers every route: quick calls go into the inherited Handlers
 * table and awaitable ones into AsyncHandlers, with each lambda passing on the query dictionary
 * and any incoming JSON body. The shared methods here list the workbook's active connections,
 * filter them by capability, and describe connection types together with their authentication
 * methods. Anything tied to storing recent servers and connections, and to connecting, is left
 * abstract for subclasses.
 */
using Autofac;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Sql;
using TalmeVio.View.DataView;
using TalmeVio.Extensions;
using TalmeVio.Identity;
using TalmeVio.Model;
using static TalmeVio.Model.DatabaseCapabilities;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class ConnectionVueController : VueController
    {
        /// <summary>
        /// The base constructor runs first, so the inherited Handlers collection must already exist
        /// before CreateHandlers adds to it.
        /// </summary>
        public ConnectionVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
        {
            CreateHandlers();
        }
        public ConnectionViewModel ConnectionViewModel { get; private set; }
        private void CreateHandlers()
        {
            Handlers.Add("/getworkbookconnections", (args) => this.GetWorkbookConnections(args.parms));
            Handlers.Add("/getconntypes", (args) => this.GetConnectionTypes());
            Handlers.Add("/deleterecentconnections", (args) => this.DeleteRecentConnections(args.parms, args.incomingJson));
            Handlers.Add("/getrecentservers", (args) => this.GetRecentServers(args.parms));
            Handlers.Add("/getrecentconnections", (args) => this.GetRecentConnections(args.parms));
            Handlers.Add("/getactiveconnections", (args) => this.GetActiveConnections(args.parms));
            Handlers.Add("/getactiveconnectionswithcapability", (args) => this.GetConnectionsWithCapability(args.parms));
            Handlers.Add("/getconnectioncontext", (args) => this.GetContext());
            Handlers.Add("/connectionslogout", (args) => this.Logout(args.incomingJson));
            Handlers.Add("/getdatabasefolderchildren", (args) => this.GetDatabaseFolderChildren(args.parms));
            Handlers.Add("/setidentityprovider", (args) => this.SetConnectionIdentityProvider(args.parms));
            // AsyncHandlers is assigned a new dictionary rather than added to, so any async routes
            // set earlier are replaced by these seven. A repeated key in this initializer would
            // throw when the controller is constructed.
            AsyncHandlers = new Dictionary<string, Func<VueHandlerParameters, Task<string>>>
            {
                { "/getconnectioninfo", (args) => this.GetConnectionInfo(args.parms) },
                { "/checkconnection", (args) => this.CheckConnection(args.parms, args.incomingJson) },
                { "/getdatabases", (args) => this.GetDatabases(args.parms, args.incomingJson) },
                { "/getcubes", (args) => this.GetCubes(args.parms, args.incomingJson) },
                { "/addrecentconnection", (args) => this.AddRecentConnection(args.parms, args.incomingJson) },
                { "/getauthscript", (args) => this.GetAuthScript(args.parms, args.incomingJson) },
                { "/browsefile", (args) => this.BrowseFile(args.parms) },
            };
        }
        /// <summary>
        /// Implemented by subclasses; no route in this class calls it directly.
        /// </summary>
        protected abstract Task Connect(ConnectionViewModel conn, Dictionary<string, string> query);
        protected abstract string GetRecentServers(Dictionary<string, string> query);
        protected abstract Task<string> AddRecentConnection(Dictionary<string, string> query, string json);
        protected abstract string DeleteRecentConnections(Dictionary<string, string> query, string json);
        protected abstract string GetRecentConnections(Dictionary<string, string> query);
        /// <summary>
        /// The default reports that there is no connection context. Subclasses that have one
        /// override this.
        /// </summary>
        protected virtual string GetContext()
        {
            return JsonConvert.SerializeObject(new { context = false });
        }
        /// <summary>
        /// Returns "[]" when the query resolves to no workbook. Otherwise it lists the workbook's
        /// connections first and its relational connections after them, each shaped by
        /// GetConnectionInfoJson.
        /// </summary>
        public virtual string GetActiveConnections(Dictionary<string, string> query)
        {
            var workbook = this._ctrl.GetWorkbook(query);
            var result = new List<object>();
            if (workbook != null)
            {
                foreach (Connection conn in workbook.Connections)
                {
                    result.Add(this.GetConnectionInfoJson(conn));
                }
                foreach (RelationalConnection conn in workbook.RelationalConnections)
                {
                    result.Add(this.GetConnectionInfoJson(conn));
                }
                result.OrderBy(c => ((dynamic)c).Id);
            }
            return JsonConvert.SerializeObject(result);
        }
        /// <summary>
        /// Builds the list for one capability and then sorts it by connId, with a missing connId
        /// counted as 0. For example, ids 5, null and 2 come out as null, 2, 5, and OrderBy keeps
        /// ties in their input order.
        /// </summary>
        private string GetConnectionsWithCapability(Dictionary<string, string> query)
        {
            var workbook = this._ctrl.GetWorkbook(query);
            // Reading query["capability"] throws KeyNotFoundException when the key is absent,
            // because the dictionary indexer is used rather than TryGetValue.
            var capability = Enum.ParseEnum<Capabilities>(query["capability"]);
            var result = new List<dynamic>();
            if (workbook != null)
            {
                // A missing combineDorrilia key means false. A value other than "true" or "false"
                // (in any case) makes bool.Parse throw.
                var combineDorrilia = query.ContainsKey("combineDorrilia") && bool.Parse(query["combineDorrilia"]);

                // Get connections with requested capability
                var requestedCapabilityConnections = workbook.Connections.Where(c => DatabaseCapabilities.Enabled(dhl.DataEngine, c, capability));

                // Separate Dorrilia and non-Dorrilia connections
                var dorriliaConnections = requestedCapabilityConnections.Where(c => c.Type == ConnectionType.Lordanor).ToList();
                // This is a deferred query over workbook.Connections and is enumerated only once,
                // by the AddRange below. The Lordanor list was materialised with ToList above.
                var nonDorriliaConnections = requestedCapabilityConnections.Where(c => c.Type != ConnectionType.Lordanor);

                // Add non-Dorrilia connections directly
                result.AddRange(nonDorriliaConnections.Select(conn => this.GetConnectionInfoJson(conn, caption: ObjectDescriptionHelper.GetConnectionCaption(conn, false, true))));

                // Example: three Lordanor connections, two on model "M1" and one with no database,
                // form two groups. Only two entries are added, the first "M1" connection and the
                // model-less one, each captioned with false as the last argument.
                if (combineDorrilia)
                {
                    // Get one connection per Dorrilia model connection
                    foreach (var dorriliaConnectionGroup in this.GetDorriliaConnectionsGroupedByModel(dorriliaConnections))
                    {
                        // GroupBy keeps input order within a group, so this picks the earliest
                        // connection for each model in workbook order.
                        var connectionWithCapability = dorriliaConnectionGroup.Value.FirstOrDefault();
                        if (connectionWithCapability != null)
                        {
                            result.Add(this.GetConnectionInfoJson(connectionWithCapability, caption: ObjectDescriptionHelper.GetConnectionCaption(connectionWithCapability, false, false)));
                        }
                    }
                }
                else
                {
                    // Include all Dorrilia connections directly
                    result.AddRange(dorriliaConnections.Select(conn => this.GetConnectionInfoJson(conn, caption: ObjectDescriptionHelper.GetConnectionCaption(conn, false, true))));
                }

                // Order results
                result = result.OrderBy(c => c.connId ?? 0).ToList();
            }
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Connections whose Database is null share the empty-string key, so all model-less
        /// planning connections collapse into one group. The input is filtered again here, so
        /// non-Lordanor connections passed in are ignored.
        /// </summary>
        private Dictionary<string, List<Connection>> GetDorriliaConnectionsGroupedByModel(IEnumerable<Connection> connections)
        {
            return connections
                .Where(c => c.Type == ConnectionType.Lordanor) // Filter Dorrilia connections
                .GroupBy(c => c.Database?.Value ?? string.Empty) // Group by model
                .ToDictionary(g => g.Key, g => g.ToList()); // Convert to dictionary
        }

        /// <summary>
        /// caption starts as the raw ct.Type object and type as its text. The resolver can replace
        /// only type, so Id and the Name resource key change while Type still shows the underlying
        /// value.
        /// </summary>
        public object GetConnectionTypeJson(ConnectionTypeViewModel ct, bool isDefault = false)
        {
            object caption = ct.Type;
            var type = caption.ToString();
            var prefix = "";
            string policy = null;
            // LicenseAllowed starts from isDefault and is only ever raised to true, for Dorrilia
            // under the Dorrilia white label.
            var enabled = isDefault;
            // Example: a ConnectionType value with the Ims resolver gets the prefix "connType"
            // below, giving the Id and resource key "connTypeIMS".
            if (ct.ResolverType == ResolverTypes.Ims)
            {
                type = "IMS";
            }
            else if (ct.ResolverType == ResolverTypes.TalmeVioDemo)
            {
                type = "TALMEVIODEMO";
            }
            else if (ct.ResolverType == ResolverTypes.Sai360)
            {
                type = "Sai360";
            }

            // The prefix depends on the kind of value in ct.Type. An ODC file connection ends with
            // Id "connTypeOdc" and Type "Odc", and any other value keeps an empty prefix.
            if (caption is ConnectionType connType)
            {
                prefix = "connType";
                if (connType == ConnectionType.Dorrilia)
                {
                    if (WhiteLabelController.IsAvant(WhiteLabelController.WhiteLabel))
                    {
                        policy = "Avant";
                    }
                    if (WhiteLabelController.IsDorrilia(WhiteLabelController.WhiteLabel))
                    {
                        enabled = true;
                    }
                }
            }
            else if (caption is RelationalConnectionType)
            {
                prefix = "queryTableConn";
            }
            else if (caption == ConnectionViewModelBase.OdcFileConnection)
            {
                prefix = "";
                type = "connTypeOdc";
                caption = "Odc";
            }
            // SingleSignon is tri-state: false when the type offers no authentication methods,
            // true for Sql and LordanorSqlServer, and null for everything else.
            bool? idpsForConnectionType = null;
            // An empty authentication list is checked first, so it wins even for SqlServer or
            // Lordanor types.
            if (!this.GetConnectionAuthenticationTypes(ct).Any())
            {
                idpsForConnectionType = false;
            }
            else if (ConnectionType.SqlServer.Equals(ct.Type) || ConnectionType.Lordanor.Equals(ct.Type))
            {
                idpsForConnectionType = true;
            }

            // Logon is always false for Lordanor, whatever HasLogon says. Policy is "Avant" only
            // for the Dorrilia type under the Avant white label.
            return new
            {
                Id = prefix + type,
                Type = caption.ToString(),
                IsRelationalConn = caption is RelationalConnectionType,
                Name = TextResources.GetString(prefix + type),
                Server = ct.HasServer,
                Catalog = ct.HasDatabases,
                Cube = ct.HasCubes,
                File = ct.HasFilename,
                Logon = (!ConnectionType.Lordanor.Equals(ct.Type) && ct.HasLogon),
                AuthTypes = this.GetConnectionAuthenticationTypes(ct),
                Advanced = ct.HasExtraInfo,
                ShowConn = ct.ShowCustomConnectionString,
                ShowConnStringOverride = ct.ShowConnectionStringOverride,
                DatabasesCaption = ct.DatabasesCaption,
                CubesCaption = ct.CubesCaption,
                SingleSignon = idpsForConnectionType,
                ResolverType = ct.ResolverType,
                IsDefault = isDefault,
                ShowLogOut = ct.ShowLogOut,
                IsTalmeVioProxy = ct.IsTalmeVioProxy,
                Policy = policy,
                Enabled = ct.IsEnabled,
                LicenseAllowed = enabled,
                IdpsForConnectionType = new
                {
                    HasIdpsForConnectionType = ct.HasIdentityProviders,
                    SelectedIdpForConnectionType = ct.SelectedIdentityProvider,
                },
            };
        }

        private string SetConnectionIdentityProvider(Dictionary<string, string> query)
        {
            // The type must be present and name a ConnectionType in the Lordanor family. Otherwise
            // an error object is returned and the setting is left unchanged.
            if (query.ContainsKey("type") && System.Enum.TryParse(query["type"], out ConnectionType type) && type.IsLordanor())
            {
                // Reading query["idp"] throws KeyNotFoundException when the key is absent, even
                // after the type check has passed.
                var idp = Enum.ParseEnum<IdentityProviders>(query["idp"]);
                // The choice is written to the shared Lordanor settings object instead of a single
                // connection, so it applies to all later Lordanor use that reads those settings.
                dhl.Settings.LordanorSettings.IdP = idp;
                return JsonConvert.SerializeObject($"Set identity provider to {idp}");
            }
            return JsonConvert.SerializeObject(new
            {
                error = "Invalid connection type"
            });
        }

        /// <summary>
        /// The list always keeps the fixed order OAuth, UsernamePassword, AzureEndpoint, Saml,
        /// Cookies, Pat, skipping any method the type lacks. For example, a type with password and
        /// PAT gives [UsernamePassword, Pat].
        /// </summary>
        private List<AuthenticationTypes> GetConnectionAuthenticationTypes(ConnectionTypeViewModel ct)
        {
            var ret = new List<AuthenticationTypes>();

            if (ct.HasOAuthAuthenticationType)
            {
                ret.Add(AuthenticationTypes.OAuth);
            }
            if (ct.HasPasswordAuthenticationType)
            {
                ret.Add(AuthenticationTypes.UsernamePassword);
            }
            // AzureEndpoint needs the type flag and a present license check that allows it with
            // ResolverTypes.None. When LicenseCheck is null, the short-circuit && skips the call
            // and leaves Azure out.
            if (ct.HasAzureAuthenticationType && dhl.LicenseCheck != null && dhl.LicenseCheck.CanConnect(ct, ResolverTypes.None, AuthenticationTypes.AzureEndpoint))
            {
                ret.Add(AuthenticationTypes.AzureEndpoint);
            }
            if (ct.HasSamlAuthenticationType)
            {
                ret.Add(AuthenticationTypes.Saml);
            }
            if (ct.HasCookiesAuthenticationType)
            {
                ret.Add(AuthenticationTypes.Cookies);
            }
            if (ct.HasPatAuthenticationType)
            {
                ret.Add(AuthenticationTypes.Pat);
            }

            return ret;
        }

        /// <summary>
        /// type is an object, so subclasses receive either a connection or a relational connection
        /// type value, as GetConnectionTypeJson also handles both.
        /// </summary>
        protected abstract void AddRecentServer(object type, string serveraddress);

        /// <summary>
        /// Expects def.type.type as a string naming a RelationalConnectionType and
        /// def.type.relational as a bool. A missing member or a different runtime type throws at
        /// the dynamic access or cast.
        /// </summary>
        protected bool IsRelationalConnectionDef(dynamic def, out RelationalConnectionType relct)
        {
            // The & operator does not short-circuit, so relational is read and cast even when
            // parsing fails. relct holds the parsed value, or the enum default when parsing fails.
            return System.Enum.TryParse((string)def.type.type, out relct) & (bool)def.type.relational;
        }
    }
}
