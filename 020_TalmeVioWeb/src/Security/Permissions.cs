/*
 * Holds one shared Permissions instance wrapping an XML security document, which is read from and
 * written to the static Path. Static IsAllowed decides access to a feature by name. It first
 * checks the answer cached in the session's UserData. Otherwise it tries to open a file named
 * after the feature under Xml/Security, and caches the result. Instance methods read the feature
 * list and each feature's groups from the document, with optional display-name lookup. SetGroups
 * rewrites a feature's groups and saves the document. Until Load runs with Path set, the document
 * is empty.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using System.DirectoryServices;
using System.Security.Principal;
using System.IO;

namespace TalmeVio.Web.Security
{
    /// <summary    >
    /// Permissions
    /// </summary>
    public class Permissions
    {
        /// <summary>
        /// Name
        /// </summary>
        protected static Permissions m_Current;

        /// <summary    >
        /// Static Initialiser for Permissions
        /// </summary>
        static Permissions()
        {
            // Created once per AppDomain; its document stays empty until Load is called on it.
            m_Current = new Permissions();
        }
        /// <summary>
        /// Path
        /// </summary>
        public static string Path
        {
            // Shared by every instance; while it is null, Load and Save do nothing.
            get; set;
        }

        /// <summary>
        /// The current permissions 
        /// </summary>
        public static Permissions Current {
            get 
            {
                return m_Current;
            }
        }
        /// <summary>
        /// Permissions
        /// </summary>
        public Permissions ()
        {
            // SecurityDoc is therefore never null, even before Load.
            SecurityDoc = new System.Xml.XmlDocument();
        }

        /// <summary     >
        /// Load
        /// </summary>
        public void Load()
        {
            // With no Path, the document already held is kept unchanged.
            if (Path != null)
            {
                SecurityDoc.Load(Path);
            }
        }

        /// <summary     >
        /// Save
        /// </summary>
        public void Save()
        {
            if (Path != null)
            {
                SecurityDoc.Save(Path);
            }
        }

        /// <summary    >
        /// Is Allowed Path
        /// </summary>
        /// <param name="Feature"></param>
        /// <returns></returns>
        public static bool IsAllowed(string Feature)
        {
            // Only the name takes part in the check, so the description is left empty.
            return IsAllowed(new Feature(Feature, ""));
        }

        /// <summary    >
        /// Is Allowed Feature
        /// </summary>
        /// <param name="Feature"></param>
        /// <returns></returns>
        public static bool IsAllowed(Feature Feature)
        {
            // When there is no session, UserData.Current returns a new object each time, so
            // results are not cached between calls.
            return IsAllowed(UserData.Current, Feature);
        }

        /// <summary    >
        /// Is Allowed =User Data
        /// </summary>
        /// <param name="UserData"></param>
        /// <param name="Feature"></param>
        /// <returns ></returns>
        public static bool IsAllowed(UserData UserData, Feature Feature)
        {
            
            try
            {
                // Denied without caching, since there is nowhere to store the result.
                if (UserData == null)
                    return false;

                // Is it already tested for this user?
                bool IsAllowed;
                // A feature asked about earlier in this session returns its stored answer, whether
                // allowed or denied.
                if (UserData.IsPermissionKnown(Feature, out IsAllowed))
                    return IsAllowed;

                // Not already tested, so test the security
                HttpContext Context = HttpContext.Current;

                // For example, Feature.Name "Reports" maps to the physical path of
                // Xml/Security/Reports.xml.
                string File = Context.Server.MapPath(TalmeVio.Web.Path.CombinePath("Xml/Security/" + Feature.Name + ".xml"));
                string BaseUri = Context.Server.MapPath(TalmeVio.Web.Path.CombinePath("Xml/Security"));

                // A name whose resolved path falls outside the security folder is logged and
                // denied, but the denial is not cached.
                if (!System.IO.Path.GetFullPath(File).StartsWith(System.IO.Path.GetFullPath(BaseUri)))
                {
                    TalmeVioLogger l = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                    if(l != null)
                        l.Error("{caller} desired feature name {feature} invalid", l.CallerName(), Feature.Name);
                    return false;
                }

                // Access is granted just by the file opening. A missing or unreadable file throws
                // and reaches the catch below.
                System.IO.FileStream fs2 = System.IO.File.OpenRead(File);
                fs2.Close();

                // AddKnownPermission uses Dictionary.Add, which is why it runs only after the
                // cache lookup missed.
                UserData.AddKnownPermission(Feature, true);
                return true;
            }
            catch
            {
                // Any exception in the try block, including path mapping, is cached as a denial
                // for the rest of the session.
                UserData.AddKnownPermission(Feature, false);
                return false;
            }
        }

        /// <summary    >
        /// Get Groups
        /// </summary>
        /// <param name="User"></param>
        /// <param name="Feature"></param>
        /// <param name="RetrieveNames"></param>
        /// <returns ></returns>
        public Group[] GetGroups(System.Security.Principal.IPrincipal User, Feature Feature, bool RetrieveNames)
        {
            // Each ntgroup child of the matching feature gives one group, in document order; an
            // unknown feature yields an empty array.
            System.Xml.XmlNodeList Nodes = SecurityDoc.SelectNodes("./security/feature[@name='" + Feature.Name + "']/ntgroup");
            
            Group[] Groups = new Group[Nodes.Count];

            for (int i = 0; i < Nodes.Count; i++)
            {
                // The name attribute holds the distinguished name, and the display name stays
                // empty unless RetrieveNames is set.
                Groups[i] = new Group(Nodes[i].Attributes["name"].Value, "");
                
            }

            if (RetrieveNames)
            using (DirectorySearcher ds = new DirectorySearcher())
            {
                ds.PropertiesToLoad.Clear();
                ds.PropertiesToLoad.Add("group"); // could cache this permanently

                for (int i = 0; i < Groups.Length; i++)
                {
                    // Display names listed under talmeviogroups are used first, so directory
                    // lookups happen only for groups not listed there.
                    XmlNode node = SecurityDoc.SelectSingleNode("./security/talmeviogroups/talmeviogroup[@distinguishedName='" + Groups[i].DistinguishedName + "']");
                    if(node != null)
                    {
                        //Get name from the cache
                        Groups[i].DisplayName = node.Attributes["name"].Value;
                        continue;
                    }
                    // The distinguished name is LDAP-filter encoded before it is placed in the
                    // filter.
                    string Filter = "(&(objectCategory=group)(&(objectClass=group)(distinguishedName=" + Microsoft.Security.Application.Encoder.LdapFilterEncode(Groups[i].DistinguishedName) + ")))";
                    ds.Filter = Filter;

                    SearchResult sr = ds.FindOne();

                    if(sr == null)
                    {
                        // Groups the directory does not return get this placeholder instead of
                        // failing the whole call.
                        Groups[i].DisplayName = "[Unknown Group]";
                        continue;
                    }

                    using (DirectoryEntry de = new DirectoryEntry())
                    {       
                        de.Path = sr.Path;
                        // Binds to the found entry's path and takes the first value of its name
                        // property.
                        Groups[i].DisplayName = de.Properties["name"][0].ToString();
                    }
                }
            }

            return Groups;
        }


        /// <summary>
        /// Loaded by Load, read by the Get methods and rewritten by SetGroups.
        /// </summary>
        private System.Xml.XmlDocument SecurityDoc;

        /// <summary    >
        /// Get Features
        /// </summary>
        /// <returns ></returns>
        public Feature[] GetFeatures()
        {
            XmlNodeList Nodes = SecurityDoc.SelectNodes("./security/feature");
            if (Nodes == null)
            {
                throw new Exception("No features found.");
            }

            Feature[] FeatureList = new Feature[Nodes.Count];

            for (int i = 0; i < Nodes.Count; i++)
            {
                // Every feature element needs both name and description attributes; a missing one
                // makes the Value access throw.
                FeatureList[i] = new Feature(Nodes[i].Attributes["name"].Value, Nodes[i].Attributes["description"].Value);
            }
            return FeatureList;
        }

        /// <summary>
        /// Locks on the instance so that one rewrite and its save finish before another starts.
        /// </summary>
        public void SetGroups(Feature Feature, Group[] Groups)
        {
            lock (this)
            {
                XmlNode Node = SecurityDoc.SelectSingleNode("./security/feature[@name='" + Feature.Name + "']");
                // When the feature is not found, nothing changes, but the document is still saved.
                if (Node != null)
                {
                    // Remove all child nodes
                    while (Node.ChildNodes.Count > 0)
                        Node.RemoveChild(Node.ChildNodes[0]);

                    // Add each new group
                    foreach (Group Group in Groups)
                    {
                        XmlAttribute Attr = SecurityDoc.CreateAttribute("name");
                        Attr.Value = Group.DistinguishedName;

                        XmlNode Child = SecurityDoc.CreateElement("ntgroup");
                        Child.Attributes.Append(Attr);
                        Node.AppendChild(Child);
                    }
                }

                // Writes the whole document to Path; with no Path, the change stays only in
                // memory.
                Save();
            }
        }
    }
}
