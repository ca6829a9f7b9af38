#region Using Directives
using System;
using System.Web.SessionState;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Collections;
using System.Linq;
#endregion


namespace TalmeVio.Web.Site.MvcShim.Controller
{
   
    /// <summary>
    /// Provides access to the values of parts of the query - for instance it provides access to get the value
    /// of the GUID.
    /// The concrete subclass might for instance get the values from the request.
    /// </summary>
    public abstract class AnalyticsDispatcherParameterBase
    {
        /// <summary>
        /// Used by GetAllHierarchyMembers to discover the "hier_" parameters; each returned name is
        /// then read back through FindString.
        /// </summary>
        protected abstract IEnumerable<string> GetAllParameterNames();

        /// <summary>
        /// Callers treat null as "parameter absent" and the empty string as "sent but empty", so
        /// implementations should keep the two apart.
        /// </summary>
        public abstract string FindString(string Name);
        /// <summary>
        /// Integer version of FindString
        /// </summary>
        public int FindInt(string Name)
        {
            // int.Parse throws on a missing or non-numeric value and uses the current culture.
            return int.Parse(FindString(Name));
        }

        public string[] GetAxisHierarchies(Axes axis)
        {
            string axisStr = FindString("axis_" + ((int)axis));
            // Multiple values in one parameter are joined by the character with code 1; a missing
            // or empty parameter gives null rather than an empty array.
            return string.IsNullOrEmpty(axisStr) ? null : axisStr.Split(Convert.ToChar(1));
        }

        public bool[] GetAxisHierarchiesRequiresSlicers(Axes axis)
        {
            var axisSlicerArrayStr = FindString("axisslicers_" + ((int)axis));
            var axisSlicerArray = string.IsNullOrEmpty(axisSlicerArrayStr) ? null : axisSlicerArrayStr.Split(Convert.ToChar(1));
            if (axisSlicerArray == null)
                return null;
            var ret = new bool[axisSlicerArray.Length];
            for (int i = 0; i < axisSlicerArray.Length; i++)
            {
                // Only the exact text "1" counts as true; anything else, including "true", is
                // false.
                ret[i] = axisSlicerArray[i] == "1";
            }
            return ret;
        }


        public MemberSelectionCollection GetHierarchyMembers(Connection conn, string hier)
        {
            string mems = FindString("hier_" + hier);
            return ExtractMembers(conn, mems);
        }

        /// <summary>
        /// Collects every parameter whose name starts with "hier_", keyed by the rest of the name;
        /// "hier_Time" becomes key "Time".
        /// </summary>
        public Dictionary<string, MemberSelectionCollection> GetAllHierarchyMembers(Connection conn)
        {
            var ret = new Dictionary<string, MemberSelectionCollection>();
            foreach (var parameterName in GetAllParameterNames())
            {
                if (parameterName.StartsWith("hier_"))
                {
                    // Dictionary.Add throws on a duplicate key, so this relies on
                    // GetAllParameterNames returning each name once.
                    ret.Add(parameterName.Substring("hier_".Length), ExtractMembers(conn, FindString(parameterName)));
                }
            }
            return ret;
        }

        /// <summary>
        /// A null input yields null (parameter absent), while an empty string yields an empty
        /// collection, so callers can tell "not sent" from "sent with no members".
        /// </summary>
        private MemberSelectionCollection ExtractMembers(Connection conn, string mems)
        {
            if (mems == null) return null;
            MemberSelectionCollection msc = new MemberSelectionCollection("");
            if (mems != "")
            {
                var selectedMembers = mems.Split(Convert.ToChar(1)).Select(mem => DecodeSelectionInfo(conn, mem)).ToArray();
                msc.AddRange(selectedMembers);
            }
            return msc;
        }


        /// <summary>
        /// An empty element, such as one produced by two adjacent separators, throws rather than
        /// being skipped.
        /// </summary>
        private MemberSelection DecodeSelectionInfo(Connection conn, string id)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("Invalid id.");

            if (id.StartsWith("XL3NamedSet:"))
                return DecodeNamedSetInfo(conn, id);
            return DecodeMemberInfo(conn, id);
        }

        private MemberSelection DecodeNamedSetInfo(Connection conn, string id)
        {
            return new MemberSelection(new NamedSet(id.Substring("XL3NamedSet:".Length)));
        }

