/*
 * Wraps a Serilog logger so that each leveled write is checked against the enabled level, and its
 * message template and string property values are HTML-encoded before they reach Serilog. The
 * wrapper also records metrics, starts timers tied to an Activity, and pushes context properties.
 * The nested Configuration class looks for appsettings.json in the candidate directories in order.
 * From it, Configuration builds a pipeline with enrichers, destructuring policies, a hand-built
 * async File sink, the remaining JSON sinks and, when a connection string is present, Application
 * Insights. If any setup step throws, it returns a wrapper around the global Log.Logger instead.
 * The static fields holding the searched and found directories are filled by CreateLogger and read
 * afterwards by the config-path helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.IO;
using System.Reflection;
using TalmeVio.Logging;
using Destructurama;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Configuration;
using Serilog.Context;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.File;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Configuration;
using Serilog.Parsing;
using Serilog.Settings.Configuration;
using SerilogTimings.Extensions;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Timer = TalmeVio.Logging.Timer;

namespace TalmeVio
{
    /// <summary>
    /// Callers of the Serilog.ILogger members, which are implemented explicitly, convert their
    /// level by cast and land in the same public Write overloads. Those callers therefore get the
    /// same level check and encoding, except BindProperty and Write(LogEvent), which pass straight
    /// through.
    /// </summary>
    public class TalmeVioLogger : ITalmeVioLogger, Serilog.ILogger, IMetricRecorder
    {
        /// <summary>
        /// Wraps whatever Log.Logger holds when this type is first initialised. The wrapper keeps
        /// that reference, so a later assignment to Log.Logger alone does not reach it;
        /// CreateDefaultLogger replaces both together.
        /// </summary>
        public static TalmeVioLogger Logger { get; set; } = new TalmeVioLogger(Log.Logger);

        /// <summary>
        /// Instance properties carry per-call options into CreateLogger. The directory fields are
        /// static, so every Configuration instance shares the result of the most recent search.
        /// </summary>
        public class Configuration
        {
			/// <summary>
			/// Looked for in each candidate directory, and loaded relative to the directory where
			/// it is found.
			/// </summary>
			const string configFileName = "appsettings.json";

			public static readonly string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

			/// <summary>
			/// Handed to TalmeVioAppInsightsLogger only when a telemetry client is created;
			/// otherwise it is not read.
			/// </summary>
			public SpanNaming SpanNaming { get; set; }
			/// <summary>
			/// Becomes the default template for the hand-built File sink, and the JSON entry's
			/// outputTemplate overrides it. If both are null, CreateDefaultFileFormatter falls back
			/// to the JSON formatter.
			/// </summary>
			public string FileOutputTemplate { get; set; }

			/// <summary>
			/// Holds the exact array passed to CreateLogger, in search order. It stays set after
			/// CreateLogger returns, even when no file was found.
			/// </summary>
			private static string[] _possibleConfigFileDirs;
			/// <summary>
			/// Assigned only when a directory contains the config file, and nothing here resets it
			/// to null. Its value therefore carries over into later CreateLogger calls.
			/// </summary>
			private static string _usedConfigFileDir;
			private static int? _currentConfigCount = null;

			/// <summary>
			/// Runs before the first use of any Configuration member, so the Activity ID format is
			/// fixed before any logger built here can create an Activity.
			/// </summary>
			static Configuration()
			{
                //Ensure Activity.Id is set as soon as activities are created (to ensure there's no events that use an activity without it's id set)
                Activity.DefaultIdFormat = ActivityIdFormat.W3C;
                // With this set, new activities take the W3C format even when their parent uses
                // another format.
                Activity.ForceDefaultIdFormat = true;
            }

			/// <summary>
			/// Returns the directory root for config file(s) after CreateLogger has been called.
			/// It will return the directory of the config file that was found.
			/// </summary>
			/// <returns></returns>
			public static string GetUsedConfigFileDir()
			{
				// Returns the directory where the file was found. If none was found, it returns
				// the first candidate, so a caller may get a directory with no appsettings.json in
				// it.
				if (_usedConfigFileDir != null)
				{
					return _usedConfigFileDir;
				}
				// Null before any search, or when CreateLogger was given an empty array. For
				// example, with candidates ["a","b"] and no file in either, this yields "a".
				return _possibleConfigFileDirs?.Length > 0 ? _possibleConfigFileDirs[0] : null;
			}

			/// <summary>
			/// Returns the root for appsettings.json after CreateLogger has been called.
			/// It will return the appsettings.json that was found.
			/// </summary>
			/// <returns></returns>
			public static string GetUsedConfigFilePath()
			{
				// The combined path is not checked for existence, so it can point at a missing
				// file when the search found nothing.
				string unusedConfigFileDir = GetUsedConfigFileDir();
				return unusedConfigFileDir != null ? Path.Combine(unusedConfigFileDir, configFileName) : null;
			}

			/// <summary>
			/// Returns the next directory root that was searched for config file(s) after CreateLogger has been called.
			/// It will return null once the search reaches the end of the candidate directories.
			/// </summary>
			/// <returns></returns>
			public static string GetSecondaryConfigFileDir()
			{
				// Returns the first candidate that differs from the found directory, not the one
				// after it. For candidates ["a","b","c"] with the file in "b", the result is "a";
				// with the file in "a", it is "b".
				if (_usedConfigFileDir != null)
				{
					string usedDir = GetUsedConfigFileDir();
					// Compared with ordinal string equality, so the same folder written
					// differently (trailing slash or different case) counts as a different
					// directory. Returns null when every candidate equals the used one.
					foreach (string possibleDir in _possibleConfigFileDirs)
					{
						if (possibleDir != usedDir)
						{
							return possibleDir;
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Returns the next root for appsettings.json after CreateLogger has been called.
			/// It will return null once the search reaches the end of the candidate directories.
			/// </summary>
			/// <returns></returns>
			public static string GetSecondaryConfigFilePath()
			{
				// Null whenever GetSecondaryConfigFileDir is null, including when no config file
				// was found at all.
				string unusedConfigFileDir = GetSecondaryConfigFileDir();
				return unusedConfigFileDir != null ? Path.Combine(unusedConfigFileDir, configFileName) : null;
			}

			
			/// <summary>
			/// Replaces both the static wrapper and Serilog's global logger. Static Log calls then
			/// go through this wrapper and its encoding. On fallback, the new wrapper wraps the
			/// previous Log.Logger.
			/// </summary>
			public void CreateDefaultLogger(string configFileDir, string outputFileDir)
			{
				Logger = CreateLogger(new[] { configFileDir }, outputFileDir);
				Log.Logger = Logger;
			}
			
			/// <summary>
			/// Same as the single-directory overload, with the candidates searched in the given
			/// order.
			/// </summary>
			public void CreateDefaultLogger(string[] configFileDirs, string outputFileDir)
			{
				Logger = CreateLogger(configFileDirs, outputFileDir);
				Log.Logger = Logger;
			}

			/// <summary>
			/// Builds the Serilog pipeline in a fixed order: enrichers and policies, the async File
			/// sink, the level override, blanking the JSON File entry, reading the rest of the
			/// JSON, then Application Insights. Any exception along the way, including a bad value
			/// parsed from config, lands in the catch block and yields a plain wrapper.
			/// </summary>
			public TalmeVioLogger CreateLogger(string[] configFileDirs, string outputFileDir)
			{
				TalmeVioLogger logger;

				try
				{
					// Set before the pipeline is built, because ResourceEnricher below is
					// constructed from TelemetryResource.Current. It is replaced even when no
					// config file is found.
					TelemetryResource.Current = TelemetryResource.FromConfiguration();

					// Recorded before the search so the GetUsed/GetSecondary helpers can report
					// candidates even when nothing is found.
					_possibleConfigFileDirs = configFileDirs;

					// Find the config file
					foreach (string checkConfigFileDir in configFileDirs)
					{
						// Because config file might not exist and we don't want errors to appear on screen.
						Trace.WriteLine($"Looking for log config file in {checkConfigFileDir}");

						// The first directory that has the file wins, and later candidates are not
						// checked.
						if (File.Exists(Path.Combine(checkConfigFileDir, configFileName)))
						{
							_usedConfigFileDir = checkConfigFileDir;
							break;
						}
					}

					// Without a config file there are no sinks, no enrichers and no Application
					// Insights. The result is only a wrapper over the current Log.Logger, with the
					// null metric recorder.
					if (_usedConfigFileDir == null)
					{
						// Because config file might not exist and we don't want errors to appear on screen.
						Trace.WriteLine("No log config file found");
						return new TalmeVioLogger(Log.Logger);
					}

					string configFilePath = Path.Combine(_usedConfigFileDir, configFileName);

					// The JSON file is registered as optional with reload on change. The level and
					// File-entry edits below are made on the built providers in memory.
					var builder = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
						.SetBasePath(_usedConfigFileDir)
						.AddJsonFile(configFileName, true, true);

					var configuration = builder.Build();
					
					// Finds the WriteTo entry named exactly "File" and remembers its provider and
					// index. Both the async sink and the blanking step below use them.
					var (fileConfigProvider, fileConfigProviderIndex) = GetSinkFor(configuration, "File");

					var (_, _) = GetSinkFor(configuration, "ApplicationInsights");

					// Enrich.FromLogContext is what makes PushProperty values appear on events.
					// The four custom destructuring policies apply when a value is logged with the
					// @ operator or destructured explicitly.
					var loggerConfiguration = new LoggerConfiguration()
						.Enrich.FromLogContext()
					    .Enrich.With(new HttpExceptionEnricher())
						.Enrich.With(new ActivityEnricher())
						.Enrich.With(new ResourceEnricher(TelemetryResource.Current))
						.Destructure.UsingAttributes()
						.Destructure.With<DbParameterDestructuringPolicy>()
						.Destructure.With<DataTableDestructuringPolicy>()
						.Destructure.With<NameValueCollectionDestructuringPolicy>()
						.Destructure.With<IVariableDestructuringPolicy>();

					// Only a JSON File entry turns on the hand-built async File sink. Without one,
					// no file is written unless another JSON sink does so.
					if (fileConfigProvider != null)
					{
						// The callback runs as this sink is configured. It looks the File entry up
						// by name, so it has to run before that name is blanked further down.
						loggerConfiguration = loggerConfiguration.WriteTo.Async(
							a => GetAsyncFileConfiguration(a, configuration, outputFileDir, FileOutputTemplate));
					}

					// The first non-null source wins: appSettings, then the environment variable,
					// then the connection-strings entry. An empty appSettings value stops the
					// chain, and the IsNullOrEmpty check below then leaves Application Insights
					// off.
					string appInsightsConnectionString =
						System.Configuration.ConfigurationManager.AppSettings["ApplicationInsightsConnectionString"] ??
						Environment.GetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING") ??
						System.Configuration.ConfigurationManager.ConnectionStrings["ApplicationInsights"]?.ConnectionString;

					// Stored before CreateTelemetryClient runs, because CreateTelemetryConfig
					// reads it from this static property.
					TalmeVioAppInsightsLogger.ConnectionString = appInsightsConnectionString;
					
					string appInsConnStr = appInsightsConnectionString;

					LogEventLevel? logLevel = null;
					// The environment variable takes precedence over appSettings. LogEventLevel
					// here is the nested enum, whose names match Serilog's.
					string logLevelStr = Environment.GetEnvironmentVariable("LogEventLevel") ?? System.Configuration.ConfigurationManager.AppSettings["LogEventLevel"];

					if (logLevelStr != null)
					{
						logLevel = Enum.ParseEnum<LogEventLevel>(logLevelStr);
					}

					// Trace output is used because no logger exists yet. Only whether the
					// connection string is set is printed, never its value.
					Trace.WriteLine($"logLevel = {logLevel}");
					Trace.WriteLine($"appInsConnStr set = {!appInsConnStr.IsNullOrEmpty()}");

					// An explicit level is written into every provider as its enum name (for
					// example "Warning"), so ReadFrom.Configuration sees it whichever provider it
					// consults.
					if (logLevel != null)
					{
						foreach (var configProvider in configuration.Providers)
						{
							// I tried leaving this out but it didn't work, the only way to get a consistent override
							// value for the log event level is to overwrite (or create) the value in all the config
							// providers.
							configProvider.Set("Serilog:MinimumLevel", logLevel.Value.ToString());
						}
					}
					else
					{
						// With no override, the level is only read, and it is used solely for the
						// Application Insights sink. If the JSON uses the object form of
						// MinimumLevel (with a Default key), no plain value exists at this key,
						// logLevel stays null, and Information is used below.
						foreach (var configProvider in configuration.Providers)
						{
							if (configProvider.TryGet("Serilog:MinimumLevel", out string configProviderVal))
							{
								logLevel = Enum.ParseEnum<LogEventLevel>(configProviderVal);
								break;
							}
						}
					}

					// The JSON File entry is already served by the async File sink above, so its
					// name is blanked and the reader skips it instead of adding a second File sink.
					if (fileConfigProvider != null)
					{
						fileConfigProvider.Set($"Serilog:WriteTo:{fileConfigProviderIndex}:Name", string.Empty);
					}

					// Runs after the enrichers, the async File sink and the level override, so
					// everything else in the JSON Serilog section is added on top of them.
					loggerConfiguration = loggerConfiguration.ReadFrom.Configuration(configuration);

					// Stays null unless a connection string is present. This null decides both the
					// metric recorder and the logger type below.
					TelemetryClient telemetryClient = null;

					if (!appInsConnStr.IsNullOrEmpty())
					{
						// Overridable through CreateTelemetryClient and CreateTelemetryConfig. The
						// client is also published on TalmeVioAppInsightsLogger for use outside
						// this pipeline.
						telemetryClient = CreateTelemetryClient();
						// Falls back to Information when neither the environment, appSettings nor
						// the JSON gave a plain level. The cast relies on the two enums sharing
						// member order.
						var level = GetSerilogEventLevel(logLevel.GetValueOrDefault(LogEventLevel.Information));
						TalmeVioAppInsightsLogger.TelemetryClient = telemetryClient;
						// Adds the sink on top of whatever ReadFrom.Configuration already added.
						// Events are sent as traces at or above the chosen level.
						loggerConfiguration.WriteTo.ApplicationInsights(telemetryClient, TelemetryConverter.Traces, level);
					}

					var serilogLogger = loggerConfiguration.CreateLogger();
					// Metrics go to Application Insights only when a client exists; otherwise
					// every Count, Gauge and Histogram call ends in the null recorder.
					var recorder = telemetryClient != null
						? new AppInsightsMetricRecorder(telemetryClient)
						: (IMetricRecorder)NullMetricRecorder.Instance;

					// The declared type stays TalmeVioLogger. With a telemetry client, the runtime
					// type is the App Insights subclass, which receives the span naming.
					logger = telemetryClient == null
						? new TalmeVioLogger(serilogLogger, recorder)
						: new TalmeVioAppInsightsLogger(serilogLogger, recorder, SpanNaming);
				}
				catch (Exception ex)
				{
					// Walks the whole InnerException chain to Trace, so a configuration parse
					// error wrapped by a loader is still visible.
					for (Exception exT = ex; exT != null; exT = exT.InnerException)
					{
						Trace.WriteLine(exT.Message);
						Trace.WriteLine(exT.StackTrace);
					}
					// The fallback wraps the current Log.Logger with the null recorder, the same
					// as when no config file exists.
					logger = new TalmeVioLogger(Log.Logger);
				}

				return logger;
			}
			
			/// <summary>
			/// Starts from the library defaults and sets only the connection string taken from the
			/// static property.
			/// </summary>
			protected virtual TelemetryConfiguration CreateTelemetryConfig()
			{
				TelemetryConfiguration telemetryConfig = TelemetryConfiguration.CreateDefault();
				telemetryConfig.ConnectionString = TalmeVioAppInsightsLogger.ConnectionString;
				return telemetryConfig;
			}

			/// <summary>
			/// Called only when a connection string is present. The client takes the configuration
			/// built by CreateTelemetryConfig.
			/// </summary>
			protected virtual TelemetryClient CreateTelemetryClient()
			{
				return new TelemetryClient(CreateTelemetryConfig());
			}

			private static int GetNextConfigIndex(string configFile)
			{
				if (_currentConfigCount == null)
				{
					try
					{
						dynamic j = JsonConvert.DeserializeObject(File.ReadAllText(configFile));
						// need to add a dll otherwise it doesn't get into the build and this fails at runtime
						// See: https://github.com/aspnet/Announcements/issues/287
						_currentConfigCount = ((JArray)j.Serilog.WriteTo).Count;
					}
					catch (Exception ex)
					{
						for (Exception exT = ex; exT != null; exT = exT.InnerException)
						{
							Trace.WriteLine(exT.Message);
							Trace.WriteLine(exT.StackTrace);
						}
						_currentConfigCount = 0;
					}
				}
				int ret = _currentConfigCount.Value;
				_currentConfigCount = ret + 1;
				return ret;
			}
			
			private static void ReferenceDlls()
			{
			}
			
			/// <summary>
			/// Scans each provider's WriteTo entries from index 0 upward and stops at the first
			/// missing index. For WriteTo [Console, File], it returns that provider and 1. Entries
			/// after a gap in the indexes are not seen. The name match is case-sensitive.
			/// </summary>
			private static (IConfigurationProvider, int) GetSinkFor(IConfigurationRoot configuration, string name = "File")
			{
				foreach (var configProvider in configuration.Providers)
				{
					for (int i=0 ; ; ++i)
					{
						// A blanked name (empty string) is still found by TryGet, so the scan
						// continues past an entry blanked earlier instead of stopping there.
						if (configProvider.TryGet($"Serilog:WriteTo:{i}:Name", out string pathVal))
						{
							if (pathVal == name)
							{
								return (configProvider, i);
							}
						}
						else
						{
							break;
						}
					}
				}

				// Null provider and -1 mean no entry by that name in any provider.
				return (null, -1);
			}

			/// <summary>
			/// A null template gives JSON output; otherwise the template is rendered as text. Both
			/// are wrapped so that each event stays on one physical line.
			/// </summary>
			public static ITextFormatter CreateDefaultFileFormatter(string outputTemplate = null, IFormatProvider formatProvider = null)
			{
				return outputTemplate == null
					? (ITextFormatter)new RemoveCrLfFormatter(new JsonLogFormatter())
					: (ITextFormatter)new RemoveCrLfFormatter(new MessageTemplateTextFormatter(outputTemplate, formatProvider));
			}

			/// <summary>
			/// Starts from built-in defaults, then replaces each value whose Args key is present in
			/// the JSON File entry. Values are parsed strictly, so a malformed number, boolean,
			/// TimeSpan, culture or encoding throws up into CreateLogger's catch.
			/// </summary>
			private static LoggerConfiguration GetAsyncFileConfiguration (LoggerSinkConfiguration sinkConfig,
				IConfigurationRoot configuration,
				string folderPath,
				string defaultOutputTemplate,
				string name = "File")
			{
				// Used when the entry has no path, and for the fallback sink below. It is always
				// combined with folderPath.
				string path = "error.log"; // default
				// The default enum value is Verbose, so without restrictedToMinimumLevel the sink
				// itself filters nothing.
				Serilog.Events.LogEventLevel restrictedToMinimumLevel = default;
				string outputTemplate = defaultOutputTemplate;
				IFormatProvider formatProvider = null;
				// 1073741824 bytes is 1024 × 1024 × 1024, a 1 GiB cap per file.
				long? fileSizeLimitBytes = 1073741824;
				LoggingLevelSwitch levelSwitch = null;
				bool buffered = false;
				bool shared = false;
				TimeSpan? flushToDiskInterval = null;
				// The default RollingInterval is Infinite, so the file does not roll by time
				// unless the entry sets rollingInterval.
				RollingInterval rollingInterval = default;
				bool rollOnFileSizeLimit = false;
				// Keeps at most 31 files unless the entry overrides it.
				int? retainedFileCountLimit = 31;
				Encoding encoding = null;
				FileLifecycleHooks hooks = null;
				TimeSpan? retainedFileTimeLimit = null;

				// Looks the entry up again by name. This only finds it while the name has not yet
				// been blanked in CreateLogger.
				var (fileConfigProvider, fileConfigProviderIndex) = GetSinkFor(configuration, name);

				// Without a matching entry, every default is used, and the formatter follows
				// defaultOutputTemplate (JSON when it is null).
				if (fileConfigProvider == null)
				{
					// Path.Combine throws on a null folderPath. Inside CreateLogger, that becomes
					// the fallback logger.
					string logPath = Path.Combine(folderPath, path);

					return sinkConfig.File(CreateDefaultFileFormatter(defaultOutputTemplate),
						logPath,
						restrictedToMinimumLevel,
						fileSizeLimitBytes,
						levelSwitch,
						buffered,
						shared,
						flushToDiskInterval,
						rollingInterval,
						rollOnFileSizeLimit,
						retainedFileCountLimit,
						encoding,
						hooks,
						retainedFileTimeLimit);
				}
				
				// Carefully pick out the file params we need, from whatever's in the configuration.

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:path", out string pathVal))
				{
					// A relative path is appended to folderPath. An absolute one replaces it
					// entirely, because Path.Combine keeps only the rooted part: "D:\x.log" stays
					// "D:\x.log".
					path = pathVal;
				}

				// Parsed as the nested enum and passed on to Serilog's File sink, which relies on
				// both enums sharing member order.
				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:restrictedToMinimumLevel", out string restrictedToMinimumLevelVal))
				{
					restrictedToMinimumLevel = Enum.ParseEnum<Serilog.Events.LogEventLevel>(restrictedToMinimumLevelVal);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:outputTemplate", out string outputTemplateVal))
				{
					outputTemplate = outputTemplateVal;
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:formatProvider", out string formatProviderVal))
				{
					formatProvider = CultureInfo.CreateSpecificCulture(formatProviderVal);
				}

				// Parsed with the invariant culture, so a value such as "1,000" fails rather than
				// being read by the local number format.
				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:fileSizeLimitBytes", out string fileSizeLimitBytesVal))
				{
					fileSizeLimitBytes = long.Parse(fileSizeLimitBytesVal, CultureInfo.InvariantCulture);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:buffered", out string bufferedVal))
				{
					buffered = bool.Parse(bufferedVal);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:shared", out string sharedVal))
				{
					shared = bool.Parse(sharedVal);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:flushToDiskInterval", out string flushToDiskIntervalVal))
				{
					// Uses the invariant TimeSpan format, so "00:00:05" means a five-second flush.
					flushToDiskInterval = TimeSpan.Parse(flushToDiskIntervalVal, CultureInfo.InvariantCulture);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:rollingInterval", out string rollingIntervalVal))
				{
					rollingInterval = Enum.ParseEnum<RollingInterval>(rollingIntervalVal);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:rollOnFileSizeLimit", out string rollOnFileSizeLimitVal))
				{
					rollOnFileSizeLimit = bool.Parse(rollOnFileSizeLimitVal);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:retainedFileCountLimit", out string retainedFileCountLimitVal))
				{
					retainedFileCountLimit = int.Parse(retainedFileCountLimitVal, CultureInfo.InvariantCulture);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:encoding", out string encodingVal))
				{
					// Takes an encoding name such as "utf-8"; an unknown name throws.
					encoding = Encoding.GetEncoding(encodingVal);
				}

				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:retainedFileTimeLimit", out string retainedFileTimeLimitVal))
				{
					retainedFileTimeLimit = TimeSpan.Parse(retainedFileTimeLimitVal, CultureInfo.InvariantCulture);
				}

				// The custom formatter, when given, is used as is: it is not wrapped by
				// RemoveCrLfFormatter, and outputTemplate and formatProvider are not applied to
				// it.
				ITextFormatter fileTextFormatter;
				// Expects "TypeName, AssemblyName". For "My.Fmt, MyAsm", MyAsm is loaded and
				// My.Fmt is resolved in it. Parts after the second comma are ignored, and a value
				// without a comma throws.
				if (fileConfigProvider.TryGet($"Serilog:WriteTo:{fileConfigProviderIndex}:Args:formatter", out string formatter))
				{
					// This is the type name of the formatter, from the config parameters.
					string[] nametype = formatter.Split(',').Select(x => x.Trim()).ToArray();
					// Create type of the formatter
					var type = Assembly.Load(nametype[1]).GetType(nametype[0]);
					// Find the first constructor
					var constructor = type.GetConstructors().First();
					// Whichever constructor reflection lists first is used, and every argument is
					// passed as null.
					var parameters = constructor.GetParameters();
					// Yes, we have to specify the matching parameters.
					fileTextFormatter = (ITextFormatter)constructor.Invoke(new object[parameters.Length]);
				}
				else
				{
					fileTextFormatter = CreateDefaultFileFormatter(outputTemplate, formatProvider);
				}

				// Same combination rule as the default branch: relative paths go under folderPath,
				// absolute ones stand alone.
				string logFilePath = Path.Combine(folderPath, path);

				return sinkConfig.File(fileTextFormatter,
					logFilePath,
					restrictedToMinimumLevel,
					fileSizeLimitBytes,
					levelSwitch,
					buffered,
					shared,
					flushToDiskInterval,
					rollingInterval,
					rollOnFileSizeLimit,
					retainedFileCountLimit,
					encoding,
					hooks,
					retainedFileTimeLimit);
			}

			/// <summary>
			/// Reduces a database parameter to its name and value only, leaving out the other
			/// members of the parameter.
			/// </summary>
			private class DbParameterDestructuringPolicy : IDestructuringPolicy
			{
				public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
				{
					if (value is DbParameter dbParameter)
					{
						// Destructures the anonymous object, so a complex parameter value is
						// expanded rather than turned into a string.
						result = propertyValueFactory.CreatePropertyValue(new 
						{
							dbParameter.ParameterName,
							dbParameter.Value
						}, true);
						return true;
					}

					result = null;
					return false;
				}
			}

			/// <summary>
			/// Logs a table as its column names and at most its first 10 rows. An empty table gives
			/// empty lists.
			/// </summary>
			private class DataTableDestructuringPolicy : IDestructuringPolicy
			{
				public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
				{
					if (value is DataTable table)
					{
						// Both sequences are lazy and are enumerated when CreatePropertyValue
						// walks the anonymous object, not here.
						var columns = table.Columns.Cast<DataColumn>()
							.Select(col => col.ColumnName);
						
						// Each row becomes its ItemArray, in column order, so values line up with
						// the Columns list by position.
						var data = table.Rows.Cast<DataRow>().Take(10)
							.Select(row => row.ItemArray);

						result = propertyValueFactory.CreatePropertyValue(new
						{
							Columns = columns,
							Rows = data
						}, true);

						return true;
					}

					result = null;
					return false;
				} 
			}

			/// <summary>
			/// Logs the collection as a dictionary. Multiple values under one key come from the
			/// indexer as a single comma-joined string, so Add("a","1") and Add("a","2") give "a" =
			/// "1,2".
			/// </summary>
			private class NameValueCollectionDestructuringPolicy : IDestructuringPolicy
			{
				public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
				{
					if (value is NameValueCollection nameValues)
					{
						// A null key is dropped, because ToDictionary cannot take a null key.
						var obj = nameValues.AllKeys.Where(key => key != null).ToDictionary(key => key, key => nameValues[key]);

						result = propertyValueFactory.CreatePropertyValue(obj, true);
						return true;
					}

					result = null;
					return false;
				}
			}

			/// <summary>
			/// Projects the variable into an anonymous object, so the logged property names are
			/// exactly Name, boxedvalue, underlyingvalue and Formattedvalue, with that casing.
			/// </summary>
			private class IVariableDestructuringPolicy : IDestructuringPolicy
			{
				public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
				{
					if (value is IVariable variable)
					{
						var obj = new 
						{ 
							Name = variable.Name, 
							boxedvalue = variable.BoxedValue, 
							underlyingvalue = variable.UnderlyingValue, 
							Formattedvalue = variable.FormattedValue 
						};

						result = propertyValueFactory.CreatePropertyValue(obj, true);
						return true;
					}

					result = null;
					return false;
				}
			}
		}

		/// <summary>
		/// Makes sure each event occupies a single line of output. Line breaks inside an event are
		/// written as the two-character escapes \n and \r.
		/// </summary>
		public class RemoveCrLfFormatter : ITextFormatter
		{
			private readonly ITextFormatter _textFormatter;
			/// <summary>
			/// Only the initial capacity of the buffer; longer output grows it.
			/// </summary>
			const int DefaultWriteBuffer = 256;

			public RemoveCrLfFormatter(ITextFormatter textFormatter)
			{
				_textFormatter = textFormatter;
			}

			public void Format(LogEvent logEvent, TextWriter output)
			{
				// Write out the body to a string.
				var stringWriter = new StringWriter(new StringBuilder(DefaultWriteBuffer));
				// The inner formatter writes into the buffer first, so its output can be inspected
				// and rewritten before anything reaches the file.
				_textFormatter.Format(logEvent, stringWriter);
				var body = stringWriter.ToString();
				// Text without CR or LF is written unchanged, with no trimming.
				if (body.IndexOfAny(new[] { '\r', '\n' }) > -1)
				{
					// Surrounding whitespace is trimmed first, so the inner formatter's trailing
					// newline disappears instead of becoming an escape. For example, "a\nb\r\n"
					// becomes a\nb written with a literal backslash and n.
					body = body.Trim().Replace("\n", @"\n").Replace("\r", @"\r");
				}
				// At present there is no way to switch off the output of the final new line, which is passed along in the last parameter to the write
				output.WriteLine(body);
				// Flushed after every event, so the text reaches the wrapped writer without
				// waiting for its own buffer.
				output.Flush();
			}
		}
		
        /// <summary>
        /// The :l format makes Serilog render the two IDs without the quotes it puts around
        /// strings.
        /// </summary>
        public const string TraceMessageTemplate = "Trace info: TraceId={TraceId:l}, SpanId={SpanId:l}";

        /// <summary>
        /// Caps non-scalar values copied by BindOperation. Truncate keeps the result at exactly
        /// 1024 characters.
        /// </summary>
        const int MaxBoundValueLength = 1024;

        /// <summary>
        /// Property names used with the context and enrichment members, plus the matching header
        /// names below.
        /// </summary>
        public static class Properties
        {
            public const string AspNetSessionId = "AspNet-Session-Id";
            public const string SessionId = "Client-Session-Id";
            public const string RequestId = "Client-Request-Id";
            public const string ClientVersion = "Client-Version";
            public const string CustomerTenant = "Customer-Tenant";
            public const string WorkbookPath = "Workbook-Path";
            public const string WorkbookName = "Workbook-Name";
			public const string UserName = "User-Name";

			/// <summary>
			/// Yields seven names in declaration order. UserName is declared above but is not among
			/// them.
			/// </summary>
			public static IEnumerable<string> LogProperties
            {
                get
                {
                    yield return AspNetSessionId;
                    yield return SessionId;
                    yield return RequestId;
                    yield return ClientVersion;
                    yield return CustomerTenant;
                    yield return WorkbookPath;
                    yield return WorkbookName;
                }
            }

            /// <summary>
            /// Header names kept separate from the property names: the values differ, such as the
            /// X- prefix.
            /// </summary>
            public static class WebRequestHeaders
            {
	            public const string SessionId = "X-Client-Session-Id";
	            public const string RequestId = "X-Client-Request-Id";
				public const string ClientName = "X-Tracepath";
                public const string ClientVersion = "X-Client-Version";
				public const string OtelRequestId = "X-Request-Id";
			}
        }

		/// <summary>
		/// Pairs the LogContext bookmark with the name and value, so GetPushedProperty can read
		/// back the value most recently pushed on this thread.
		/// </summary>
		[DebuggerDisplay("{Name} = {Value}")]
		private class PushedPropWrapper : IDisposable
		{
			private readonly TalmeVioLogger _logger;
			private readonly IDisposable _pushedProp;

			public string Name { get; set; }
			public dynamic Value { get; set; }

			public PushedPropWrapper(TalmeVioLogger logger, IDisposable pushedProp, string name, dynamic value)
			{
				_logger = logger;
				_pushedProp = pushedProp;

				Name = name;
				Value = value;
			}

			/// <summary>
			/// Removes this exact instance, since LastIndexOf falls back to reference equality when
			/// Equals is not overridden, and then undoes the LogContext push. If it is disposed on
			/// another thread, that thread's list does not hold it: nothing is removed, but the
			/// LogContext bookmark is still disposed.
			/// </summary>
			public void Dispose()
			{
				// Errors from the list operations are ignored, so the LogContext disposal on the
				// last line always runs.
				try
				{
                    // Find this specific object into the stack of pushed props and remove it,
                    // just removing the first item in the list is not guaranteed to work atm.
                    var index = PushedProps.LastIndexOf(this);

                    if (index != -1)
	                    PushedProps.RemoveAt(index);
				}
				catch
				{
				}

				_pushedProp.Dispose();
			}
		}

		/// <summary>
		/// Holds a fixed set of properties and adds them to every event that passes through the
		/// derived logger.
		/// </summary>
		private class PropertyBagEnricher : ILogEventEnricher
		{
			/// <summary>
			/// Keys are matched case-insensitively. Each value is stored with its destructure flag.
			/// </summary>
			readonly Dictionary<string, Tuple<object, bool>> _properties;

			public PropertyBagEnricher()
			{
				_properties = new Dictionary<string, Tuple<object, bool>>(StringComparer.OrdinalIgnoreCase);
			}

			public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
			{
				// AddPropertyIfAbsent lets a property already on the event, such as one bound from
				// the message template, win over the bag's value.
				foreach (var tuple in _properties)
					logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
						tuple.Key, tuple.Value.Item1, tuple.Value.Item2));
			}

			/// <summary>
			/// The first value for a key wins: adding "User" and then "user" keeps the first.
			/// Returns the enricher so calls can be chained.
			/// </summary>
			public PropertyBagEnricher Add(string key, object value, bool destructureObject = false)
			{
				// Both null and empty keys throw, each as ArgumentNullException.
				if (String.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
				if (!_properties.ContainsKey(key))
					_properties.Add(key, Tuple.Create(value, destructureObject));
				return this;
			}
		}

        /// <summary>
        /// Binds against the HTML-encoded template and encoded string values. HtmlEncode leaves
        /// braces and letters alone, so "&lt;b&gt;{X}&lt;/b&gt;" still binds X, and the parsed
        /// template keeps the encoded text.
        /// </summary>
        public bool BindMessageTemplate(string messageTemplate, object[] propertyValues, out MessageTemplate parsedTemplate, out IEnumerable<LogEventProperty> boundProperties)
        {
            return _logger.BindMessageTemplate(SanitiseMessageTemplate(messageTemplate), SanitisePropertyValues(propertyValues), out parsedTemplate, out boundProperties);
        }

        /// <summary>
        /// Passes the value straight through without encoding, unlike the template-binding path.
        /// </summary>
        public bool BindProperty(string propertyName, object value, bool destructureObjects, out LogEventProperty property)
        {
            return _logger.BindProperty(propertyName, value, destructureObjects, out property);
        }

        /// <summary>
        /// These level-named overloads fix the level and delegate to the matching Write overload,
        /// which does the level check and the encoding.
        /// </summary>
        public void Debug(string messageTemplate)
        {
            Write(LogEventLevel.Debug, messageTemplate);
        }

        public void Debug<T>(string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Debug, messageTemplate, propertyValue);
        }

        public void Debug<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Debug, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Debug<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Debug, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Debug(string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Debug, messageTemplate, propertyValues);
        }

        public void Debug(Exception exception, string messageTemplate)
        {
            Write(LogEventLevel.Debug, exception, messageTemplate);
        }

        public void Debug<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Debug, exception, messageTemplate, propertyValue);
        }

        public void Debug<T0, T1>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Debug, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Debug<T0, T1, T2>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Debug, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Debug(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Debug, exception, messageTemplate, propertyValues);
        }

        public void Error(string messageTemplate)
        {
            Write(LogEventLevel.Error, messageTemplate);
        }

        public void Error<T>(string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Error, messageTemplate, propertyValue);
        }

        public void Error<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Error, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Error<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Error, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Error(string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Error, messageTemplate, propertyValues);
        }

        public void Error(Exception exception, string messageTemplate)
        {
            Write(LogEventLevel.Error, exception, messageTemplate);
        }

        public void Error<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Error, exception, messageTemplate, propertyValue);
        }

        public void Error<T0, T1>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Error, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Error<T0, T1, T2>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Error, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Error(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Error, exception, messageTemplate, propertyValues);
        }

        public void Fatal(string messageTemplate)
        {
            Write(LogEventLevel.Fatal, messageTemplate);
        }

        public void Fatal<T>(string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Fatal, messageTemplate, propertyValue);
        }

        public void Fatal<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Fatal, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Fatal<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Fatal, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Fatal(string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Fatal, messageTemplate, propertyValues);
        }

        public void Fatal(Exception exception, string messageTemplate)
        {
            Write(LogEventLevel.Fatal, exception, messageTemplate);
        }

        public void Fatal<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Fatal, exception, messageTemplate, propertyValue);
        }

        public void Fatal<T0, T1>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Fatal, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Fatal<T0, T1, T2>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Fatal, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Fatal(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Fatal, exception, messageTemplate, propertyValues);
        }

        /// <summary>
        /// The explicit ForContext members return the public versions' results, so a caller holding
        /// Serilog.ILogger still gets a TalmeVioLogger with the same encoding.
        /// </summary>
        ILogger Serilog.ILogger.ForContext(ILogEventEnricher enricher)
        {
            return ForContext(enricher);
        }

        ILogger Serilog.ILogger.ForContext(IEnumerable<ILogEventEnricher> enrichers)
        {
            return ForContext(enrichers);
        }

        ILogger Serilog.ILogger.ForContext(string propertyName, object value, bool destructureObjects)
        {
            return ForContext(propertyName, value, destructureObjects);
        }

        ILogger Serilog.ILogger.ForContext<TSource>()
        {
            return ForContext<TSource>();
        }

        ILogger Serilog.ILogger.ForContext(Type source)
        {
            return ForContext(source);
        }

        public TalmeVioLogger ForContext(ILogEventEnricher enricher)
        {
            // Derived loggers are always the base TalmeVioLogger and keep the same recorder.
            return new TalmeVioLogger(_logger.ForContext(enricher), _metrics);
        }

        public TalmeVioLogger ForContext(IEnumerable<ILogEventEnricher> enrichers)
        {
            return new TalmeVioLogger(_logger.ForContext(enrichers), _metrics);
        }

        public TalmeVioLogger ForContext(string propertyName, object value, bool destructureObjects = false)
        {
            return new TalmeVioLogger(_logger.ForContext(propertyName, value, destructureObjects), _metrics);
        }

        public TalmeVioLogger ForContext<TSource>()
        {
            return new TalmeVioLogger(_logger.ForContext<TSource>(), _metrics);
        }

        public TalmeVioLogger ForContext(Type source)
        {
            return new TalmeVioLogger(_logger.ForContext(source), _metrics);
        }

        public void Information(string messageTemplate)
        {
            Write(LogEventLevel.Information, messageTemplate);
        }

        public void Information<T>(string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Information, messageTemplate, propertyValue);
        }

        public void Information<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Information, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Information<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Information, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Information(string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Information, messageTemplate, propertyValues);
        }

        public void Information(Exception exception, string messageTemplate)
        {
            Write(LogEventLevel.Information, exception, messageTemplate);
        }

        public void Information<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Information, exception, messageTemplate, propertyValue);
        }

        public void Information<T0, T1>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Information, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Information<T0, T1, T2>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Information, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Information(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Information, exception, messageTemplate, propertyValues);
        }

        /// <summary>
        /// Serilog callers' levels are cast to the nested enum and back again, ending in the
        /// wrapped logger's own check.
        /// </summary>
        bool Serilog.ILogger.IsEnabled(Serilog.Events.LogEventLevel level)
        {
            return IsEnabled(GetTalmeVioEventLevel(level));
        }

        /// <summary>
        /// Overload resolution picks the protected method because the argument is Serilog's enum
        /// type, so this does not recurse.
        /// </summary>
        public bool IsEnabled(LogEventLevel level)
        {
            return IsEnabled(GetSerilogEventLevel(level));
        }

        /// <summary>
        /// The wrapped logger alone decides whether a level is on, taking into account the minimum
        /// level set from config.
        /// </summary>
        protected bool IsEnabled(Serilog.Events.LogEventLevel level)
        {
            return _logger.IsEnabled(level);
        }

        public void Verbose(string messageTemplate)
        {
            Write(LogEventLevel.Verbose, messageTemplate);
        }

        public void Verbose<T>(string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Verbose, messageTemplate, propertyValue);
        }

        public void Verbose<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Verbose, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Verbose<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Verbose, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Verbose(string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Verbose, messageTemplate, propertyValues);
        }

        public void Verbose(Exception exception, string messageTemplate)
        {
            Write(LogEventLevel.Verbose, exception, messageTemplate);
        }

        public void Verbose<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Verbose, exception, messageTemplate, propertyValue);
        }

        public void Verbose<T0, T1>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Verbose, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Verbose<T0, T1, T2>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Verbose, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Verbose(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Verbose, exception, messageTemplate, propertyValues);
        }

        public void Warning(string messageTemplate)
        {
            Write(LogEventLevel.Warning, messageTemplate);
        }

        public void Warning<T>(string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Warning, messageTemplate, propertyValue);
        }

        public void Warning<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Warning, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Warning<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Warning, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Warning(string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Warning, messageTemplate, propertyValues);
        }

        public void Warning(Exception exception, string messageTemplate)
        {
            Write(LogEventLevel.Warning, exception, messageTemplate);
        }

        public void Warning<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            Write(LogEventLevel.Warning, exception, messageTemplate, propertyValue);
        }

        public void Warning<T0, T1>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(LogEventLevel.Warning, exception, messageTemplate, propertyValue0, propertyValue1);
        }

        public void Warning<T0, T1, T2>(Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(LogEventLevel.Warning, exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        public void Warning(Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(LogEventLevel.Warning, exception, messageTemplate, propertyValues);
        }

        /// <summary>
        /// Each explicit Serilog Write converts the level and re-enters the public Write overloads,
        /// so the encoding applies to calls made through the static Log class after
        /// CreateDefaultLogger.
        /// </summary>
        void Serilog.ILogger.Write(Serilog.Events.LogEventLevel level, string messageTemplate)
        {
            Write(GetTalmeVioEventLevel(level), messageTemplate);
        }

        void Serilog.ILogger.Write<T>(Serilog.Events.LogEventLevel level, string messageTemplate, T propertyValue)
        {
            Write(GetTalmeVioEventLevel(level), messageTemplate, propertyValue);
        }

        void Serilog.ILogger.Write<T0, T1>(Serilog.Events.LogEventLevel level, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(GetTalmeVioEventLevel(level), messageTemplate, propertyValue0, propertyValue1);
        }

        void Serilog.ILogger.Write<T0, T1, T2>(Serilog.Events.LogEventLevel level, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(GetTalmeVioEventLevel(level), messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        void Serilog.ILogger.Write(Serilog.Events.LogEventLevel level, string messageTemplate, params object[] propertyValues)
        {
            Write(GetTalmeVioEventLevel(level), messageTemplate, propertyValues);
        }

        void Serilog.ILogger.Write(Serilog.Events.LogEventLevel level, Exception exception, string messageTemplate)
        {
            Write(GetTalmeVioEventLevel(level), exception, messageTemplate);
        }

        void Serilog.ILogger.Write<T>(Serilog.Events.LogEventLevel level, Exception exception, string messageTemplate, T propertyValue)
        {
            Write(GetTalmeVioEventLevel(level), exception, messageTemplate, propertyValue);
        }

        void Serilog.ILogger.Write<T0, T1>(Serilog.Events.LogEventLevel level, Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            Write(GetTalmeVioEventLevel(level), exception, messageTemplate, propertyValue0, propertyValue1);
        }

        void Serilog.ILogger.Write<T0, T1, T2>(Serilog.Events.LogEventLevel level, Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            Write(GetTalmeVioEventLevel(level), exception, messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        }

        void Serilog.ILogger.Write(Serilog.Events.LogEventLevel level, Exception exception, string messageTemplate, params object[] propertyValues)
        {
            Write(GetTalmeVioEventLevel(level), exception, messageTemplate, propertyValues);
        }

        /// <summary>
        /// The initializer runs before each constructor body, which always overwrites the field.
        /// </summary>
        private readonly ILogger _logger = Log.Logger;
        /// <summary>
        /// Never null after construction, because the constructor substitutes the null recorder.
        /// </summary>
        private readonly IMetricRecorder _metrics = NullMetricRecorder.Instance;
        /// <summary>
        /// A new catalog comes with every instance, including each one made by ForContext. Derived
        /// loggers share the recorder but not the catalog.
        /// </summary>
        readonly MetricCatalog _metricCatalog = new MetricCatalog();

        public TalmeVioLogger(ILogger logger)
            : this(logger, NullMetricRecorder.Instance)
        {
        }

        /// <summary>
        /// A null recorder becomes the shared null recorder; the logger argument itself is not
        /// checked.
        /// </summary>
        public TalmeVioLogger(ILogger logger, IMetricRecorder recorder)
        {
            _logger = logger;
            // Keeps metric calls free of null checks: Count, Gauge and Histogram always have a
            // target.
            _metrics = recorder ?? NullMetricRecorder.Instance;
        }

        /// <summary>
        /// Encodes characters such as &lt; &gt; &amp; into HTML entities. Placeholder braces and
        /// names are untouched, so binding still works.
        /// </summary>
        string SanitiseMessageTemplate(string messageTemplate)
		{
            return HttpUtility.HtmlEncode(messageTemplate);
		}

        /// <summary>
        /// Only strings are encoded. An object holding strings is passed unchanged, and its members
        /// reach Serilog as they are.
        /// </summary>
        T SanitisePropertyValue<T>(T propertyValue)
		{
            if (propertyValue is string asString)
			{
                // The double cast through object is needed because T is only known at runtime to
                // be string.
                return (T)(object)SanitisePropertyValueString(asString);
			}

            return propertyValue;
		}

        string SanitisePropertyValueString(string propertyValue)
		{
            return HttpUtility.HtmlEncode(propertyValue);
		}

        /// <summary>
        /// Returns null for null input. Otherwise it works on a shallow clone, so the caller's
        /// array never sees the encoded strings.
        /// </summary>
        object[] SanitisePropertyValues(object[] propertyValues)
		{
            if (propertyValues == null)
            {
                return null;
            }

            var retVal = (object[])propertyValues.Clone();

            for (int i = 0; i < retVal.Length; i++)
			{
                if (retVal[i] is string asString)
				{
                    retVal[i] = SanitisePropertyValueString(asString);
				}
			}

            return retVal;
		}

        /// <summary>
        /// Checks the level before encoding, so a disabled level costs neither HtmlEncode nor array
        /// cloning.
        /// </summary>
        public void Write(LogEventLevel level, string messageTemplate)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, SanitiseMessageTemplate(messageTemplate));
        }

        public void Write<T>(LogEventLevel level, string messageTemplate, T propertyValue)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValue(propertyValue));
        }

        public void Write<T0, T1>(LogEventLevel level, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValue(propertyValue0), SanitisePropertyValue(propertyValue1));
        }

        public void Write<T0, T1, T2>(LogEventLevel level, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValue(propertyValue0), SanitisePropertyValue(propertyValue1), SanitisePropertyValue(propertyValue2));
        }

        public void Write(LogEventLevel level, string messageTemplate, params object[] propertyValues)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValues(propertyValues));
        }

		/// <summary>
		/// Always false in this class, and overridable.
		/// </summary>
		public virtual bool CanWriteNestedExceptions => false;

		/// <summary>
		/// The overloads that take an exception are virtual, so a subclass can take over how
		/// exceptions are written. The exception itself is passed on without encoding.
		/// </summary>
		public virtual void Write(LogEventLevel level, Exception exception, string messageTemplate)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, exception, SanitiseMessageTemplate(messageTemplate));
        }

        public virtual void Write<T>(LogEventLevel level, Exception exception, string messageTemplate, T propertyValue)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, exception, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValue(propertyValue));
        }

        public virtual void Write<T0, T1>(LogEventLevel level, Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, exception, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValue(propertyValue0), SanitisePropertyValue(propertyValue1));
        }

        public virtual void Write<T0, T1, T2>(LogEventLevel level, Exception exception, string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, exception, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValue(propertyValue0), SanitisePropertyValue(propertyValue1), SanitisePropertyValue(propertyValue2));
        }

        public virtual void Write(LogEventLevel level, Exception exception, string messageTemplate, params object[] propertyValues)
        {
            var seriLevel = GetSerilogEventLevel(level);

            if (!IsEnabled(seriLevel))
            {
                return;
            }

            _logger.Write(seriLevel, exception, SanitiseMessageTemplate(messageTemplate), SanitisePropertyValues(propertyValues));
        }

        /// <summary>
        /// Hands an already built event to Serilog with no level check and no encoding.
        /// </summary>
        public void Write(LogEvent logEvent)
        {
            _logger.Write(logEvent);
        }

        /// <summary>
        /// An unset level is logged as Verbose, which is usually the first level to be filtered
        /// out.
        /// </summary>
        public void Write(ILoggable loggable)
        {
            Write(loggable.Level.GetValueOrDefault(LogEventLevel.Verbose), loggable.MessageTemplate, loggable.Parameters);
        }

        /// <summary>
        /// Copies message template bindings into the event properties, for messages under keys
        /// that are not already present.
        /// </summary>
        public string BindOperation(IDictionary<string, string> properties, string messageTemplate, params object[] args)
        {
            // Binding goes through BindMessageTemplate, so encoded string values are the ones
            // copied. Its success flag is ignored: if binding yields no properties, nothing is
            // added. The unencoded template is returned.
            IEnumerable<LogEventProperty> boundProperties;
            MessageTemplate parsedTemplate;
            BindMessageTemplate(messageTemplate, args, out parsedTemplate, out boundProperties);
           
            if (boundProperties != null)
            {
                foreach (var prop in boundProperties)
                {
                    // An existing key is never overwritten. With properties already holding "Id"
                    // and template "{Id} {Data}", only Data is added.
                    if (!properties.ContainsKey(prop.Name))
                    {
                        // Scalars are written with the invariant culture, so a double 1.5 becomes
                        // "1.5" on any machine. A null scalar adds no key.
                        var scalarValue = prop.Value as ScalarValue;
                        if (scalarValue != null)
                        {
                            // For known types (BindMessageTemplate() maps these) there's no need to re-encode values 
                            // into text representations. 

                            if (scalarValue.Value != null)
                            {
                                // The value here is the encoded one, so a string argument "<a>" is
                                // stored as "&lt;a&gt;".
                                properties[prop.Name] = Convert.ToString(scalarValue.Value, CultureInfo.InvariantCulture);
                            }
                        }
                        else if (prop.Value != null)
                        {
                            // For other types, data has to be serialized or otherwise encoded in 
                            // text representation (Destructure.With<...>() policies run at this point.)

                            // Trim very long unstructured strings to limit body fat.
                            properties[prop.Name] = Truncate(prop.Value.ToString(null, CultureInfo.InvariantCulture), MaxBoundValueLength);
                        }
                    }
                }
            }

            // Returns the template exactly as given, not the encoded form that was bound.
            return messageTemplate;
        }

        /// <summary>
        /// Keeps the result at maxLength: for 2000 characters and a limit of 1024, it keeps 1021
        /// characters plus "..." for 1024 in total. It is only called with 1024 here.
        /// </summary>
        static string Truncate(string value, int maxLength)
        {
            if (value.Length > maxLength)
                return value.Substring(0, maxLength - 3) + "...";
            return value;
        }

        /// <summary>
        /// Count and Gauge pass a limit of 4 labels to the catalog check, and Histogram passes 3.
        /// </summary>
        public virtual void Count(string name, double value, params (string, string)[] labels)
        {
            RecordMetric(MetricKind.Count, name, labels, 4, safeLabels => _metrics.Count(name, value, safeLabels));
        }

        public virtual void Gauge(string name, double value, params (string, string)[] labels)
        {
            RecordMetric(MetricKind.Gauge, name, labels, 4, safeLabels => _metrics.Gauge(name, value, safeLabels));
        }

        public virtual void Histogram(string name, double value, params (string, string)[] labels)
        {
            RecordMetric(MetricKind.Histogram, name, labels, 3, safeLabels => _metrics.Histogram(name, value, safeLabels));
        }

        /// <summary>
        /// The catalog check runs first. If it throws, the recorder is never called, and the error
        /// only goes to Trace, so a metric call never throws to the caller.
        /// </summary>
        void RecordMetric(MetricKind kind, string name, (string, string)[] labels, int maxLabels, Action<(string, string)[]> record)
        {
            try
            {
                // Receives the labels as given, possibly null, while the recorder below always
                // gets an array.
                _metricCatalog.Accept(kind, name, labels, maxLabels);
                // A null label array becomes an empty one before reaching the recorder.
                record(labels ?? Array.Empty<(string, string)>());
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error recording metric {name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing here; it is virtual so subclasses with buffered sinks can flush.
        /// </summary>
        public virtual void Flush()
        {
        }

        /// <summary>
        /// All six timer methods return null when the level is off. A using statement on null is
        /// allowed in C#, so callers may still use them in a using block.
        /// </summary>
        public virtual ITimer VerboseTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<Timer>(MakeTimer, LogEventLevel.Verbose, messageTemplate, args);
        }

        public virtual ITimer DebugTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<Timer>(MakeTimer, LogEventLevel.Debug, messageTemplate, args);
        }

        public virtual ITimer InformationTimer(string messageTemplate, params object[] args)
        {
	        return WriteTimer<Timer>(MakeTimer, LogEventLevel.Information, messageTemplate, args);
        }

        public virtual IRequestTimer VerboseRequestTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<RequestTimer>(MakeRequestTimer, LogEventLevel.Verbose, messageTemplate, args);
        }

        public virtual IRequestTimer DebugRequestTimer(string messageTemplate, params object[] args)
        {
            return WriteTimer<RequestTimer>(MakeRequestTimer, LogEventLevel.Debug, messageTemplate, args);
        }

        public virtual IRequestTimer InformationRequestTimer(string messageTemplate, params object[] args)
        {
	        return WriteTimer<RequestTimer>(MakeRequestTimer, LogEventLevel.Information, messageTemplate, args);
        }

        /// <summary>
        /// A timed operation without an Activity. The timings library logs it when the returned
        /// object is disposed.
        /// </summary>
        protected IDisposable StartLogOperation(LogEventLevel level, string messageTemplate, object[] args)
        {
            return _logger.OperationAt(GetSerilogEventLevel(level)).Time(SanitiseMessageTemplate(messageTemplate), SanitisePropertyValues(args));
        }

        /// <summary>
        /// Passed as method groups, so WriteTimer can build either wrapper from the same operation
        /// and Activity.
        /// </summary>
        static Timer MakeTimer(IDisposable disp, Activity activity) => new Timer(disp, activity);

        static RequestTimer MakeRequestTimer(IDisposable disp, Activity activity) => new RequestTimer(disp, activity);

        /// <summary>
        /// Checks the level, starts an Activity named by the raw template, then starts a timed
        /// operation using the encoded template and arguments. Both are handed to the timer
        /// wrapper.
        /// </summary>
        T WriteTimer<T>(Func<IDisposable, Activity, T> newTimer, LogEventLevel level, string messageTemplate, params object[] args)
            where T : class
        {
	        // Timer isn't going to do anything if the level isn't enabled

	        var seriLevel = GetSerilogEventLevel(level);

	        if (!IsEnabled(seriLevel))
	        {
		        return null;
	        }

	        // Start makes this the current Activity, so ActivityEnricher can attach its IDs to the
	        // events logged while it runs.
	        var activity = new Activity(messageTemplate).Start();

            try
            {
                // If this throws, the catch stops the Activity, so a failed timer leaves no
                // Activity current.
                var logOp = _logger.OperationAt(seriLevel).Time(SanitiseMessageTemplate(messageTemplate), SanitisePropertyValues(args));

	            return newTimer(logOp, activity);
            }
            catch
            {
	            activity.Stop();
                throw;
            }
        }

        /// <summary>
        /// Converts the level and delegates, so both overloads render in the same way.
        /// </summary>
        protected string RenderMessage(string messageTemplate, object[] args, LogEventLevel level)
        {
            var seriLevel = GetSerilogEventLevel(level);
            return RenderMessage(messageTemplate, args, seriLevel);
        }

        /// <summary>
        /// Renders the raw template with arguments bound by BindMessageTemplate, so the literal
        /// text stays unencoded while string values are encoded and quoted. For example, "User
        /// {Name}" with "&lt;a&gt;" renders as User "&amp;lt;a&amp;gt;".
        /// </summary>
        protected string RenderMessage(string messageTemplate, object[] args, Serilog.Events.LogEventLevel seriLevel)
        {
            // The raw template is parsed again because the bound template holds encoded text, and
            // that text would show in the output.
            var tmp = (new MessageTemplateParser()).Parse(messageTemplate); // Get the unbound template so it renders properly.
            IEnumerable<LogEventProperty> boundProperties;
            MessageTemplate parsedTemplate;
            BindMessageTemplate(messageTemplate, args, out parsedTemplate, out boundProperties);
            // Serilog renders only through a LogEvent, so a throwaway event is built. It is never
            // written to a sink.
            var le = new LogEvent(DateTimeOffset.UtcNow, seriLevel, null, tmp, boundProperties); // Requires a log event to call RenderMessage as it's not static
            return le.RenderMessage();
        }

		/// <summary>
		/// Created on first use per thread, because a field marked ThreadStatic gets no per-thread
		/// initializer.
		/// </summary>
		private static List<PushedPropWrapper> PushedProps
		{
			get
			{
				if (_pushedProps == null)
				{
					_pushedProps = new List<PushedPropWrapper>();
				}
				return _pushedProps;
			}
		}

		/// <summary>
		/// Each thread has its own list. A push and its dispose have to happen on the same thread
		/// for the entry to be removed.
		/// </summary>
		[ThreadStatic] private static List<PushedPropWrapper> _pushedProps;

		/// <summary>
		/// Returns the newest value pushed under the name on this thread, or null. After pushing
		/// A=1 and then A=2, it gives 2; once the second push is disposed, it gives 1.
		/// </summary>
		public dynamic GetPushedProperty(string propName)
		{
			// Matching is exact and case-sensitive; the null-conditional tolerates null entries in
			// the list.
			PushedPropWrapper stackHead = PushedProps.FindLast(t => t?.Name == propName);
			dynamic val = stackHead?.Value;
			return val;
		}

		/// <summary>
		/// The value is not encoded. It only appears on events because CreateLogger enables
		/// Enrich.FromLogContext.
		/// </summary>
		public IDisposable PushProperty(string name, object value, bool destructureObjects = false)
		{
			// The Serilog push comes first, so the wrapper can undo it when disposed.
			var pushedProp = LogContext.PushProperty(name, value, destructureObjects);
			var retVal = new PushedPropWrapper(this, pushedProp, name, value);
            PushedProps.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// The compiler fills in the calling member's name, which is pushed as the "caller"
        /// property.
        /// </summary>
        public IDisposable PushCallerName([CallerMemberName] string caller = null)
        {
            return PushProperty("caller", caller);
        }

        /// <summary>
        /// Pushes in the given order, with each item using the same destructure flag.
        /// </summary>
        public IDisposable PushProperties(bool destructureObjects = false, params (string propertyName, object value)[] properties)
        {
            List<IDisposable> disposables = properties.Select(prop => PushProperty(prop.propertyName, prop.value, destructureObjects)).ToList();
            // Reversed so the most recently pushed property comes first in the combined
            // disposable.
            disposables.Reverse();
            return disposables.ToDisposable();
        }

		/// <summary>
		/// Builds one enricher from the pairs and returns a derived logger. Names repeated
		/// case-insensitively keep their first value.
		/// </summary>
		public TalmeVioLogger ForContext((string propertyName, object value)[] properties, bool destructureObjects = false)
		{
            var enricher = new PropertyBagEnricher();

            foreach (var property in properties)
			{
				enricher.Add(property.propertyName, property.value, destructureObjects);
			}

            return ForContext(enricher);
		}

        /// <summary>
        /// Returns the compiler-supplied member name of the caller, or the argument when one is
        /// given explicitly.
        /// </summary>
        public string CallerName([CallerMemberName] string caller = null)
		{
            return caller;
		}

        /// <summary>
        /// A plain cast: any numeric value, even one outside the enum's range, passes through
        /// unchanged.
        /// </summary>
        protected static Serilog.Events.LogEventLevel GetSerilogEventLevel(LogEventLevel level)
        {
            return (Serilog.Events.LogEventLevel)level;
        }

        protected static LogEventLevel GetTalmeVioEventLevel(Serilog.Events.LogEventLevel level)
        {
            return (LogEventLevel)level;
        }

        /// <summary>
        /// Returns null unless Verbose is enabled. Otherwise, one line is logged now and another
        /// when the returned object is disposed.
        /// </summary>
        public IDisposable WriteThreadInfo(string callee, [CallerMemberName] string caller = null)
        {
            var level = LogEventLevel.Verbose;
            if (!IsEnabled(GetSerilogEventLevel(level)))
            {
                return null;
            }
            else
            {
                // The constructor writes the first line immediately, so creating this object is
                // itself the first log call.
                return new ThreadInfoLogger(this, level, caller, callee);
            }
        }

        /// <summary>
        /// Logs the same caller and callee twice, each time with the thread ID read at that moment,
        /// so the two lines show whether the work resumed on another thread.
        /// </summary>
        class ThreadInfoLogger : IDisposable
        {
            readonly TalmeVioLogger _logger;
            readonly LogEventLevel _level;
            readonly string _caller;
            readonly string _callee;

            internal ThreadInfoLogger(TalmeVioLogger logger, LogEventLevel level, string caller, string callee)
            {
                _logger = logger;
                _level = level;
                _caller = caller;
                _callee = callee;
                // Logged through the owning wrapper, so these lines go through the same level
                // check and encoding as any other write.
                logger.Write(_level, "Beginning on thread {thread}, calling from {caller} to {callee}.", GetArgs());
            }

            /// <summary>
            /// Disposing again logs the line again, because nothing records that it has already
            /// been written.
            /// </summary>
            public void Dispose()
            {
                _logger.Write(_level, "Continuing on thread {thread}, calling from {caller} to {callee}.", GetArgs());
            }

            /// <summary>
            /// Builds a new array on each call, so the thread ID is the one current at that call,
            /// not at construction.
            /// </summary>
            object[] GetArgs()
            {
                return new object[] { Thread.CurrentThread.ManagedThreadId, _caller, _callee };
            }
        }

        /// <summary>
        /// The member order must stay the same as Serilog's LogEventLevel, from Verbose = 0 to
        /// Fatal = 5. GetSerilogEventLevel and GetTalmeVioEventLevel convert by a plain cast, so
        /// reordering or inserting a member would silently shift every level.
        /// </summary>
        public enum LogEventLevel
		{
			Verbose,
			Debug,
			Information,
			Warning,
			Error,
			Fatal
		}
	}
}
