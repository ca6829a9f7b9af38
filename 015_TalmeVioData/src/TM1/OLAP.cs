using Newtonsoft.Json;
using System;
using System.Diagnostics;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Server object with a name.
    /// </summary>
    [DebuggerDisplay("{Caption}")]
    internal abstract class NamedObject : Response
    {
        /// <summary>
        /// Gets or sets the name.
        /// Requires being conditionally included when expanded.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets localised metadata for the object.
        /// Only included if the Metadata=minimal option is set on the request.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Attributes Attributes { get; set; }

        /// <summary>
        /// Gets the caption (alias) for this object, or if not set the name of the object.
        /// </summary>
        [JsonIgnore]
        public string Caption
        {
            // An alias caption takes priority over the name. Attributes.Caption casts to string,
            // so a Caption value of another type throws here.
            get
            {
                string result = null;

                if (Attributes != null)
                    result = Attributes.Caption;
                // Falls back to Name when the attributes are missing or have no Caption. Both can
                // still be null, so the result can be null.
                if (result == null)
                    result = Name;

                return result;
            }
        }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Cube : NamedObject
    {
        /// <summary>
        /// Gets or sets the last time the schema was updated.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LastSchemaUpdate { get; set; }

        /// <summary>
        /// Gets or sets the last time the data was updated.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LastDataUpdate { get; set; }

        /// <summary>
        /// Gets or sets the contents of the rules file.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Rules { get; set; }

        /// <summary>
        /// Gets or sets the contents of the drillthrough rules file.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DrillthroughRules { get; set; }

        /// <summary>
        /// Gets or sets the dimensions in the cube.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dimension[] Dimensions { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class View : NamedObject
    {
        /// <summary>
        /// Gets or sets the odata type, either NativeView or MDXView.
        /// </summary>
        // Required when NativeView <-> MDXView Cast used for updates
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether empty columns are suppressed.
        /// </summary>
        /// <remarks>
        /// Only available for MDXViews
        /// </remarks>
        public bool SuppressEmptyColumns { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether empty rows are suppressed.
        /// </summary>
        /// <remarks>
        /// Only available for MDXViews
        /// </remarks>
        public bool SuppressEmptyRows { get; set; }

        /// <summary>
        /// Gets or sets the format string for the view.
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// Gets or sets the dimensions on the columns.
        /// </summary>
        /// <remarks>
        /// Only for NativeViews
        /// </remarks>
        public ViewAxisSelection[] Columns { get; set; }

        /// <summary>
        /// Gets or sets the dimensions on the rows.
        /// </summary>
        /// <remarks>
        /// Only for NativeViews
        /// </remarks>
        public ViewAxisSelection[] Rows { get; set; }

        /// <summary>
        /// Gets or sets the titles.
        /// </summary>
        /// <remarks>
        /// Only available for NativeViews
        /// </remarks>
        public ViewTitle[] Titles { get; set; }

        /// <summary>
        /// Gets or sets the MDX.
        /// </summary>
        /// <remarks>
        /// Only available for MDXViews
        /// </remarks>
        public string MDX { get; set; }
    }

    internal class ViewAxisSelection
    {
        /// <summary>
        /// Gets or sets the subsets on this axis.
        /// </summary>
        public Subset Subset { get; set; }
    }

    internal class ViewTitle
    {
        /// <summary>
        /// Gets or sets the subset that makes up the title.
        /// </summary>
        public Subset Subset { get; set; }

        /// <summary>
        /// Gets or sets the selected element in the title.
        /// </summary>
        public Element Selected { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Dimension : NamedObject
    {
        /// <summary>
        /// Gets or sets the unique name of the dimension.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UniqueName { get; set; }

        /// <summary>
        /// Gets or sets the name of the internal all hierarchy.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AllLeavesHierarchyName { get; set; }

        /// <summary>
        /// Gets or sets the hierarchies for this dimension.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Hierarchy[] Hierarchies { get; set; }

        /// <summary>
        /// Gets or sets the default hierarchy for this dimension.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Hierarchy DefaultHierarchy { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Hierarchy : NamedObject
    {
        /// <summary>
        /// Gets or sets the unique name of the hierarchy.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UniqueName { get; set; }

        /// <summary>
        /// Gets or sets the number of elements in the hierarchy.
        /// </summary>
        public int Cardinality { get; set; }

        /// <summary>
        /// Gets or sets the number of levels in the hierarchy.
        /// </summary>
        public int Structure { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the hierarchy is visible (i.e. uses the dimension as the name in the cube).
        /// </summary>
        /// <remarks>
        /// This property is only exists in 11.0 and later.
        /// </remarks>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Visible { get; set; }

        /// <summary>
        /// Gets or sets the member that is the result of the All() MDX function.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Member AllMember { get; set; }

        /// <summary>
        /// Gets or sets the default (type Numeric) member for the hierarchy.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Member DefaultMember { get; set; }

        /// <summary>
        /// Gets or sets the levels in the hierarchy.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Level[] Levels { get; set; }

        /// <summary>
        /// Gets or sets the subsets that are available to all users.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Subset[] Subsets { get; set; }

        /// <summary>
        /// Gets or sets the subsets that are only available to the logged-in user.
        /// </summary>
        /// <remarks>
        /// Must enable the useSandboxes=true flagto see these subsets.
        /// </remarks>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Subset[] PrivateSubsets { get; set; }

        /// <summary>
        /// Gets or sets the subsets that are available whilst using sandboxing and load sandbox is specified. Also includes
        /// any private subsets from the package sandbox.
        /// </summary>
        /// <remarks>
        /// Must enable the useSandboxes=true and loadSandbox=true flags to see these subsets.
        /// This property is only exists in 11.5 and later.
        /// </remarks>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Subset[] SessionSubsets { get; set; }

        /// <summary>
        /// Gets or sets the element attribute definitions for the hierarchy.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AttributeDefinition[] ElementAttributes { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Level : NamedObject
    {
        /// <summary>
        /// Gets or sets the unique name of the level.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UniqueName { get; set; }

        /// <summary>
        /// Gets or sets the number of the level (in the MDX Level.LevelNumber format).
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Gets or sets the number of elements in the level.
        /// </summary>
        public int Cardinality { get; set; }

        /// <summary>
        /// Gets or sets the element type that this level will typically contain. One of the following values:
        /// 1 = Consolidated
        /// 2 = Numeric
        /// 3 = String
        /// </summary>
        public int Type { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Subset : NamedObject
    {
        /// <summary>
        /// Gets or sets the unique name of the subset.
        /// If the subet was created in a cube, may be the same as the name.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Gets or sets the expression used to generate the subset.
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// Gets or sets the alias used to display any attribute members.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Gets or sets the hierarchy that the subset belongs to.
        /// </summary>
        // Required so that the subset can have the order number modified on it
        public Hierarchy Hierarchy { get; set; }

        /// <summary>
        /// Gets or sets a list of elements in the subset.
        /// </summary>
        /// <remarks>
        /// Do not use the Elements$count property unless you must as it has poor performance.
        /// </remarks>
        public Element[] Elements { get; set; }

        /// <summary>
        /// Gets the number of elements.
        /// Only retrieve for specific queries otherwise it has poor performance.
        /// </summary>
        [JsonProperty("Elements@odata.count")]
        public int? Cardinality { get; set; }
    }

    /// <summary>
    /// List of members from a hierarchy or level.
    /// Any properties only applicable to an axis could be included if slices were supported.
    /// </summary>
    internal class MembersResponse : Response
    {
        /// <summary>
        /// Gets or sets the members.
        /// </summary>
        [JsonProperty("value")]
        public Member[] Members { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Member : NamedObject
    {
        /// <summary>
        /// Gets or sets the unique name in MDX format (e.g. [Period].[Jan-10]).
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Gets or sets the member type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the hierarchical index of the element in the hierarchy. A value of -1 indicates not set.
        /// </summary>
        public int Ordinal { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the member is just a placeholder with no hierarchical position.
        /// </summary>
        public bool IsPlaceholder { get; set; }

        /// <summary>
        /// Gets or sets the weight or number of elements rolled up to this element.
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// Gets or sets the underlying element the member is derived from.
        /// </summary>
        public Element Element { get; set; }

        /// <summary>
        /// Gets or sets the parent member.
        /// </summary>
        public Member Parent { get; set; }

        /// <summary>
        /// Gets or sets the level that the member is on.
        /// </summary>
        public Level Level { get; set; }

        /// <summary>
        /// Gets or sets the hierarchy that the member belongs to.
        /// </summary>
        public Hierarchy Hierarchy { get; set; }

        /// <summary>
        /// Gets or sets the number of children (only available when requested).
        /// </summary>
        [JsonProperty("Children@odata.count")]
        public int? ChildCardinality { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class AttributeDefinition
    {
        /// <summary>
        /// Gets or sets the name of the attribute.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The raw type text is kept for serialization, so the server's string round-trips
        /// unchanged, while callers work with the enumeration.
        /// </summary>
        [JsonProperty("Type")]
        private string _type;

        /// <summary>
        /// Gets or sets the type of the attribute as a known enumeration.
        /// </summary>
        [JsonIgnore]
        public AttributeTypes Type
        {
            // Parses on every read, so a type value outside Numeric, String and Alias depends
            // entirely on ParseEnum's handling.
            get { return TalmeVio.Enum.ParseEnum<AttributeTypes>(_type); }
            set { _type = value.ToString(); }
        }

        /// <summary>
        /// Attribute types.
        /// </summary>
        internal enum AttributeTypes { Numeric, String, Alias }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Attributes : System.Collections.Generic.Dictionary<string, object>
    {
        public Attributes() { }
        public Attributes(System.Collections.Generic.IDictionary<string, object> dictionary) : base(dictionary) { }

        public string Caption => GetOptionalAttribute<string>("Caption");

        /// <summary>
        /// Returns the default only when the key is missing. A present key is cast directly, so a
        /// JSON value of another type (for example a long read for an int T) throws
        /// InvalidCastException rather than falling back.
        /// </summary>
        public T GetOptionalAttribute<T>(string key, T defaultValue = default(T))
        {
            T result;
            object value;
            if (TryGetValue(key, out value))
                result = (T)value;
            else
                result = defaultValue;
            return result;
        }
    }

    /// <summary>
    /// Pairs a locale identifier with its attribute dictionary. The constructors always create the
    /// dictionary, so Attributes is non-null unless it is assigned later.
    /// </summary>
    internal class LocalizedAttributes
    {
        public string LocaleID { get; set; }
        public Attributes Attributes { get; set; }

        public LocalizedAttributes(string localeID)
        {
            LocaleID = localeID;
            Attributes = new Attributes();
        }

        /// <summary>
        /// Copies the given entries into a new Attributes instance, so later changes to the source
        /// dictionary are not seen here.
        /// </summary>
        public LocalizedAttributes(string localeID, System.Collections.Generic.IDictionary<string, object> dictionary)
        {
            LocaleID = localeID;
            Attributes = new Attributes(dictionary);
        }
    }
}
