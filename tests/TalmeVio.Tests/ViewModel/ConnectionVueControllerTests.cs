/*
 * Drives the site's connection controller against a live PostgreSQL server. Host, database, user,
 * password and port come from TALMEVIO_PG_ environment variables or local defaults. Each test
 * first calls CreateController, which fills the process-wide service provider and returns a
 * controller over a workbook that holds saved connection 5. The tests then send requests through
 * HandleRequest or GetConnection. They check that a saved connection loads by id alone and that a
 * new connection is built from a JSON definition. They also check that a wrong password fails only
 * when sign-in is required.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Npgsql;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Utility;
using Xunit;
using ExcelApplication = Microsoft.Office.Interop.Excel.ApplicationClass;
using SiteConnectionVueController = TalmeVio.Web.Site.ViewModel.ConnectionVueController;
using SiteVueController = TalmeVio.Web.Site.ViewModel.VueController;

namespace TalmeVio.Tests.ViewModel
{
	public class ConnectionVueControllerTests
	{
		/// <summary>
		/// An unset or empty variable gives the fallback.
		/// </summary>
		private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;

		/// <summary>
		/// What the program has once the licence check passed: the view models' registrations, the logger, a data engine
		/// that reaches PostgreSQL and the sign-in checker; the add-in's workbook holding a saved PostgreSQL connection of
		/// id 5 as the context's workbook, and a connection controller on that context (the site's, which needs no host).
		/// </summary>
		private static SiteConnectionVueController CreateController(string password, out RelationalConnection saved)
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			// The logger is registered under both its interface and its concrete type, and, like
			// the other registrations here, replaces whatever an earlier test left in the shared
			// service provider.
			ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
			ServiceProvider.RegisterSingleton(logger);
			TalmeVio.ViewModel.DependencyInjection.Inject();
			var de = new DataEngine(CultureInfo.InvariantCulture, logger);
			((IDataAccessorRegistrar)de).Register(RelationalConnectionType.PostgreSQL, ctx => new TalmeVio.Data.Sql.PostgreSQL.DataAccessor(ctx.Culture));
			ServiceProvider.RegisterSingleton(new DataAccessAuthenticationChecker(de, new WebAuthenticationCache()));

			var book = new TalmeVio.Excel.Model.Workbook(new ExcelApplication().Workbooks.Add(), de, CultureInfo.InvariantCulture, 1033, null);
			// Id 5 is the id the tests request, and the password argument decides whether the
			// server accepts the sign-in.
			saved = new RelationalConnection(RelationalConnectionType.PostgreSQL, Env("TALMEVIO_PG_HOST", "127.0.0.1"), Env("TALMEVIO_PG_DATABASE", "talmevio_test"), true)
			{
				Id = 5, PromptedUserID = Env("TALMEVIO_PG_USER", "talmevio"), PromptedPassword = password
			};
			saved.Properties["Port"] = Env("TALMEVIO_PG_PORT", "5432");
			book.RelationalConnections.Add(saved);

			var ctx = new ApplicationContext(de, book, new TalmeVio.Excel.Model.Settings.UserSettings(), null, null, logger, new LaunchDarklyFeatureService(null));
			// The context is also registered in the service provider before the controllers are
			// built on it.
			ServiceProvider.RegisterSingleton(ctx);
			return new SiteConnectionVueController(ctx, new SiteVueController(ctx, null), null, null, null);
		}

		[Fact]
		public async Task ASavedConnectionIsLoadedByItsIdAlone()
		{
			var ctrl = CreateController(Env("TALMEVIO_PG_PASSWORD", "talmevio"), out var saved);

			// The id travels as a string parameter, and the JSON response is read through dynamic.
			dynamic info = JObject.Parse(await ctrl.HandleRequest("/getconnectioninfo", new Dictionary<string, string> { { "id", "5" } }, ""));

			Assert.Equal(5, (int)info.connectionId);
			// A matching connection key shows that the saved connection was the one described.
			Assert.Equal(saved.GetConnectionKey(), (string)info.connectionKey);
		}

		[Fact]
		public async Task AConnectionADefinitionDescribesIsCreatedWithItsServerAndDatabase()
		{
			var ctrl = CreateController(Env("TALMEVIO_PG_PASSWORD", "talmevio"), out _);
			// The id "new" and a tabid ask for a connection built from this body, with no resolver
			// and no connection string override.
			var definition = new JObject
			{
				["id"] = "new", ["type"] = new JObject { ["type"] = "PostgreSQL", ["relational"] = true },
				["server"] = new JObject { ["name"] = Env("TALMEVIO_PG_HOST", "127.0.0.1") },
				["database"] = new JObject { ["name"] = Env("TALMEVIO_PG_DATABASE", "talmevio_test") },
				["resolverType"] = new JObject { ["type"] = "None" }, ["requireslogon"] = true,
				["userId"] = Env("TALMEVIO_PG_USER", "talmevio"), ["authenticationtype"] = "0", ["useConnectionStringOverride"] = false
			};

			dynamic info = JObject.Parse(await ctrl.HandleRequest("/getnewconnectioninfo", new Dictionary<string, string> { { "tabid", "1" } }, definition.ToString()));

			Assert.Equal(Env("TALMEVIO_PG_HOST", "127.0.0.1"), (string)info.server.name);
			Assert.Equal(Env("TALMEVIO_PG_DATABASE", "talmevio_test"), (string)info.database.name);
		}

		[Fact]
		public async Task ASavedConnectionTheServerRefusesLoadsOnlyWithoutSignIn()
		{
			var ctrl = CreateController("not the password", out var saved);
			var byId = new Dictionary<string, string> { { "id", "5" } };

			// With authorise false the stored instance comes back even though the password is
			// wrong, so no sign-in check has refused it.
			Assert.Same(saved, (await ctrl.GetConnection(byId, "", authorise: false)).Connection);
			var refused = await Assert.ThrowsAnyAsync<Exception>(() => ctrl.GetConnection(byId, ""));
			// 28P01 is PostgreSQL's SQLSTATE for an invalid password. It is looked for among the
			// exceptions inside what GetConnection threw.
			Assert.Equal("28P01", refused.FindException<PostgresException>()?.SqlState);
		}
	}
}
