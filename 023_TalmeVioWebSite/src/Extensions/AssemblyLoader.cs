/*
 * Loads extension assemblies from the site's Extensions folder and records a factory for each type
 * marked with ExtensionFactoryAttribute. LoadAssemblies is the entry point. The overrides start a
 * fresh temporary list, then add and start each factory with its Guid. InstalledExtensions is
 * replaced with that list only when loading ends. If loading throws out of LoadAssemblies,
 * InstalledExtensions is reset to empty and the error is logged.
 */
using TalmeVio.Extensions;
using TalmeVio.Extensions.Loading;

using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;

namespace TalmeVio.Web.Site.Extensions
{
	public class AssemblyLoader : AssemblyLoaderBase
	{
		protected AssemblyLoader(HttpServerUtility server)
		{
			Server = server;
		}

		public static void LoadAssemblies(HttpServerUtility server)
		{
			try
			{
				new AssemblyLoader(server).LoadExtensionAssemblies();
			}
			catch (Exception ex)
			{
				InstalledExtensions = new System.Collections.Generic.List<Tuple<IExtensionFactory, Guid>>();
				ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, "Error loading extensions");
			}
		}

		public static System.Collections.Generic.List<Tuple<IExtensionFactory, Guid>> InstalledExtensions { get; private set; } = new System.Collections.Generic.List<Tuple<IExtensionFactory, Guid>>();
		private HttpServerUtility Server { get; set; }
		private System.Collections.Generic.List<Tuple<IExtensionFactory, Guid>> TemporaryExtensions { get; set; }

		protected override void OnBeginLoading()
		{
			base.OnBeginLoading();

			TemporaryExtensions = new System.Collections.Generic.List<Tuple<IExtensionFactory, Guid>>();
		}

		protected override DirectoryInfo GetExtensionsDirectory() { return new DirectoryInfo(Server.MapPath(Path.CombinePath("Extensions"))); }

		protected override void HandleTypeAttribute(Type type, Attribute attribute)
		{
			if (attribute is ExtensionFactoryAttribute)
			{
				IExtensionFactory factory = (IExtensionFactory)Activator.CreateInstance(type);
				Guid id = Guid.Empty;

				// Stays Guid.Empty when the type has no GuidAttribute, inherited ones included;
				// when there are several, the last one read wins.
				foreach (Attribute typeAttribute in type.GetCustomAttributes(true))
				{
					if (typeAttribute is GuidAttribute)
						id = new Guid(((GuidAttribute)typeAttribute).Value);
				}

				TemporaryExtensions.Add(Tuple.Create(factory, id));
				// ApplicationStart runs as soon as each factory is found, before the list is
				// published.
				factory.ApplicationStart();
			}
		}

		protected override void HandleLoadException(Exception ex)
		{
			// Load errors passed to this hook are logged through LoggedException rather than
			// rethrown.
			new LoggedException(ex).LogException();
		}

		protected override void OnEndLoading()
		{
			// Published before the base end step runs, so InstalledExtensions already holds the
			// new list by then.
			InstalledExtensions = TemporaryExtensions;

			base.OnEndLoading();
		}
	}
}
