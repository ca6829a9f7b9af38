/*
 * Parses command-line switches, registers the logger, feature-flag and tenancy services, and then
 * runs one of four modes: the interactive web configuration form, the SQL administration form, a
 * console database update, or database script generation. The assembly-resolve handler is attached
 * in Main before Startup runs, so assemblies that Startup needs can come from redirect entries or
 * from a sibling bin folder. Errors are shown in an exception form, except in silent mode, where
 * they are rethrown.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Forms;
using System.Resources;
using System.IO;
using TalmeVio.Repository.Admin;
using TalmeVio.Web.Config.Forms;
using System.Reflection;
using TalmeVio.Reflection;
using Assembly = System.Reflection.Assembly;

using TalmeVio.Features;
using TalmeVio.Identity;

namespace TalmeVio.Web.Config
{
	static class Program
	{
		/// <summary>
		/// Only one mode is kept, and the last mode switch on the command line wins. For example,
		/// "/silent /sqladmin" ends in SqlAdmin.
		/// </summary>
		private enum Mode
		{
			Standard,
			SqlAdmin,
			Silent,
			Script
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// The handler is subscribed before Startup is called. Assemblies referenced by
			// Startup's body are loaded when that method is first compiled, so they can already go
			// through this resolver.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			Startup(args);
		}

		private static void Startup(string[] args)
		{
			// register TalmeVio Logger as logger singleton
			ServiceProvider.RegisterSingleton<TalmeVioLogger>(TalmeVioLogger.Logger);
			// The same logger instance is registered under both its concrete type and its
			// interface, so either lookup gives one shared object.
			ServiceProvider.RegisterSingleton<ITalmeVioLogger>(TalmeVioLogger.Logger);
			
			// start Feature Service (undefined license context)
			var featureService = new LaunchDarklyFeatureService(new LaunchDarklyContext
			{
				Environment = new LaunchDarklyContext.ContextEnvironment("webconfig"),
				License = new LaunchDarklyContext.ContextLicense(string.Empty)
			});
			ServiceProvider.RegisterSingleton(featureService);
			// As with the logger, one feature service instance backs both the concrete and the
			// interface registration.
			ServiceProvider.RegisterSingleton<ILaunchDarklyFeatureService>(featureService);

			// register SingleTenantProvider as tenancy provider
			ServiceProvider.RegisterType<ITenantProvider, SingleTenantProvider>();

			// Declared outside the try so that the catch block can tell whether silent mode was
			// selected.
			var appMode = Mode.Standard;
			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				string server = null;
				string database = null;
				string poolUser = null;
				bool allowLegacySql = false;
				string scriptPath = null;
				bool trustSVRCert = false;

				// Switches are matched case-insensitively and unknown arguments are ignored. A
				// switch that takes a value consumes the next argument by advancing i, but only
				// when that argument exists; otherwise the variable stays null. For example,
				// "/server db01 /silent" sets server to "db01" and the mode to Silent.
				for (int i = 0; i < args.Length; i++)
				{
					switch (args[i].ToLower())
					{
						case "/sqladmin":
							appMode = Mode.SqlAdmin;
							break;
						case "/trustservercertificate":
							trustSVRCert = true;
							break;
						case "/silent":
							appMode = Mode.Silent;
							break;
						case "/script":
							if (i + 2 < args.Length)
							{
								// "/script" also sets database, so any "/database" switch that
								// comes later overwrites it. The reverse order also holds.
								database = args[i + 1];
								scriptPath = args[i + 2];
								i += 2;
							}
							appMode = Mode.Script;
							break;
						case "/server":
							if (i + 1 < args.Length)
							{
								server = args[i + 1];
								i += 1;
							}
							break;
						case "/database":
							if (i + 1 < args.Length)
							{
								database = args[i + 1];
								i += 1;
							}
							break;
						case "/apppooluser":
							if (i + 1 < args.Length)
							{
								poolUser = args[i + 1];
								i += 1;
							}
							break;
						case "/allowlegacysql":
							allowLegacySql = true;
							break;
					}
				}

				// allowLegacySql only affects the default form, poolUser only affects silent mode,
				// and trustSVRCert is used by SqlAdmin and Silent.
				switch (appMode)
				{
					case Mode.SqlAdmin:
						Application.Run(new SQLAdministration(server, database, trustSVRCert));
						break;

					case Mode.Silent:
						RunSilentMode(server, database, trustSVRCert, poolUser);
						break;

					case Mode.Script:
						CreateScript(database, scriptPath);
						break;

					default:
						Application.Run(new WebConfig(allowLegacySql));
						break;
				}
			}

			catch (Exception e)
			{
				// Silent mode errors should not be shown as a modal exception form
				if (appMode != Mode.Silent)
				{
					ExceptionForm.Show(e);
				}
				else
				{
					// A bare throw keeps the original stack trace, and no form is shown.
					throw;
				}
			}
		}

		/// <summary>
		/// Execute the command line process to update the DB and configure the web proxy.
		/// </summary>
		private static void RunSilentMode(string server, string database, bool trustServerCertificate, string appPoolUserName)
		{
			// "Database written." is printed only when the update check returns true. Nothing is
			// printed otherwise.
			string connectionString = SQLAdminController.GetConnectionString(server, database, trustServerCertificate);
			if (WebConfig.CheckRepositoryDatabaseUpdated(connectionString, appPoolUserName, true, null))
			{
				Console.WriteLine("Database written.");
			}
		}

		/// <summary>
		/// Create a script for initialising a new database.
		/// </summary>
		private static void CreateScript(string databaseName, string path)
		{
			DBUpdaterScriptWriter dbUpdater = new DBUpdaterScriptWriter();
			// The two writer calls run in this order on the same instance.
			dbUpdater.XL3CreateDatabase(databaseName, path);
			dbUpdater.CreateDatabase();
		}

		/// <summary>
		/// Resolve an assembly from the NuGet redirects or, failing that, from the relative bin directory.
		/// </summary>
		internal static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly result = null;
			try
			{
				int index = args.Name.IndexOf(',');
				if (index == -1)
				{
					return null;
				}

				// Redirect entries are checked before the file system, so a redirected name never
				// loads from the bin folder.
				if (NugetRedirects.TryGetRedirect(args.Name, out var redirect))
				{
					return Assembly.Load(redirect);
				}
				
				// not a NuGet redirect
				var appRoot = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
				// The simple name becomes a file name. For example, "Foo.Bar, Version=…" becomes
				// "Foo.Bar.dll".
				var assemblyFile = args.Name.Substring(0, index) + ".dll";
				if (TryLoadAssemblyRelative(appRoot, @"..\bin", assemblyFile, out result))
				{
					return result;
				}
			}
			catch
			{
				// Any exception during resolution returns null, so the load fails normally instead
				// of this handler throwing.
				result = null;
			}
			return result;
		}
				
		private static bool TryLoadAssemblyRelative(string entryAssemblyDir, string relativePath, string assemblyName, out Assembly loadedAssembly)
		{
			// The relative part is joined under the entry assembly folder. For example,
			// C:\App\Config with ..\bin and Foo.dll gives C:\App\Config\..\bin\Foo.dll, which the
			// file system resolves to C:\App\bin\Foo.dll.
			string fullPath = System.IO.Path.Combine(entryAssemblyDir, relativePath, assemblyName);
			if (File.Exists(fullPath))
			{
				loadedAssembly = Assembly.LoadFrom(fullPath);
				return true;
			}
			loadedAssembly = null;
			return false;
		}
	}
}
