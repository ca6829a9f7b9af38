// Stand-in for Microsoft.Web.Administration, the IIS configuration API. There is no IIS here: the local server has no
// sites or application pools, and opening a remote server throws as an unreachable one does.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Web.Administration
{
	public enum ProcessModelIdentityType { LocalSystem = 0, LocalService = 1, NetworkService = 2, SpecificUser = 3, ApplicationPoolIdentity = 4 }

	public class NamedCollection<T> : Collection<T> where T : class
	{
		private readonly Func<T, string> _name;
		internal NamedCollection(Func<T, string> name) { _name = name; }
		public T this[string name] { get { return this.FirstOrDefault(i => string.Equals(_name(i), name, StringComparison.OrdinalIgnoreCase)); } }
	}

	public class ConfigurationElement
	{
		private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>();
		private readonly Dictionary<string, ConfigurationElement> _children = new Dictionary<string, ConfigurationElement>();
		public object GetAttributeValue(string name) { _attributes.TryGetValue(name, out var v); return v; }
		public void SetAttributeValue(string name, object value) { _attributes[name] = value; }
		public ConfigurationElement GetChildElement(string name)
		{
			if (!_children.TryGetValue(name, out var c)) _children[name] = c = new ConfigurationElement();
			return c;
		}
	}

	public class ConfigurationSection : ConfigurationElement { }

	public class Configuration
	{
		private readonly Dictionary<string, ConfigurationSection> _sections = new Dictionary<string, ConfigurationSection>();
		public ConfigurationSection GetSection(string sectionPath)
		{
			if (!_sections.TryGetValue(sectionPath, out var s)) _sections[sectionPath] = s = new ConfigurationSection();
			return s;
		}

		// A location path ("Site/app") keeps its own copy of the section, as a <location> element does.
		public ConfigurationSection GetSection(string sectionPath, string locationPath)
		{
			return GetSection(string.IsNullOrEmpty(locationPath) ? sectionPath : locationPath + "|" + sectionPath);
		}
	}

	public class VirtualDirectory
	{
		public string Path { get; set; }
		public string PhysicalPath { get; set; }
	}

	public class Application
	{
		public string Path { get; set; }
		public string ApplicationPoolName { get; set; }
		public Collection<VirtualDirectory> VirtualDirectories { get; } = new Collection<VirtualDirectory>();
		/// <summary>
		/// Each call gives a new, empty Configuration, so values set through it are lost; the real
		/// method reads and writes the application's web.config.
		/// </summary>
		public Configuration GetWebConfiguration() { return new Configuration(); }
	}

	public class Site
	{
		public string Name { get; set; }
		public NamedCollection<Application> Applications { get; } = new NamedCollection<Application>(a => a.Path);
	}

	public class ApplicationPoolProcessModel
	{
		public ProcessModelIdentityType IdentityType { get; set; }
		public string UserName { get; set; }
	}

	public class ApplicationPool
	{
		public string Name { get; set; }
		public ApplicationPoolProcessModel ProcessModel { get; } = new ApplicationPoolProcessModel();
		/// <summary>
		/// Does nothing here; the real method recycles the pool's worker processes.
		/// </summary>
		public void Recycle() { }
	}

	public class ServerManager : IDisposable
	{
		public NamedCollection<Site> Sites { get; } = new NamedCollection<Site>(s => s.Name);
		public NamedCollection<ApplicationPool> ApplicationPools { get; } = new NamedCollection<ApplicationPool>(p => p.Name);

		public static ServerManager OpenRemote(string serverName)
		{
			throw new COMException("The RPC server is unavailable: no IIS server can be reached from this stand-in.", unchecked((int)0x800706BA));
		}

		public Configuration GetApplicationHostConfiguration() { return _applicationHost; }
		private readonly Configuration _applicationHost = new Configuration();
		/// <summary>
		/// Writes nothing; in the real API this saves the pending configuration changes to the
		/// server.
		/// </summary>
		public void CommitChanges() { }
		public void Dispose() { }
	}
}
