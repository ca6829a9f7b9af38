/*
 * Turns typed pointers to server objects into OData path strings such as Cubes(...)/Views(...).
 * Each ObjectReference subclass stores the names it needs and rebuilds its full path from the root
 * in GetReferencePath. Each name is escaped with DataAccessor.EscapeForODataUrl, and numbers are
 * formatted with the invariant culture. ReferenceConverter is bound to the base class by attribute
 * and writes that path as a plain JSON string, which is how the @odata.bind properties of the
 * parameter classes get their values. Reading a reference back from JSON is not supported.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Serialize-only converter: it reaches reference values through the JsonConverter attribute on
    /// ObjectReference below, and its WriteJson replaces the object's properties with its path.
    /// </summary>
    internal class ReferenceConverter : Newtonsoft.Json.JsonConverter
    {
        /// <summary>
        /// Returning false tells Newtonsoft not to use this converter when reading, so ReadJson is
        /// not part of the normal deserialization path.
        /// </summary>
        public override bool CanRead { get { return false; } }

        public override bool CanConvert(Type objectType)
        {
            // True when objectType is ObjectReference itself or a type it derives from, such as
            // object. For a subclass like CubeReference this check is false, because an
            // ObjectReference instance can't be assigned to that subclass type.
            return objectType.IsAssignableFrom(typeof(ObjectReference));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Deserializing a reference from its path string is not supported.
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Any ObjectReference becomes one JSON string holding its path. For example, a
            // ProcessReference for process P is written as the text Processes( followed by the
            // escaped P and a closing bracket. Any other value throws NotSupportedException.
            if (value is ObjectReference objRef)
            {
                writer.WriteValue(objRef.GetReferencePath());
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }

    /// <summary>
    /// With the converter placed on the abstract base, the reference subclasses serialize as their
    /// path string instead of as an object listing Cube, Dimension and the other properties.
    /// </summary>
    [JsonConverter(typeof(ReferenceConverter))]
    internal abstract class ObjectReference
    {
        /// <summary>
        /// Each implementation builds the whole path from the root itself rather than calling a
        /// parent reference, so the Cube, Dimension and Hierarchy segments are restated in each
        /// subclass that uses them.
        /// </summary>
        public abstract string GetReferencePath();
    }

    internal class CubeReference : ObjectReference
    {
        public string Cube { get; private set; }
        public CubeReference(string cube)
        {
            this.Cube = cube;
        }

        public override string GetReferencePath()
        {
            // A cube named Sales yields Cubes( + EscapeForODataUrl("Sales") + ). Any quoting and
            // escaping of the name comes from that helper alone.
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")";
        }
    }

    internal class ViewReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string View { get; private set; }
        public bool IsPrivate { get; private set; }

        public ViewReference(string cube, string view, bool isPrivate)
        {
            this.Cube = cube;
            this.View = view;
            this.IsPrivate = isPrivate;
        }

        public override string GetReferencePath()
        {
            // IsPrivate picks the collection segment: true gives Cubes(c)/PrivateViews(v), false
            // gives Cubes(c)/Views(v), with c and v escaped.
            string viewsOrPrivateViews = IsPrivate ? "PrivateViews" : "Views";
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/" + viewsOrPrivateViews + "(" + DataAccessor.EscapeForODataUrl(View) + ")";
        }
    }

    /// <summary>
    /// Top-level cellset path; the cell and drillthrough-script references below build on it.
    /// </summary>
    internal class CellsetReference : ObjectReference
    {
        public string Cellset { get; private set; }
        public CellsetReference(string cellset)
        {
            Cellset = cellset;
        }

        public override string GetReferencePath()
        {
            return "Cellsets(" + DataAccessor.EscapeForODataUrl(Cellset) + ")";
        }
    }

    /// <summary>
    /// Extends the cellset path with the ordinal of one cell in that cellset.
    /// </summary>
    internal class CellsetCellReference : CellsetReference
    {
        public int Ordinal { get; private set; }

        public CellsetCellReference(string cellset, int ordinal) : base(cellset)
        {
            Ordinal = ordinal;
        }

        public override string GetReferencePath()
        {
            // The ordinal is written without escaping, using the invariant culture so its text
            // doesn't depend on the current culture. Ordinal 7 in cellset X gives Cellsets(escaped
            // X)/Cells(7).
            return "Cellsets(" + DataAccessor.EscapeForODataUrl(Cellset) + ")/Cells(" + Ordinal.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Adds a named drillthrough script beneath one cell. Its GetReferencePath restates the cellset
    /// and cell segments instead of calling the base method.
    /// </summary>
    internal class CellsetCellDrillthroughScriptsReference : CellsetCellReference
    {
        public string ScriptName { get; private set; }

        public CellsetCellDrillthroughScriptsReference(string cellset, int ordinal, string scriptName) : base(cellset, ordinal)
        {
            ScriptName = scriptName;
        }

        public override string GetReferencePath()
        {
            return "Cellsets(" + DataAccessor.EscapeForODataUrl(Cellset) + ")/Cells(" + Ordinal.ToString(CultureInfo.InvariantCulture) + ")/DrillthroughScripts(" + DataAccessor.EscapeForODataUrl(ScriptName) + ")";
        }
    }

    internal class DimensionReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string Dimension { get; private set; }

        /// <summary>
        /// The two-argument form places the dimension inside a cube.
        /// </summary>
        public DimensionReference(string cub, string dim)
        {
            this.Cube = cub;
            this.Dimension = dim;
        }

        /// <summary>
        /// Leaves Cube null, which GetReferencePath reads as a dimension outside any cube.
        /// </summary>
        public DimensionReference(string dim)
        {
            this.Dimension = dim;
        }

        public override string GetReferencePath()
        {
            // A null Cube, from the one-argument constructor or from a null first argument,
            // selects the top-level Dimensions(d) path. Otherwise the path is
            // Cubes(c)/Dimensions(d).
            if (Cube == null)
                return "Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")";
            else
                return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")";
        }
    }

    /// <summary>
    /// Hierarchy paths always go through a cube. There is no cube-less form like the one
    /// DimensionReference has.
    /// </summary>
    internal class HierarchyReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string Dimension { get; private set; }
        public string Hierarchy { get; private set; }

        public HierarchyReference(string cub, string dim, string hier)
        {
            this.Cube = cub;
            this.Dimension = dim;
            this.Hierarchy = hier;
        }

        public override string GetReferencePath()
        {
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")/Hierarchies(" + DataAccessor.EscapeForODataUrl(Hierarchy) + ")";
        }
    }

    /// <summary>
    /// Shared base for the three subset kinds: it holds the four names and builds the path, and
    /// each subclass supplies only the collection segment through SubsetPathPart.
    /// </summary>
    internal abstract class SubsetReferenceBase : ObjectReference
    {
        protected abstract string SubsetPathPart { get; }

        public string Cube { get; private set; }
        public string Dimension { get; private set; }
        public string Hierarchy { get; private set; }
        public string Subset { get; private set; }

        public SubsetReferenceBase(string cub, string dim, string hier, string subset)
        {
            this.Cube = cub;
            this.Dimension = dim;
            this.Hierarchy = hier;
            this.Subset = subset;
        }

        public override string GetReferencePath()
        {
            // For subset S in a SubsetReference, the last segment is Subsets(escaped S); the other
            // two subclasses change only that segment name.
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")/Hierarchies(" + DataAccessor.EscapeForODataUrl(Hierarchy) + ")/" + SubsetPathPart + "(" + DataAccessor.EscapeForODataUrl(Subset) + ")";
        }
    }

    internal class SubsetReference : SubsetReferenceBase
    {
        public SubsetReference(string cub, string dim, string hier, string subset) : base(cub, dim, hier, subset)
        {
        }

        protected override string SubsetPathPart
        {
            get
            {
                return "Subsets";
            }
        }
    }

    // PrivateSubsetReference and SessionSubsetReference are identical apart from
    // their names and the URI they generate.

    internal class PrivateSubsetReference : SubsetReferenceBase
    {
        public PrivateSubsetReference(string cub, string dim, string hier, string subset) : base(cub, dim, hier, subset)
        {
        }

        protected override string SubsetPathPart
        {
            get
            {
                return "PrivateSubsets";
            }
        }
    }

    internal class SessionSubsetReference : SubsetReferenceBase
    {
        public SessionSubsetReference(string cub, string dim, string hier, string subset) : base(cub, dim, hier, subset)
        {
        }

        protected override string SubsetPathPart
        {
            get
            {
                return "SessionSubsets";
            }
        }
    }

    internal class ElementReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string Dimension { get; private set; }
        public string Hierarchy { get; private set; }
        public string Element { get; private set; }

        public ElementReference(string cub, string dim, string hier, string el)
        {
            this.Cube = cub;
            this.Dimension = dim;
            this.Hierarchy = hier;
            this.Element = el;
        }

        public override string GetReferencePath()
        {
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")/Hierarchies(" + DataAccessor.EscapeForODataUrl(Hierarchy) + ")/Elements(" + DataAccessor.EscapeForODataUrl(Element) + ")";
        }
    }

    /// <summary>
    /// Same shape as ElementReference, but the path ends in a Members(...) segment instead of
    /// Elements(...).
    /// </summary>
    internal class MemberReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string Dimension { get; private set; }
        public string Hierarchy { get; private set; }
        public string Member { get; private set; }

        public MemberReference(string cub, string dim, string hier, string mem)
        {
            this.Cube = cub;
            this.Dimension = dim;
            this.Hierarchy = hier;
            this.Member = mem;
        }

        public override string GetReferencePath()
        {
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")/Hierarchies(" + DataAccessor.EscapeForODataUrl(Hierarchy) + ")/Members(" + DataAccessor.EscapeForODataUrl(Member) + ")";
        }
    }

    /// <summary>
    /// Points to one component under a parent element: Elements(escaped el)/Components(escaped
    /// comp) is appended to the hierarchy path.
    /// </summary>
    internal class ComponentReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string Dimension { get; private set; }
        public string Hierarchy { get; private set; }
        public string Element { get; private set; }
        public string Component { get; private set; }

        public ComponentReference(string cub, string dim, string hier, string el, string comp)
        {
            this.Cube = cub;
            this.Dimension = dim;
            this.Hierarchy = hier;
            this.Element = el;
            this.Component = comp;
        }

        public override string GetReferencePath()
        {
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")/Hierarchies(" + DataAccessor.EscapeForODataUrl(Hierarchy) + ")/Elements(" + DataAccessor.EscapeForODataUrl(Element) + ")/Components(" + DataAccessor.EscapeForODataUrl(Component) + ")";
        }
    }

    /// <summary>
    /// Edges are keyed by two values, so the last segment uses named key parts, ParentName and
    /// ComponentName, matching the properties of Edge. Element fills ParentName and Component fills
    /// ComponentName.
    /// </summary>
    internal class EdgeReference : ObjectReference
    {
        public string Cube { get; private set; }
        public string Dimension { get; private set; }
        public string Hierarchy { get; private set; }
        public string Element { get; private set; }
        public string Component { get; private set; }

        public EdgeReference(string cub, string dim, string hier, string el, string comp)
        {
            this.Cube = cub;
            this.Dimension = dim;
            this.Hierarchy = hier;
            this.Element = el;
            this.Component = comp;
        }

        public override string GetReferencePath()
        {
            // Parent P and component C give .../Edges(ParentName=escaped P,ComponentName=escaped
            // C).
            return "Cubes(" + DataAccessor.EscapeForODataUrl(Cube) + ")/Dimensions(" + DataAccessor.EscapeForODataUrl(Dimension) + ")/Hierarchies(" + DataAccessor.EscapeForODataUrl(Hierarchy) + ")/Edges(ParentName=" + DataAccessor.EscapeForODataUrl(Element) + ",ComponentName=" + DataAccessor.EscapeForODataUrl(Component) + ")";
        }
    }

    internal class ProcessReference : ObjectReference
    {
        public string Process { get; private set; }

        public ProcessReference(string process)
        {
            Process = process;
        }

        public override string GetReferencePath()
        {
            return "Processes(" + DataAccessor.EscapeForODataUrl(Process) + ")";
        }
    }

    /// <summary>
    /// Top-level sandbox path, with no cube segment.
    /// </summary>
    internal class SandboxReference : ObjectReference
    {
        public string Sandbox { get; private set; }

        public SandboxReference(string sandbox)
        {
            this.Sandbox = sandbox;
        }

        public override string GetReferencePath()
        {
            return "Sandboxes(" + DataAccessor.EscapeForODataUrl(Sandbox) + ")";
        }
    }
}
