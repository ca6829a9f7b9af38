/*
 * Resolves the XMLA provider factory for a connection type. An instance maps a connection type to
 * a factory type, checking its own overrides before a fixed switch. The static GetFactory then
 * turns a factory type into a factory: a registered IXmlaProviderFactoryFactory takes over
 * entirely, AdomdNuGet and TalmeVio use singletons in referenced code, and the rest are loaded
 * from DLLs under LazyLoad next to the executing assembly and cached in a dictionary shared by all
 * instances. EnsureXmlaSingleton creates the built-in XmlaProviderFactory singleton once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using TalmeVio;
using TalmeVio.Data.AnalysisServices.AdomdClient.AdomdXmla;
using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.Providers
{
	public sealed class XmlaProviderFactories
	{
		/// <summary>
		/// Set once by EnsureXmlaSingleton; the flag and lock fields below back LazyInitializer so
		/// the creation lambda runs at most once across threads.
		/// </summary>
		private static XmlaProviderFactory _xmlaSingleton;
		private static bool _xmlaSingletonCreated;
		private static object _xmlaSingletonLock;

		/// <summary>
		/// Static cache of DLL-loaded factories, keeping the first factory stored for each type.
		/// </summary>
		private static readonly
			ConcurrentDictionary<XmlaFactoryTypes, IXmlaProviderFactory> _factories =
				new ConcurrentDictionary<XmlaFactoryTypes, IXmlaProviderFactory>();

		private readonly Dictionary<ConnectionType, XmlaFactoryTypes> _factoryTypes;

		public XmlaProviderFactories(IDictionary<ConnectionType, XmlaFactoryTypes> factoryTypes = null)
		{
			// Copied so later changes to the caller's dictionary don't alter this mapping; null
			// leaves every connection type to the switch below.
			_factoryTypes =
				factoryTypes == null
					? new Dictionary<ConnectionType, XmlaFactoryTypes>()
					: new Dictionary<ConnectionType, XmlaFactoryTypes>(factoryTypes);
		}

		public static void EnsureXmlaSingleton()
		{
			LazyInitializer.EnsureInitialized(ref _xmlaSingleton, ref _xmlaSingletonCreated, ref _xmlaSingletonLock,
				() =>
				{
					// Logging still requires static singleton.
					var httpClient = new HttpClientWrapper(Net.GetHttpClient(true, true));
					var logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
					XmlaProviderFactory.CreateSingleton(logger, httpClient);
					return XmlaProviderFactory.Instance;
				}
			);
		}

		public XmlaFactoryTypes GetFactoryType(ConnectionType connType)
		{
			// Overrides take precedence, e.g. mapping PowerPivot to Adomd13 skips the AdomdExcel
			// default.
			if (_factoryTypes.TryGetValue(connType, out var factory))
			{
				return factory;
			}

			switch (connType)
			{
				case ConnectionType.PowerPivot:
					return XmlaFactoryTypes.AdomdExcel;

				case ConnectionType.ActiveReportsXmlaBaked:
				case ConnectionType.ActiveReportsSSAS:
				case ConnectionType.ActiveReportsSSASModel:
					return XmlaFactoryTypes.Adomd10;

				case ConnectionType.TalmeVioOlapOverHttp:
					return XmlaFactoryTypes.TalmeVio;

				default:
					// Any connection type not listed falls back to the NuGet-based ADOMD factory.
					return XmlaFactoryTypes.AdomdNuGet;
			}
		}

		public IXmlaProviderFactory GetFactory(ConnectionType connType)
		{
			return GetFactory(GetFactoryType(connType));
		}

		public static IXmlaProviderFactory GetFactory(XmlaFactoryTypes factoryType)
		{
			// A registered custom factory handles every type, and its result is returned as is,
			// including null.
			if (ServiceProvider.Current.TryGetInstance<IXmlaProviderFactoryFactory>(out var customFactory))
			{
				return customFactory.GetFactory(factoryType);
			}

			static IXmlaProviderFactory LoadFactory(string path, string className)
			{
				// Reads the public static Instance property of the loaded type.
				return (IXmlaProviderFactory) LoadType(path, className).GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null);
			}

			// AdomdNuGet and TalmeVio have no additional dependency and so don't require a separate DLL/namespace.
			// We can therefore use their singletons directly.
			switch (factoryType)
			{
				case XmlaFactoryTypes.AdomdNuGet:
					return AdomdXmlaProviderFactory.Instance;

				case XmlaFactoryTypes.TalmeVio:
					return XmlaProviderFactory.Instance;

				default:
					return _factories.GetOrAdd(factoryType,
						(type) =>
						{
							switch (type)
							{
								case XmlaFactoryTypes.Adomd10:
									return LoadFactory("LazyLoad\\TalmeVio.Data.AnalysisServices.AdomdClient10.dll", "AdomdXmlaProviderFactory");

								case XmlaFactoryTypes.Adomd11:
									return LoadFactory("LazyLoad\\TalmeVio.Data.AnalysisServices.AdomdClient11.dll", "AdomdXmlaProviderFactory");

								case XmlaFactoryTypes.Adomd13:
									return LoadFactory("LazyLoad\\TalmeVio.Data.AnalysisServices.AdomdClient13.dll", "AdomdXmlaProviderFactory");

								case XmlaFactoryTypes.AdomdExcel:
									return LoadFactory("LazyLoad\\TalmeVio.Data.PowerPivot.dll", "AdomdXmlaProviderFactory");

								case XmlaFactoryTypes.AdomdPowerBI:
									return LoadFactory("LazyLoad\\TalmeVio.Data.PowerBI.dll", "AdomdXmlaProviderFactory");

								default:
									// Reached only for enum values with no DLL mapping; the
									// exception leaves GetOrAdd, so nothing is cached for that
									// type.
									throw new ArgumentException($"Invalid factoryType {type.ToString()}");
							}
						});
			}
		}

		private static Type LoadType(string path, string className)
		{
			// CodeBase is a URI string, so the combined path is parsed as a Uri and LocalPath
			// turns it back into a file system path.
			var uri = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase), path));
			// First throws if no type in the assembly has exactly that simple name.
			return Assembly.LoadFrom(uri.LocalPath).GetTypes().First(x => x.Name == className);
		}
	}
}
