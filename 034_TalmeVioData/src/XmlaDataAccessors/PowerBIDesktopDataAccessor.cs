/*
 * Finds running local Analysis Services engines (msmdsrv.exe) through WMI, names each one after
 * its parent application's window title, and lists their catalogs as databases. RefreshDatabases
 * builds the shared _instances map, which links each catalog name to its host, port and metadata.
 * CheckDatabases fills the map lazily, and ClearCache or ResetServerStates drop it so that the
 * next use rescans. Catalog rowsets are answered from the map, while cube rowsets and
 * connection-string building point the connection's Server at the owning instance. A less-specific
 * connection copies that change back to the original connection when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.AnalysisServices.AdomdClient;

using Serilog;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.XmlaDataAccessors
{
	public class PowerBIDesktopDataAccessor : AdomdDataAccessor
	{
		public PowerBIDesktopDataAccessor(CultureInfo currentCulture, IXmlaProviderFactory factory)
			: base(currentCulture, factory)
		{
		}

#region instances
		/// <summary>
		/// Describes one discovered engine, or one catalog of it when Metadata holds that catalog's
		/// rowset row; Port is -1 when no port file was found.
		/// </summary>
		class InstanceInfo
		{
			internal string Caption;
			internal string NamedInstance;
			internal int Port;
			internal Dictionary<string, string> Metadata;

			/// <summary>
			/// Port -1 gives "localhost", and port 51234 gives "localhost:51234".
			/// </summary>
			internal string DataSource
			{
				get
				{
					string ds = "localhost";
					if (Port != -1)
						ds += ":" + Port.ToString();

					return ds;
				}
			}
		}

		/// <summary>
		/// Maps each catalog name to the instance that owns it; null means not yet scanned, and an
		/// empty map means nothing was found.
		/// </summary>
		private Dictionary<string, InstanceInfo> _instances;
		/// <summary>
		/// Set while RefreshDatabases runs, so catalog requests made during the scan fall through
		/// to the base instead of reading the half-built map.
		/// </summary>
		private bool _refreshingDatabases = false;

		private void CheckDatabases()
		{
			if (_instances == null)
			{
				RefreshDatabases();
			}
		}

		[DllImport("user32.dll")]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxLength);

		private void RefreshDatabases()
		{
			try
			{
				_refreshingDatabases = true;

				_instances = new Dictionary<string, InstanceInfo>();

				var mc = new ManagementClass("Win32_Process");

				// The name match ignores case because of ToLowerInvariant.
				var processes = from ManagementObject p in mc.GetInstances()
								where p["Name"].ToString().ToLowerInvariant() == "msmdsrv.exe"
								select p;

				foreach (var p in processes)
				{
					// A failure for one process, such as a missing -s argument leaving
					// serverDllDir null for Path.Combine, or a non-numeric port file, lands in the
					// catch below and skips that process.
					try
					{
						var cmdLine = p["CommandLine"]?.ToString();
						int pid = int.Parse(p["ParentProcessId"].ToString());
						Process pproc = null;
						string appTitle = null;
						if (pid > 0)
						{
							pproc = Process.GetProcessById(pid);
							appTitle = pproc.MainWindowTitle;
						}
						// When MainWindowTitle is empty, the title is read from the main window
						// handle; the buffer holds 513 characters and at most 512 are requested.
						if (appTitle.IsNullOrEmpty() && pproc.MainWindowHandle != IntPtr.Zero)
						{
							StringBuilder sb = new StringBuilder(513);
							if (GetWindowText(pproc.MainWindowHandle, sb, sb.Capacity - 1) > 0)
							{
								appTitle = sb.ToString();
							}
						}

						// Processes whose parent shows no title are not listed.
						if (!appTitle.IsNullOrEmpty())
						{
							if (cmdLine != null)
							{
								var args = CommandLineToArgs(cmdLine);

								string namedPipeName = null;
								string serverDllDir = null;
								int instancePort = -1;
								// -n gives the named pipe and -s the server directory, each taken
								// from the argument that follows the switch.
								for (int a = 0; a < args.Length; a++)
								{
									if (args[a] == "-n")
									{
										namedPipeName = args[a + 1];
									}
									else if (args[a] == "-s")
									{
										serverDllDir = args[a + 1];
									}
								}

								string portFile = Path.Combine(serverDllDir, "msmdsrv.port.txt");
								if (File.Exists(portFile))
								{
									// The port file is read as UTF-16 text; without it the port
									// stays -1 and DataSource carries no port.
									instancePort = int.Parse(File.ReadAllText(portFile, Encoding.Unicode));
								}

								var newInfo = new InstanceInfo()
								{
									Caption = appTitle,
									NamedInstance = namedPipeName,
									Port = instancePort,
								};

								// Catalogs are listed by connecting to the instance itself with no
								// database set.
								var cats = GetCatalogs(new Connection(ConnectionType.AnalysisServices, newInfo.DataSource, null, null), null);
								foreach (var c in cats)
								{
									var createInfo = new InstanceInfo()
									{
										Caption = appTitle,
										NamedInstance = namedPipeName,
										Port = instancePort,
										Metadata = c,
									};

									// Each catalog gets its own entry keyed by CATALOG_NAME,
									// sharing the instance's caption, pipe and port; Add throws on
									// a name already present, so the catch skips that process's
									// remaining catalogs.
									_instances.Add(c["CATALOG_NAME"], createInfo);
								}
							}
						}
					}
					catch
					{
						// Ignoring processes with no named instance
					}
				}
			}
			finally
			{
				_refreshingDatabases = false;
			}
		}

		[DllImport("shell32.dll", SetLastError = true)]
		private static extern IntPtr CommandLineToArgvW(
			[MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

		/// <summary>
		/// Splits a command line by Windows shell rules and copies each wide string into a managed
		/// string before freeing the native block; a zero pointer raises Win32Exception from the
		/// last error.
		/// </summary>
		private static string[] CommandLineToArgs(string commandLine)
		{
			int argc;
			var argv = CommandLineToArgvW(commandLine, out argc);
			if (argv == IntPtr.Zero)
				throw new Win32Exception();
			try
			{
				var args = new string[argc];
				for (var i = 0; i < args.Length; i++)
				{
					// argv is an array of pointers, so entry i sits at byte offset i *
					// IntPtr.Size.
					var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
					args[i] = Marshal.PtrToStringUni(p);
				}

				return args;
			}
			finally
			{
				Marshal.FreeHGlobal(argv);
			}
		}

		/// <summary>
		/// Dropping _instances makes the next CheckDatabases rescan the processes.
		/// </summary>
		public override void ClearCache()
		{
			_instances = null;

			base.ClearCache();
		}

		public override void ResetServerStates()
		{
			_instances = null;

			base.ResetServerStates();
		}
#endregion

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			// Catalog rows are copies of each instance's metadata with CALROTIA_CATALOG_CAPTION
			// added, so callers that edit them leave the cache intact.
			if (Schema == Schemas.Catalogs && !_refreshingDatabases)
			{
				CheckDatabases();

				List<Dictionary<string, string>> rs = new List<Dictionary<string, string>>();
				foreach (var item in _instances.Values)
				{
					var newItem = new Dictionary<string, string>(item.Metadata);
					newItem["CALROTIA_CATALOG_CAPTION"] = GetDatabaseCaptionFromWindowTitle(item.Caption);
					rs.Add(newItem);
				}
				return rs;
			}
			else
			{
				InstanceInfo info;
				// Only Cubes requests need the map; the short-circuit keeps other schemas from
				// reading a map that may still be null.
				if (Schema == Schemas.Cubes)
					CheckDatabases();
				// Cube requests redirect the connection to the port of the instance that owns the
				// catalog.
				if (Schema == Schemas.Cubes && _instances.TryGetValue(Conn.Database.Value, out info))
				{
					UpdateConnectionFromInstance(Conn, info);
				}

				return base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);
			}
		}

		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			// A database that is set must exist in the map, or building the connection string
			// fails; the server is redirected before base writes its properties.
			if (Conn.Database.Value != null)
			{
				CheckDatabases();

				InstanceInfo info;
				if (!_instances.TryGetValue(Conn.Database.Value, out info))
					throw new Exception("Could not find Database \"" + Conn.Database.Value + "\"");

				UpdateConnectionFromInstance(Conn, info);
			}

			base.AddStandardConnectionProperties(Conn, sb);
		}

		/// <summary>
		/// XL3PbiDbCaption keeps the full window title, which UpdateRenamedConnection later uses to
		/// find the instance again.
		/// </summary>
		private static void UpdateConnectionFromInstance(Connection Conn, InstanceInfo instanceInfo)
		{
			Conn.Server = new StringVariable(instanceInfo.DataSource);
			Conn.Properties["CALROTIA_SERVER_CAPTION"] = "Power BI";
			Conn.Properties["CALROTIA_DATABASE_CAPTION"] = GetDatabaseCaptionFromWindowTitle(instanceInfo.Caption);

			Conn.Properties["XL3PbiDbCaption"] = instanceInfo.Caption;
		}

		/// <summary>
		/// With a stored caption, the first instance whose title equals it wins, and the Database
		/// is rewritten to that catalog name; if nothing matches, the connection stays unchanged.
		/// Without a stored caption, the lookup uses the current database name.
		/// </summary>
		public override void UpdateRenamedConnection(Connection Conn)
		{
			CheckDatabases();

			InstanceInfo foundInfo;
			if (Conn.Properties.ContainsKey("XL3PbiDbCaption"))
			{
				foreach (var database in _instances.Values)
				{
					if (database.Caption == Conn.Properties["XL3PbiDbCaption"])
					{
						Conn.Database = new StringVariable(database.Metadata["CATALOG_NAME"]);
						UpdateConnectionFromInstance(Conn, database);
						return;
					}
				}
			}
			else if (_instances.TryGetValue(Conn.Database.Value, out foundInfo))
			{
				UpdateConnectionFromInstance(Conn, foundInfo);
			}
		}

		/// <summary>
		/// LastIndexOf cuts at the last " - ", so "Sales - Q1 - App" gives "Sales - Q1"; a title
		/// without the separator is returned whole.
		/// </summary>
		private static string GetDatabaseCaptionFromWindowTitle(string winTitle)
		{
			//"ModelDesigner - AdventureWorksDW.pbi"
			int indexOf = winTitle.LastIndexOf(" - ");
			if (indexOf != -1)
				return winTitle.Substring(0, indexOf);

			return winTitle;
		}


#region Less Specific Connection
		protected internal override DataAccessorBase.LessSpecificConnection GetLessSpecificConnection(Connection conn, bool clearDatabase, bool clearCube, bool newSession)
		{
			return new PowerBILessSpecificConnection(this, conn, clearDatabase, clearCube, newSession);
		}

		/// <summary>
		/// When disposed, copies the server and caption properties set on the temporary connection
		/// back to the original, so a redirect made during the call is kept.
		/// </summary>
		protected class PowerBILessSpecificConnection : LessSpecificConnection
		{
			internal PowerBILessSpecificConnection(DataAccessorBase da, Connection conn, bool clearDatabase, bool clearCube, bool newSession)
				: base(da, conn, clearDatabase, clearCube, newSession)
			{
			}

			public override void Dispose()
			{
				CopySettingsBack();

				base.Dispose();
			}

			private void CopySettingsBack()
			{
				_originalConnection.Server = new StringVariable(Connection.Server.Value);
				// Only properties present on the temporary connection are copied; any others on
				// the original stay as they were.
				foreach (var p in new[] { "CALROTIA_SERVER_CAPTION", "CALROTIA_DATABASE_CAPTION", "XL3PbiDbCaption" })
				{
					if (Connection.Properties.TryGetValue(p, out var v))
						_originalConnection.Properties[p] = v;
				}
			}
		}
#endregion
	}
}
