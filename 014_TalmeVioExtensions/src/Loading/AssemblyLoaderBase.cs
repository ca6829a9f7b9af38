/*
 * Loads extension assemblies listed in an XML file inside a directory that a subclass supplies,
 * then hands every custom attribute of every exported type to the subclass. Subclasses decide the
 * directory, what to do with each attribute and how to react to a failed entry, while
 * OnBeginLoading and OnEndLoading bracket one run. Each listed entry loads inside its own try
 * block, so a failing entry is logged and passed to HandleLoadException while later entries still
 * load.
 */
namespace TalmeVio.Extensions.Loading
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Xml;

	public abstract class AssemblyLoaderBase
	{
		protected TalmeVioLogger _logger;
		private const string EXTENSIONS_CONFIG_FILE_NAME = "InstalledExtensions.xml";

		protected abstract DirectoryInfo GetExtensionsDirectory();
		protected abstract void HandleTypeAttribute(Type type, Attribute attribute);
		protected abstract void HandleLoadException(Exception ex);
		protected AssemblyLoaderBase()
		{
			_logger = TalmeVioLogger.Logger;
		}

		protected virtual void OnBeginLoading() { }
		protected virtual void OnEndLoading() { }


		protected void LoadExtensionAssemblies()
		{
			OnBeginLoading();
			DirectoryInfo extensionsDirectory = GetExtensionsDirectory();

			_logger.Information("The extensions folder is {extensionsFolder}.", extensionsDirectory.FullName);

			// Loading goes on here; a config file under a missing folder cannot exist, so no
			// entries are read.
			if (!extensionsDirectory.Exists)
			{
				ServiceProvider.Current.GetInstance<TalmeVioLogger>().Information("The extensions folder {extensionsFolder} does not exist.", extensionsDirectory.FullName);
			}

			// Open the list of installed extensions
			FileInfo extensionConfigFile = new FileInfo(Path.Combine(extensionsDirectory.FullName, EXTENSIONS_CONFIG_FILE_NAME));

			XmlNodeList extensionsNodeList = null;

			if (extensionConfigFile.Exists)
			{
				XmlDocument xml = new XmlDocument();
				// A malformed file throws outside the per-entry try, so the exception leaves this
				// method and OnEndLoading is not reached.
				xml.Load(extensionConfigFile.FullName);
				XmlElement docElem = xml.DocumentElement;

				extensionsNodeList = docElem.SelectNodes("./extensions/extension");
				TalmeVioLogger.Logger.Information("Opened extensions configuration file {configFile}.", extensionConfigFile.FullName);
				TalmeVioLogger.Logger.Information("Found {extensionNodeCount} extension(s).", extensionsNodeList.Count);
			}
			else
			{
				TalmeVioLogger.Logger.Information("The extensions configuration file {configFile} does not exist.", extensionConfigFile.FullName);
			}

			// Null when the config file is absent, so the run goes straight to OnEndLoading.
			if (extensionsNodeList != null)
			{
				foreach (XmlNode extensionsNode in extensionsNodeList)
				{
					try
					{
						XmlAttribute sourceNode = extensionsNode.Attributes["source"];
						
						// Entries without a source attribute are skipped silently.
						if(sourceNode is null)
						{
							continue;
						}
						
						Assembly extensionAssembly = null;

						// A missing location attribute throws here and is handled by the catch
						// below.
						string location = extensionsNode.Attributes["location"].Value;

						_logger.Information("Attempting to load {sourceAttributeValue} from {location}", sourceNode.Value, location);

						// For example, RelativeFile with location X.dll resolves X.dll inside the
						// extensions folder; an unrecognised source leaves the assembly null, so
						// the entry is skipped without error.
						switch (sourceNode.Value)
						{
							case "RelativeFile":
								extensionAssembly = Assembly.Load(AssemblyName.GetAssemblyName(Path.Combine(extensionsDirectory.FullName, location)));
								break;

							case "AbsoluteFile":
								extensionAssembly = Assembly.Load(AssemblyName.GetAssemblyName(location));
								break;

							case "AssemblyFullName":
								extensionAssembly = Assembly.Load(location);
								break;

						}

						if (extensionAssembly != null)
						{
							foreach (Type type in extensionAssembly.GetExportedTypes())
							{
								// Passing true also returns attributes inherited from base types.
								foreach (Attribute attribute in type.GetCustomAttributes(true))
								{
									HandleTypeAttribute(type, attribute);
								}
							}
						}
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Load failed");
						HandleLoadException(ex);
					}
				}
			}
			OnEndLoading();
		}
	}
}
