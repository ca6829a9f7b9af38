/*
 * Builds the XMLA connection, command, property and restriction objects behind the
 * IXmlaProviderFactory interface. The constructor is private, so the only instance is the one
 * CreateSingleton stores in Instance. Until CreateSingleton is called, Instance is null; a second
 * call replaces it, while existing references keep the old factory. Every connection made here
 * shares the logger and HTTP client passed to CreateSingleton. The property and restriction
 * collections are plain lists that allow duplicates.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
    /// <summary>
    /// The project's own XMLA provider: <see cref="XmlaConnection"/> and <see cref="XmlaCommand"/>
    /// over HTTP, needing no ADOMD client. One instance per process, made by <see cref="CreateSingleton"/>.
    /// </summary>
    public class XmlaProviderFactory : IXmlaProviderFactory
    {
        private readonly ITalmeVioLogger _logger;
        private readonly IHttpClient _httpClient;

        private XmlaProviderFactory(ITalmeVioLogger logger, IHttpClient httpClient)
        {
            _logger = logger;
            _httpClient = httpClient;
        }

        public static XmlaProviderFactory Instance { get; private set; }

        public static void CreateSingleton(ITalmeVioLogger logger, IHttpClient httpClient)
        {
            Instance = new XmlaProviderFactory(logger, httpClient);
        }

        /// <summary>
        /// Makes a connection with no connection string; the overload below passes one through.
        /// </summary>
        public IXmlaConnection CreateConnection() => new XmlaConnection(_logger, _httpClient);

        public IXmlaConnection CreateConnection(string connectionString) => new XmlaConnection(_logger, _httpClient, connectionString);

        public IXmlaCommand CreateCommand(string commandText, IXmlaConnection connection) => new XmlaCommand(commandText, connection);

        public IXmlaProperty CreateProperty(string name, string propertyNamespace, object propertyValue) => new XmlaProperty(name, propertyNamespace, propertyValue);

        public IXmlaRestrictionCollection CreateRestrictionCollection() => new XmlaRestrictionCollection();

        public IXmlaRestriction CreateRestriction(string name, object value) => new XmlaRestriction(name, value);

        /// <summary>
        /// Reads the version from the assembly that holds this class.
        /// </summary>
        public Version GetProviderVersion() => typeof(XmlaProviderFactory).Assembly.GetName().Version;
    }

    /// <summary>Connection string of an XMLA connection ("Data Source=http://...;Catalog=...").</summary>
    public class XmlaConnectionStringBuilder : DbConnectionStringBuilder
    {
        public XmlaConnectionStringBuilder()
        {
        }

        /// <summary>
        /// Setting ConnectionString parses the key=value pairs. Keys compare case-insensitively, so
        /// "data source" and "Data Source" are the same entry, and malformed text throws
        /// ArgumentException.
        /// </summary>
        public XmlaConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }

    public class XmlaProperty : IXmlaProperty
    {
        public XmlaProperty(string name, string propertyNamespace, object value)
        {
            Name = name;
            Namespace = propertyNamespace;
            Value = value;
        }

        public string Name { get; set; }

        public string Namespace { get; set; }

        public object Value { get; set; }
    }

    public class XmlaPropertyCollection : List<IXmlaProperty>, IXmlaPropertyCollection
    {
        /// <summary>
        /// Stores the property with a null namespace, which only the one-argument Find, or a null
        /// namespace in the two-argument Find, will match.
        /// </summary>
        public IXmlaProperty Add(string propertyName, object value) => Add(propertyName, null, value);

        public IXmlaProperty Add(string propertyName, string propertyNamespace, object value)
        {
            var prop = new XmlaProperty(propertyName, propertyNamespace, value);
            Add(prop);
            return prop;
        }

        /// <summary>
        /// Name matching ignores case and the first match wins: after adding "Catalog" and then
        /// "CATALOG", Find("catalog") returns the first. It returns null when none match.
        /// </summary>
        public IXmlaProperty Find(string propertyName) => this.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The namespace is compared exactly, case included.
        /// </summary>
        public IXmlaProperty Find(string propertyName, string propertyNamespace) =>
            this.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase) && p.Namespace == propertyNamespace);
    }

    public class XmlaRestriction : IXmlaRestriction
    {
        public XmlaRestriction(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class XmlaRestrictionCollection : List<IXmlaRestriction>, IXmlaRestrictionCollection
    {
        /// <summary>
        /// Appends even when the name already exists, and returns the new restriction so its Value
        /// can be changed later.
        /// </summary>
        public IXmlaRestriction Add(string name, object value)
        {
            var restriction = new XmlaRestriction(name, value);
            Add(restriction);
            return restriction;
        }
    }
}