        /// <summary>
        /// Accepts "XL3MemSel:&lt;type&gt;:&lt;childConnPos&gt;:&lt;member name&gt;"; the split is
        /// capped at 4 so colons inside the member name stay in tokens[3]. Example:
        /// "XL3MemSel:2:0:[A].[B:C]" gives type 2, position 0, name "[A].[B:C]".
        /// </summary>
        private MemberSelection DecodeMemberInfo(Connection conn, string id)
        {
            int memFunc, childConnPos;
            var tokens = id.StartsWith("XL3MemSel:") ? id.Split(new[] { ':' }, 4) : null;
            // NumberStyles.None rejects signs and spaces, so a negative or padded number makes the
            // whole id fall through to the plain member name path instead of throwing.
            if (tokens != null && tokens.Length == 4 && int.TryParse(tokens[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out memFunc) && int.TryParse(tokens[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out childConnPos))
            {
                // The integer is cast without a range check, so a value outside the enum still
                // produces a MemberSelectionType.
                var memSelType = (MemberSelectionType)memFunc;
                var memberName = tokens[3];
                return new MemberSelection(DataEngine.InitMember(conn, memberName), memSelType, childConnPos);
            }
            else
            {
                // No trailing member selection information - the whole id is the member name
                return new MemberSelection(DataEngine.InitMember(conn, id), MemberSelectionType.Member, 0);
            }
        }

        /// <summary>
        /// Accessor for guid parameter
        /// </summary>
        public System.Guid Guid { get { return new System.Guid(FindString("guid")); } }

        /// <summary>
        /// Accessor for panel parameter
        /// </summary>
        public System.Guid Panel { get { return new System.Guid(FindString("panel")); } }


        /// <summary>
        /// Accessor for axis parameter
        /// </summary>
        public Axes Axis { get { return TalmeVio.Data.ReportDefinition.Axis.AxisFromInt(int.Parse(FindString("axis"))); } }

        /// <summary>
        /// Accessor for x parameter
        /// </summary>
        public int X { get { return int.Parse(FindString("x")); }  }

        /// <summary>
        /// Accessor for y parameter
        /// </summary>
        public int Y { get { return int.Parse(FindString("y")); }  }

        /// <summary>
        /// Accessor for coordinate list parameter
        /// </summary>
        public IEnumerable<Point> Points
        {
            get
            {
                // The iterator is lazy, so the parameter is read and parsed only when enumerated,
                // and again on each new enumeration.
                var ptStr = FindString("points");
                if (string.IsNullOrEmpty(ptStr))
                    yield break;

                // Points are "x,y" pairs joined by '|', for example "10,20|30,40" gives (10,20)
                // and (30,40). An element without a comma makes IndexOf return -1 and Substring
                // throw.
                var ptArray = ptStr.Split('|');
                foreach(var pt in ptArray)
                { 
                    int commaPos = pt.IndexOf(',');
                    yield return new Point( int.Parse(pt.Substring(0, commaPos), System.Globalization.CultureInfo.InvariantCulture),  int.Parse(pt.Substring(commaPos + 1), System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The book state
        /// </summary>
        public string BookState { get { return FindString("bookstatexml"); } } 

        /// <summary>
        /// The type string parameter. 
        /// </summary>
        public string Type { get { return FindString("type"); } }

        /// <summary>
        /// The Name parameter
        /// </summary>
        public string Name { get { return FindString("name"); } }

        /// <summary>
        /// Multiple Names parameter
        /// </summary>
        public string[] Names
        {
            // Reads the same "name" parameter as Name, split on the character with code 1.
            get
            {
                var namesStr = Name;
                return string.IsNullOrEmpty(namesStr) ? null : namesStr.Split(Convert.ToChar(1));
            }
        }

        /// <summary>
        /// The value parameter as a double
        /// </summary>
        public double Value { get { return double.Parse(FindString("value"), System.Globalization.CultureInfo.InvariantCulture); } }

        /// <summary>
        /// The id parameter as an integer
        /// </summary>
        public int ID { get { return int.Parse(FindString("id")); } }

        /// <summary>
        /// Multiple IDs parameter
        /// </summary>
        public int[] IDs
        {
            get
            {
                // Shares the "id" parameter with ID, so a single id parses under both, but a list
                // makes ID throw.
                var idsStr = FindString("id");
                return string.IsNullOrEmpty(idsStr) ? null : idsStr.Split(Convert.ToChar(1)).Select(id => int.Parse(id)).ToArray();
            }
        }

        /// <summary>
        /// The unique name parameter as a string
        /// </summary>
        public string UniqueName { get { return FindString("uniquename"); } }

        /// <summary>
        /// Multiple UniqueNames parameter
        /// </summary>
        public string[] UniqueNames
        {
            get
            {
                // Reads the same "uniquename" parameter as UniqueName, split on the character with
                // code 1.
                var uniqueNamesStr = UniqueName;
                return string.IsNullOrEmpty(uniqueNamesStr) ? null : uniqueNamesStr.Split(Convert.ToChar(1));
            }
        }

        /// <summary>
        /// The desc parameter as a string
        /// </summary>
        public string Description { get { return FindString("desc"); } }

        /// <summary>
        /// The path parameter 
        /// </summary>
        public string Path { get { return FindString("path"); } }

        /// <summary>
        /// The istrue parameter
        /// </summary>
        public bool IsTrue { get { return FindString("istrue") == "1"; } }

        /// <summary>
        /// The formula parameter
        /// </summary>
        public string Formula { get { return FindString("formula"); } }

        /// <summary>
        /// The format parameter
        /// </summary>
        public string Format { get { return FindString("format"); } }

        public string Mode { get { return FindString("mode"); } }


        /// <summary>
        /// The book associated with this dispatcher.
        /// </summary>
        public AnalyticsMvcBook Analyticsbook { get; private set; }

        /// <summary>
        /// The DataEngine used for the request
        /// </summary>
        public DataEngine DataEngine { get; private set; }

        /// <summary>
        /// The current server event
        /// </summary>
        public string ServerEvent { get; private set; }

        /// <summary>
        /// The book, engine and server event are fixed at construction; their setters are private.
        /// </summary>
        public AnalyticsDispatcherParameterBase(AnalyticsMvcBook analyticsbook, DataEngine dataEngine, string serverEvent)
        {
            this.Analyticsbook = analyticsbook;
            this.DataEngine = dataEngine;
            this.ServerEvent = serverEvent;
        }

    }
}
