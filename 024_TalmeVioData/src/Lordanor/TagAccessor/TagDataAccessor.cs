/*
 * Presents model metadata through tags: dimension roles and member tags are wrapped in braces and
 * used as names, while the real names are kept so they can be resolved back. GetModelDimensions
 * reads the models matching the connection's cube and feeds ResolveDimension, ResolveHierarchy and
 * RetrieveDimensions, which match tags against base metadata. Members come from a JSON request per
 * dimension. Cubes and hierarchies from the base class are narrowed to the default consolidation
 * cube and the default hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Mdx;

namespace TalmeVio.Data.Lordanor.TagAccessor
{
    public class TagDataAccessor : LordanorDataAccessor
    {
        public const string OtherTag = "{Other}";

        public TagDataAccessor(CultureInfo currentCulture, IDataAccessor anaAccessor)
            : base(currentCulture, anaAccessor)
        {
        }

        /// <summary>
        /// Wraps a value in braces, so role Entity becomes {Entity}; null or empty input gives
        /// null.
        /// </summary>
        private string GetTag(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            return '{' + value + '}';
        }

        internal override string ResolveDimension(Connection conn, string hierarchy)
        {
            bool ignored;
            return ResolveDimension(conn, hierarchy, out ignored);
        }

        /// <summary>
        /// Tries the bracketed tag first, so [{Entity}].[DefaultHierarchy] matches unique name
        /// [{Entity}], and only then a bracketed real dimension name. It returns the real
        /// DIMENSION_NAME, or the input unchanged when nothing matches. isMeasures is true only
        /// when the matched tag is {Measure}.
        /// </summary>
        private string ResolveDimension(Connection conn, string hierarchy, out bool isMeasures)
        {
            var modelDimensions = GetModelDimensions(conn);
            var dim = modelDimensions.FirstOrDefault(d => hierarchy.Contains(d["DIMENSION_UNIQUE_NAME"], StringComparison.InvariantCultureIgnoreCase));
            if (dim == null)
            {
                dim = modelDimensions.FirstOrDefault(d => hierarchy.Contains('['+d["DIMENSION_NAME"]+ ']', StringComparison.InvariantCultureIgnoreCase));
            }
            isMeasures = dim?["DIMENSION_UNIQUE_NAME"] == "[{Measure}]";
            if (dim != null)
            {
                return dim["DIMENSION_NAME"];
            }
            return hierarchy;
        }

        /// <summary>
        /// Swaps the tag in the first matching unique name for the real dimension name: with tag
        /// [{Entity}] and name Entity Dim, [{Entity}].[DefaultHierarchy] becomes [Entity
        /// Dim].[DefaultHierarchy]. Trimming the tag's brackets keeps the hierarchy's own brackets
        /// in place.
        /// </summary>
        public string ResolveHierarchy(Connection conn, string hierarchy)
        {
            var modelDimensions = GetModelDimensions(conn);
            foreach (var modelDimension in modelDimensions)
            {
                var tag = modelDimension["DIMENSION_UNIQUE_NAME"];
                if (hierarchy.Contains(tag, StringComparison.InvariantCultureIgnoreCase))
                {
                    hierarchy = hierarchy.Replace(tag.TrimStart('[').TrimEnd(']'),
                        modelDimension["DIMENSION_NAME"], StringComparison.InvariantCultureIgnoreCase);
                    break;
                }
            }
            return hierarchy;
        }

        /// <summary>
        /// Looks up the third part of the parsed unique name among the bracketed tag names from
        /// GetHierarchyMembers. When it is found, the result joins the given hierarchy with the
        /// member's original name in brackets. An unknown member is returned unchanged, and an
        /// unparsable name throws.
        /// </summary>
        public string ResolveMember(Connection conn, string hierarchy, string mem)
        {
            if (!MdxParser.TryParseUniqueNameParts(mem, out var parts, stripEnd: true))
            {
                throw new InvalidOperationException($"Invalid unique name {mem}");
            }

            var memName = parts[2];

            var hierarchyMembers = GetHierarchyMembers(conn, hierarchy);
            if (hierarchyMembers.memberLookupByName.ContainsKey(memName))
            {
                var memInfo = hierarchyMembers.memberLookupByName[memName];
                
                return $"{hierarchy}.[{memInfo.OriginalName}]";
            }
            return mem;
        }

        /// <summary>
        /// Only memberLookupByName is filled, so the key and caption lookups stay empty.
        /// </summary>
        internal override HierarchyMembers GetHierarchyMembers(Connection conn, string hierarchy)
        {
            HierarchyMembers hierarchyMembers = new HierarchyMembers
                                                    {
                                                        memberLookupByKey = new Dictionary<int, MemberInfo>(),
                                                        memberLookupByName = new Dictionary<string, MemberInfo>(this.StringComparer),
                                                        memberLookupByCaption = new Dictionary<string, MemberInfo>(this.StringComparer)
                                                    };

            List<MemberInfo> members = new List<MemberInfo>();
                        
            var dim = ResolveDimension(conn, hierarchy, out var isMeasures);

            RequestConfiguration config = new RequestConfiguration();
            
            dynamic result = JsonRequest<object>(conn, $"/Metadata/member/{Uri.EscapeUriString(dim)}",config);
            
            foreach (dynamic m in result)
            {
                // A member with tag Revenue gets the name [{Revenue}] after bracketing and the
                // caption {Revenue}, while OriginalName keeps the real name for ResolveMember.
                MemberInfo memberInfo = new MemberInfo()
                {
                    Name = GetTag((string)m.memberTag),
                    OriginalName = m.memberName,
                    Caption = GetTag((string)m.memberTag)
                };

                // Measures without a tag fall back to their real name and caption, so they still
                // appear; untagged members of other dimensions are skipped below.
                if (isMeasures && string.IsNullOrEmpty(memberInfo.Name))
                {
                    memberInfo.Name = m.memberName;
                    memberInfo.Caption = m.memberCaption;
                }

                if (!string.IsNullOrEmpty(memberInfo.Name))
                {
                    memberInfo.Name = "[" + memberInfo.Name + "]";
                    memberInfo.Level = 1;
                    // Several members can share one tag; only the first is kept, and all get level
                    // 1, so the result is a flat list.
                    if (!hierarchyMembers.memberLookupByName.ContainsKey(memberInfo.Name))
                    {
                        hierarchyMembers.memberLookupByName.Add(memberInfo.Name, memberInfo);
                        members.Add(memberInfo);
                    }
                }
            }

            hierarchyMembers.members = members.ToArray();

            return hierarchyMembers;
        }

        internal override List<Dictionary<string, string>> RetrieveHierarchies(Connection conn)
        {
            // Keeps only hierarchies named DefaultHierarchyName, matching the single default
            // hierarchy that GetModelDimensions builds for each dimension.
            return base.RetrieveHierarchies(conn)
                .Where(h => h["HIERARCHY_NAME"] == DefaultHierarchyName)
                .ToList();
        }

        private List<Dictionary<string, string>> GetModelDimensions(Connection conn)
        {
            List<Dictionary<string, string>> retval = new List<Dictionary<string, string>>();
            var models = JsonRequest<ModelInfo[]>(conn, "Metadata/model");
            var filteredModels = models.Where(model => string.Equals(model.modelName, conn.Cube.Value, StringComparison.InvariantCultureIgnoreCase));
            foreach (var model in filteredModels)
            {
                if (model.dimensionInfo != null)
                {
                    foreach (var dimInfo in model.dimensionInfo)
                    {
                        Dictionary<string, string> dict = CreateMetadataDictionary();
                        var modelTag = GetTag(dimInfo.role);
                        dict["DIMENSION_NAME"] = dimInfo.dimensionName;
                        dict["DIMENSION_UNIQUE_NAME"] = $"[{modelTag}]";
                        dict["DIMENSION_CAPTION"] = modelTag;
                        dict["DEFAULT_HIERARCHY"] = dict["DIMENSION_UNIQUE_NAME"] + ".[DefaultHierarchy]";
                        // Dimensions that share a role produce the same tag; only the first is
                        // kept, so each tag resolves to one dimension name.
                        if (!retval.Any(retd => retd["DIMENSION_CAPTION"] == modelTag))
                            retval.Add(dict);
                    }
                }
            }
            return retval;
        }

        internal override List<Dictionary<string, string>> RetrieveCubes(Connection conn)
        {
            var cubes = base.RetrieveCubes(conn);
            List<Dictionary<string, string>> retval = new List<Dictionary<string, string>>();
            // Only the cube flagged ISDEFAULTCONSOL 1 is returned, with its caption replaced by
            // {ConsolDataModel}; if there is no such cube, the list is empty.
            var defaultCube = cubes.FirstOrDefault(m => m["ISDEFAULTCONSOL"] == "1");
            if (defaultCube != null)
            {
                defaultCube["CUBE_CAPTION"] = "{ConsolDataModel}";
                retval.Add(defaultCube);
            }

            return retval;
        }

        public override bool UseTags => true;

        internal override List<Dictionary<string, string>> RetrieveDimensions(Connection conn)
        {
            List<Dictionary<string, string>> ret = new List<Dictionary<string, string>>(); 
            var modelDimensions = GetModelDimensions(conn);
            var retDims = base.RetrieveDimensions(conn);
            foreach (var md in modelDimensions)
            {
                // Base dimensions are matched by caption against the real name, ignoring case.
                // Unmatched base dimensions are dropped, and the result follows the model's order,
                // with tag values overwriting the base names.
                var found = retDims.FirstOrDefault(findd => findd["DIMENSION_CAPTION"].ToLower() == md["DIMENSION_NAME"].ToLower());
                if (found != null)
                {
                    //Ensure we've got tags
                    found["DIMENSION_CAPTION"] = md["DIMENSION_CAPTION"];
                    found["DIMENSION_UNIQUE_NAME"] = md["DIMENSION_UNIQUE_NAME"];
                    found["DIMENSION_NAME"] = md["DIMENSION_NAME"];
                    found["DEFAULT_HIERARCHY"] = md["DEFAULT_HIERARCHY"];
                    ret.Add(found);
                }
            }
            return ret;
        }
    }
}
