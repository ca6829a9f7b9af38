/*
 * Wraps an IIS ServerManager, local or remote, to list sites and applications and to read and
 * write authentication, app settings and the runtime target framework. It also reports the account
 * an application pool runs as. Authentication is written in two places: applicationHost settings
 * through the server manager, committed with CommitChanges, and the application's web.config file,
 * edited directly as XML. After saving, SetAuthentication calls GetAuthentication, so the public
 * properties reflect what was written. Methods look up sites and applications by name through the
 * server's indexers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.DirectoryServices.ActiveDirectory;
using System.Net.Sockets;
using Microsoft.Web.Administration;
using System.Xml;

namespace TalmeVio.Web.Config
{
	using Path = System.IO.Path;
	/// <summary>
	/// Stored the stuff about the web server
	/// </summary>
	public  class WebServerManager
	{
		/// <summary>
		/// server 
		/// </summary>
		private ServerManager _server = null;

		/// <summary>
		/// Server to use
		/// </summary>
		public string Server { get; private set; }
		/// <summary>
		/// WebSiteAuthType comes from the IIS authentication flags, and ConfigAuthType comes from
		/// the web.config transport clientCredentialType. Only GetAuthentication sets them.
		/// </summary>
		public WebAuthType WebSiteAuthType { get; private set; }
		public WebAuthType ConfigAuthType { get; private set; }
		/// <summary>
		/// ConfigSecure is true unless the basicHttpBinding security mode reads exactly
		/// "TransportCredentialOnly". A missing node or attribute also counts as secure.
		/// </summary>
		public bool ConfigSecure { get; private set; }

		/// <summary>
		/// List of the websites
		/// </summary>
		public List<string> Websites { get; private set; }

		/// <summary>
		/// Get the virtual directories of the given website
		/// </summary>
		/// <param name="strWebsite">The website of intterest</param>
		/// <returns>A list of strings of virtual directories in the website. NB:First will be "/"</returns>
		public List<string> GetVirtualDirectories(string strWebsite)
		{
			// The list is empty when IsValid is false. Entries are application paths such as "/"
			// or "/App".
			List<string> list = new List<string>();

			if (IsValid)
			{
				foreach (Microsoft.Web.Administration.Application app in _server.Sites[strWebsite].Applications)
				{
					list.Add(app.Path); ;
				}
			}

			return list;
		}

		/// <summary>
		/// Check worked
		/// </summary>
		public bool IsValid
		{
			// A connection that reports no sites is also treated as not valid.
			get { return _server != null && _server.Sites.Count > 0; }
		}

		/// <summary>
		/// AnonPassword and AnonUserID are filled by GetAuthentication from the
		/// anonymousAuthentication section.
		/// </summary>
		public string AnonPassword { get; private set; }

		public string AnonUserID { get; private set; }

		/// <summary>
		/// Connect to a server
		/// </summary>
		/// <param name="strServer">the servername to connect to</param>
		public WebServerManager(string strServer)
		{
			Server = strServer;
			Websites = new List<string>();

			// The comparison ignores case, so "LocalHost" uses the local manager and any other
			// name opens a remote one.
			if (strServer.ToLower() != "localhost")
			{
				_server = ServerManager.OpenRemote(strServer);
			}
			else
			{
				_server = new ServerManager();
			}

			try
			{
				foreach (Microsoft.Web.Administration.Site site in _server.Sites)
				{
					// Websites holds site names in the order the server enumerates them.
					Websites.Add(site.Name);
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		#region Web Server Settings

		internal void SetSetting(Microsoft.Web.Administration.Site site, Microsoft.Web.Administration.Application app, string setting, string attribute, string strVal)
		{
			// The location path is the site name joined to the application path. For example,
			// "Default Web Site" and "/App" give "Default Web Site/App". Changes persist only
			// after _server.CommitChanges, which SetAuthentication calls.
			Configuration config = _server.GetApplicationHostConfiguration();
			ConfigurationSection section = config.GetSection(setting, site.Name + app.Path);
			section.SetAttributeValue(attribute, strVal);
		}

		internal void SetSetting(Microsoft.Web.Administration.Site site, Microsoft.Web.Administration.Application app,string setting, string attribute, bool blnVal)
		{
			// The value is written as "True" or "False".
			SetSetting(site, app, setting, attribute, blnVal.ToString());
		}

		internal string GetSetting(Microsoft.Web.Administration.Site site, Microsoft.Web.Administration.Application app, string setting, string attribute)
		{
			// Reads go through the application's web configuration, while SetSetting writes
			// through the applicationHost configuration.
			Configuration config = app.GetWebConfiguration();
			ConfigurationSection section = config.GetSection(setting, site.Name + app.Path);
			return section.GetAttributeValue(attribute).ToString();
		}

		internal bool GetSettingAsBool(Microsoft.Web.Administration.Site site, Microsoft.Web.Administration.Application app, string setting, string attribute)
		{
			string strVal = GetSetting(site, app, setting, attribute);
			bool blnVal = false;
			// Text that does not parse yields false. "True" parses regardless of case.
			bool.TryParse(strVal, out blnVal);
			return blnVal;
		}

		public string GetApplicationSetting(string website, string directory, string setting)
		{
			// Opens the web.config for that virtual directory in that site. Returns null when the
			// key is absent.
			System.Configuration.Configuration cfg = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration(directory, website);

			if (cfg.AppSettings.Settings[setting] != null)
			{
				return cfg.AppSettings.Settings[setting].Value;
			}
			else
			{
				return null;
			}
		}

		public void SetApplicationSetting(string website, string directory, string setting, string value)
		{
			System.Configuration.Configuration cfg = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration(directory, website);

			if (cfg.AppSettings.Settings[setting] != null)
			{
				cfg.AppSettings.Settings[setting].Value = value;
			}
			else
			{
				// An absent key is added rather than updated. Save then writes the file in both
				// cases.
				cfg.AppSettings.Settings.Add(new System.Configuration.KeyValueConfigurationElement(setting, value));
			}

			cfg.Save();
		}

		public void RecycleApplication(string website, string directory)
		{
			Microsoft.Web.Administration.Application application = _server.Sites[website].Applications[directory];
			// Recycles the pool the application is assigned to, which restarts every application
			// sharing that pool.
			_server.ApplicationPools[application.ApplicationPoolName].Recycle();
		}

		public string GetApplicationPoolUserName(string website, string directory)
		{
			string strUserID = null;
			Microsoft.Web.Administration.Application app = _server.Sites[website].Applications[directory];
			ApplicationPool pool = _server.ApplicationPools[app.ApplicationPoolName];

			// Builds the Windows account the pool runs as. NetworkService and LocalSystem map to
			// the computer account, DOMAIN\MACHINE$, using the machine running this code rather
			// than Server. For example, domain "corp.example" and machine "WEB01" give
			// "corp.example\WEB01$".
			switch (pool.ProcessModel.IdentityType)
			{
				case ProcessModelIdentityType.NetworkService:
				case ProcessModelIdentityType.LocalSystem:

					string strDomain = null;

					try
					{
						strDomain = Domain.GetComputerDomain().Name;
					}
					catch (ActiveDirectoryObjectNotFoundException)
					{
						// When the computer is not in a domain, the current user's domain name is
						// used instead.
						strDomain = Environment.UserDomainName;
					}
					strUserID = strDomain + "\\" + Environment.MachineName + "$";
					break;

				case ProcessModelIdentityType.LocalService:

					// LocalService gives an empty string rather than null.
					strUserID = String.Empty;
					break;

				case ProcessModelIdentityType.SpecificUser:

					strUserID = pool.ProcessModel.UserName;
					break;

				case ProcessModelIdentityType.ApplicationPoolIdentity:
				default:
					// Pool identity and any unlisted type map to the virtual account. For example,
					// a pool named "AppPool1" gives "IIS APPPOOL\AppPool1".
					strUserID = "IIS APPPOOL\\" + pool.Name;
					break;
			}

			return strUserID;
		}

		public string PhysicalPath(string website, string directory)
		{
			Microsoft.Web.Administration.VirtualDirectory virtualDirectory 
                = _server.Sites[website].Applications[directory].VirtualDirectories.FirstOrDefault();

            // Uses the application's first virtual directory and returns null when it has none.
            if (virtualDirectory != null)
            {
                return virtualDirectory.PhysicalPath;
            }
            else
            {
                return null;
            }
		}

		internal void SetHttpRuntimeTargetFramework(string website, string directory, string value)
		{
			Microsoft.Web.Administration.VirtualDirectory virtualDirectory
				= _server.Sites[website].Applications[directory].VirtualDirectories.FirstOrDefault();

			if (virtualDirectory != null)
			{
				// Expands paths such as %SystemDrive%\inetpub\wwwroot before appending the file
				// name.
				string path = Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath) + @"\web.config";

				XmlDocument doc = new System.Xml.XmlDocument();
				doc.Load(path);

				XmlNode settingNode = doc.SelectSingleNode("configuration/system.web/httpRuntime");

				// A null or empty value removes targetFramework if httpRuntime exists. Otherwise
				// httpRuntime is created under system.web when missing, and the attribute is set.
				if (string.IsNullOrEmpty(value))
				{
					settingNode?.Attributes.RemoveNamedItem("targetFramework");
				} 
				else
				{
					if (settingNode == null)
					{
						XmlNode systemWebNode = doc.SelectSingleNode("configuration/system.web");
						settingNode = doc.CreateElement("httpRuntime");
						systemWebNode.AppendChild(settingNode);
					}
					SetAttribute(doc, settingNode, "targetFramework", value);
				}

				doc.Save(path);
			}
		}

		internal void SetAuthentication(string website, string directory, WebAuthType authType, bool blnSecure, string strUserID, string strPassword, bool updateForms)
		{
			Microsoft.Web.Administration.Site site = _server.Sites[website];
			Microsoft.Web.Administration.Application app = site.Applications[directory];
			Microsoft.Web.Administration.VirtualDirectory virtualDirectory 
                = app.VirtualDirectories.FirstOrDefault();

			// set web server (not uites web config)
			SetSetting(site, app, "system.webServer/security/authentication/anonymousAuthentication", "enabled", (authType == WebAuthType.Anon || authType == WebAuthType.Forms));
			SetSetting(site, app, "system.webServer/security/authentication/anonymousAuthentication", "userName", strUserID); 
			SetSetting(site, app, "system.webServer/security/authentication/anonymousAuthentication", "password", strPassword);

			SetSetting(site, app, "system.webServer/security/authentication/basicAuthentication", "enabled", (authType == WebAuthType.Basic));
			SetSetting(site, app, "system.webServer/security/authentication/windowsAuthentication", "enabled", (authType == WebAuthType.Windows));
			// The IIS changes are committed before the web.config file is edited.
			_server.CommitChanges();

			if (virtualDirectory != null)
			{
				//webserver xml config will not have been updated yet
				string path = Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath) + @"\web.config";

				XmlDocument doc = new System.Xml.XmlDocument();
				doc.Load(path);

				if (updateForms == true)
				{
					XmlNode authNode = doc.SelectSingleNode("configuration/system.web/authentication");
					if (authNode == null)
					{
						XmlNode systemWebNode = doc.SelectSingleNode("configuration/system.web");
						authNode = doc.CreateElement("authentication");
						systemWebNode.AppendChild(authNode);
					}
					// RemoveAll clears both the attributes and the children, so an earlier mode or
					// forms element is discarded before the new ones are added.
					authNode.RemoveAll();

					// Every type except Forms writes mode "Windows".
					SetAttribute(doc, authNode, "mode", (authType == WebAuthType.Forms) ? "Forms" : "Windows");

					if (authType == WebAuthType.Forms)
					{
						XmlElement authFormsNode = doc.CreateElement("forms");
						SetAttribute(doc, authFormsNode, "loginUrl", "webform/auth.aspx");
						authNode.AppendChild(authFormsNode);
					}

					XmlNode authorityNode = doc.SelectSingleNode("configuration/system.web/authorization");
					if (authorityNode == null)
					{
						XmlNode systemWebNode = doc.SelectSingleNode("configuration/system.web");
						authorityNode = doc.CreateElement("authorization");
						systemWebNode.AppendChild(authorityNode);
					}
					authorityNode.RemoveAll();

					if (authType == WebAuthType.Forms)
					{
						XmlElement authFormsNode = doc.CreateElement("deny");
						// "?" denies unauthenticated users, so requests reach the loginUrl set
						// above.
						SetAttribute(doc, authFormsNode, "users", "?");
						authorityNode.AppendChild(authFormsNode);
					}

				}

				// SelectSingleNode takes only the first binding of each binding type, so only
				// those two bindings are changed.
				XmlNode serviceModelNodeBasic = doc.SelectSingleNode("configuration/system.serviceModel/bindings/basicHttpBinding/binding/security");
				XmlNode serviceModelTransportBasic = doc.SelectSingleNode("configuration/system.serviceModel/bindings/basicHttpBinding/binding/security/transport");
				XmlNode serviceModelNodeWeb = doc.SelectSingleNode("configuration/system.serviceModel/bindings/webHttpBinding/binding/security");
				XmlNode serviceModelTransportWeb = doc.SelectSingleNode("configuration/system.serviceModel/bindings/webHttpBinding/binding/security/transport");

				/// Set SOAP security
				if (blnSecure == true)
				{
					serviceModelNodeBasic.Attributes["mode"].Value = "Transport";
					serviceModelNodeWeb.Attributes["mode"].Value = "Transport";
				}
				else
				{
					serviceModelNodeBasic.Attributes["mode"].Value = "TransportCredentialOnly";
					serviceModelNodeWeb.Attributes["mode"].Value = "TransportCredentialOnly";
				}

				/// Set the type of user authentication 
				string strAuthType = "None";
				// Forms has no case and keeps "None", the same as Anon.
				switch (authType)
				{
					case WebAuthType.Anon:
						strAuthType = "None";
						break;
					case WebAuthType.Basic:
						strAuthType = "Basic";
						break;
					case WebAuthType.Windows:
						strAuthType = "Windows";
						break;
				}
				serviceModelTransportBasic.Attributes["clientCredentialType"].Value = strAuthType;
				serviceModelTransportWeb.Attributes["clientCredentialType"].Value = strAuthType;

				/// Service behaviours
				XmlNodeList behaviourNodes = doc.SelectNodes("configuration/system.serviceModel/behaviors/serviceBehaviors/behavior");
				if (behaviourNodes != null)
				{
					foreach (XmlNode behaviourNode in behaviourNodes)
					{
						XmlNode metadataNode = behaviourNode.SelectSingleNode("serviceMetadata");
						if (metadataNode != null)
						{
							try
							{
								// Appending a new attribute replaces any same-named one, so both
								// attributes exist before the values are assigned below.
								metadataNode.Attributes.Append(doc.CreateAttribute("httpGetEnabled"));
							}
							catch { }
							try
							{
								metadataNode.Attributes.Append(doc.CreateAttribute("httpsGetEnabled"));
							}
							catch { }
							// A secure setup allows metadata retrieval over HTTPS only; otherwise
							// it is allowed over HTTP only.
							metadataNode.Attributes["httpGetEnabled"].Value = (blnSecure == true) ? "false" : "true";
							metadataNode.Attributes["httpsGetEnabled"].Value = (blnSecure == true) ? "true" : "false";
						}
					}
				}

				doc.Save(path);
				// Re-reads the saved state into the public properties.
				GetAuthentication(website, directory, updateForms);
			}
		}

		private static void SetAttribute(XmlDocument xmlDoc, XmlNode destElement, string name, string value)
		{
			// XmlAttributeCollection.Append replaces an existing attribute of the same name, so
			// this helper both adds and updates.
			XmlAttribute newAttribute = xmlDoc.CreateAttribute(name);
			newAttribute.Value = value;
			destElement.Attributes.Append(newAttribute);
		}

		internal void GetAuthentication(string website, string directory, bool checkForms)
		{
			Microsoft.Web.Administration.Site site = _server.Sites[website];
			Microsoft.Web.Administration.Application app = site.Applications[directory];
			Microsoft.Web.Administration.VirtualDirectory virtualDirectory 
                = app.VirtualDirectories.FirstOrDefault();

			// determine the user settings
			bool blnAnon = this.GetSettingAsBool(site, app, "system.webServer/security/authentication/anonymousAuthentication", "enabled");
			AnonUserID = this.GetSetting(site, app, "system.webServer/security/authentication/anonymousAuthentication", "userName");
			AnonPassword = this.GetSetting(site, app, "system.webServer/security/authentication/anonymousAuthentication", "password");
			bool blnBasic = this.GetSettingAsBool(site, app, "system.webServer/security/authentication/basicAuthentication", "enabled");
			bool blnWindows = this.GetSettingAsBool(site, app, "system.webServer/security/authentication/windowsAuthentication", "enabled");

			XmlDocument doc = null;
			if (virtualDirectory != null)
			{
				string strConfig = Path.GetFullPath(Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), @"web.config"));

				// get the web proxy settings
				doc = new System.Xml.XmlDocument();
				doc.Load(strConfig);
			}

			// Precedence is anonymous, then basic, then Windows. If none is enabled,
			// WebSiteAuthType keeps its previous value.
			if (blnAnon == true)
			{
				this.WebSiteAuthType = WebAuthType.Anon;
				if (checkForms == true)
				{
					// Forms is reported only when checkForms is set, the file was loaded, and the
					// mode is exactly "Forms".
					if (doc != null)
					{
						XmlNode authNode = doc.SelectSingleNode("configuration/system.web/authentication");
						string strMode = authNode?.Attributes["mode"]?.Value;
						if (strMode == "Forms")
							this.WebSiteAuthType = WebAuthType.Forms;
					}
				}
			}
			else if (blnBasic)
			{
				this.WebSiteAuthType = WebAuthType.Basic;
			}
			else if (blnWindows)
			{
				this.WebSiteAuthType = WebAuthType.Windows;
			}

			if (doc != null)
			{
				XmlNode serviceModelNodeBasic = doc.SelectSingleNode("configuration/system.serviceModel/bindings/basicHttpBinding/binding/security");
				string sec = serviceModelNodeBasic?.Attributes["mode"]?.Value;
				this.ConfigSecure = (sec == "TransportCredentialOnly") ? false : true;

				XmlNode serviceModelTransportBasic = doc.SelectSingleNode("configuration/system.serviceModel/bindings/basicHttpBinding/binding/security/transport");
				string strMode = serviceModelTransportBasic?.Attributes["clientCredentialType"]?.Value;
				// A missing, null or unrecognized credential type maps to Anon.
				switch (strMode)
				{
					case "Basic":
						this.ConfigAuthType = WebAuthType.Basic;
						break;
					case "Windows":
						this.ConfigAuthType = WebAuthType.Windows;
						break;
					case "None":
					default:
						this.ConfigAuthType = WebAuthType.Anon;
						break;
				}
			}
		}
		#endregion
	}
}
