using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.ViewModel.ViewModels;
using static TalmeVio.Model.Grid;
using TalmeVio.Repository;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        /// <summary>
        /// Summary: When the Paste Members is clicked the json contains
        /// the memberUniqueNames currently in the paster.
        /// Eg: ["[Dim1].[Member One]","[Dim1].[Member Two]"]
        /// Returns: This returns a selection of members found in the json, and the entries that could not be matched.
        /// Eg of selections: 
        /// Eg -MemberComponents = INFO({[Dim1].[Member One], [Dim1].[Member Two]}, LEVEL_CAPTION)
        /// Eg -MemberComponents = INFO({[Dim1].[Member One], [Dim1].[Member Two]}, LEVEL_UNIQUE_NAME)
        /// Eg -MemberComponents = DESCENDANTS({[Dim1].[Member One],[Dim1].[Member Two]})
        /// Eg -MemberComponents = {[Dim1].[Member One] : [Dim1].[Member Two]}
        /// Member selections can also be groups.
        /// Eg - MemberComponents = [Dim1].[Member Three]
        /// </summary>
        private string GetMemberSelectionsFromPaste(Dictionary<string, string> query, string json )
        {
            List<MemberSelection> memberSelections = new List<MemberSelection>();
            List<string> unmatchedMembers = new List<string>();
            dynamic jMembers = JsonConvert.DeserializeObject(json);
            var connection = Hierarchy.Connection;
            var hierUn = query["hierarchy"];
            // Each array element is cast to string, and null or empty entries are skipped. The
            // output keeps the order of the pasted entries.
            foreach(string s in jMembers)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    // Resolution runs in two stages. The entry is first treated as a unique name.
                    // If that throws, it is looked up by caption or key. Only an exception in the
                    // second stage puts the entry in the unmatched list.
                    try
                    {
                        // Ref. DATA-3460 added fix for adhoc members
                        string memberuName = DataEngine.FixLevelName(connection, s, hierUn);

                        // An empty result, or one equal to the hierarchy itself, adds no
                        // selection.
                        if (!String.IsNullOrEmpty(memberuName) && memberuName != hierUn)
                        {
                            MemberSelection memberSel = new MemberSelection(DataEngine.InitLevel(connection, memberuName));
                            memberSelections.Add(memberSel);
                        }
                    }
                    catch 
                    {
                        try
                        {
                            string memberuName = DataEngine.GetAccessor(connection).GetMemberUniqueNameFromCaptionOrKey(connection, hierUn, s);

                            // The lookup resolves a pasted caption or key, such as "Member One",
                            // to a unique name within the hierarchy in query["hierarchy"].
                            if(DataEngine.TryInitMember(connection, memberuName, out TalmeVio.Data.ReportDefinition.Member member))
                            {
                                MemberSelection memberSel = new MemberSelection(member);
                                memberSelections.Add(memberSel);
                            }
                        }
                        catch
                        {
                            unmatchedMembers.Add(s);
                        }
                    }
                }
            }

            // query must contain "displayProperty", or a KeyNotFoundException is thrown after all
            // the entries have been resolved.
            return JsonConvert.SerializeObject(new { memberSelections = GetMemberSelectionsJson(memberSelections, connection, query["displayProperty"]), unmatchedMembers = unmatchedMembers });

        }

        /// <summary>
        /// Recursive method to find ancestors a member.
        /// Also tries to expand the properties, for reasons shown when expanding the
        /// properties we need to make sure some properties are expanded and then we need to find
        /// the index after the load.
        /// </summary>
        /// <param name="unIdentfier">Unique name to find</param>
        /// <param name="showLevels">To show levels</param>
        /// <param name="searchBelow">If the search is beneath this unique name, optional</param>
        private List<OlapNodeViewModel> FindMemberAncestorNodes(string unIdentfier, bool showLevels, List<string> searchBelow = null)
        {
            // cycle up parents
            List<string> strAncestors = new List<String>();
            string strHier = DataEngine.GetMemberProp(Hierarchy.Connection, unIdentfier, "HIERARCHY_UNIQUE_NAME");
            string strParent = DataEngine.GetMemberProp(Hierarchy.Connection, unIdentfier, "PARENT_UNIQUE_NAME");

            // A member already in searchBelow gathers no ancestors, so the path starts at the
            // member itself.
            if (searchBelow != null && searchBelow.Contains(unIdentfier))
            {
                // skip
            }
            else if (string.IsNullOrEmpty(strParent))
            {
                // is at the top of the member hierarchy
                // are we in teh measures hierarchy
                if (strHier == DataEngine.GetCubeProp(Hierarchy.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") && !showLevels)
                {
                    try
                    {
                        // get the measures display folder
                        string displayFolder = DataEngine.GetMeasureProp(Hierarchy.Connection, unIdentfier, "MEASURE_DISPLAY_FOLDER");
                        if (!string.IsNullOrEmpty(displayFolder))
                        {
                            // Insert(0) puts the display folder above the measure. The measure
                            // group is inserted at 0 afterwards, so the order is group, folder,
                            // measure.
                            strAncestors.Insert(0, displayFolder);
                        }
                    }
                    catch
                    {
                        dhl.Logger.Verbose("FindMemberAncestorNodes couldn't get DisplayFolder property for measure: " + unIdentfier);
                    }
                    try
                    {
                        // get the measure group, incase we are displaying measure group
                        if (Hierarchy.MemberSelections.TreeView.Options.ShowMeasureGroups)
                        {
                            string measuregroup = DataEngine.GetMeasureProp(Hierarchy.Connection, unIdentfier, "MEASUREGROUP_NAME");
                            if (!string.IsNullOrEmpty(measuregroup))
                            {
                                strAncestors.Insert(0, measuregroup);
                            }
                        }
                    }
                    catch
                    {
                        dhl.Logger.Verbose("FindMemberAncestorNodes couldn't get MeasureGroup property for measure: " + unIdentfier);
                    }
                }
            }
            else
            {
                // loop around this member, bulding up the ancestor list, unless we are in list of known in search below nodes
                while (!string.IsNullOrEmpty(strParent))
                {
                    // find parent
                    strAncestors.Insert(0, strParent);

                    // stop once we reach a known search below node
                    if (searchBelow != null && searchBelow.Contains(strParent))
                        break;

                    // look at the next parent
                    strParent = DataEngine.GetMemberProp(Hierarchy.Connection, strParent, "PARENT_UNIQUE_NAME");
                }
            }
            // now search down tree, starting with hierarhy, looking up the tree back down it
            strAncestors.Add(unIdentfier);

            List<OlapNodeViewModel> orderedAncestors = new List<OlapNodeViewModel>();

            OlapNodeViewModel node = null;
            int nPos = 1;

            // nPos is the index in strAncestors of the next child to match. Without levels,
            // strAncestors[0] is matched among the root children, so the descent resumes at 1.
            // With levels, the root is the level node, and strAncestors[0] must be found among its
            // children, so nPos is 0.
            if (showLevels)
            {
                // We know the 1st part is a level
                string strLevel = DataEngine.GetMemberProp(Hierarchy.Connection, strAncestors.First(), "LEVEL_UNIQUE_NAME");
                OlapNodeViewModel levelNode = Hierarchy.MemberSelections.TreeView.Children.FirstOrDefault(n => n.UniqueName == strLevel);

                if(levelNode != null)
                {
                    node = levelNode;
                    nPos = 0;
                }
            }
            else
            {
                node = Hierarchy.MemberSelections.TreeView.Children.FirstOrDefault(n => n.UniqueName == strAncestors.First());
            }

            // No matching root node means no path, and an empty list is returned.
            if(node == null)
            {
                dhl.Logger.Verbose("HierarchyVueController FindMemberAncestorNodes didn't find the node with uniquename: " + strAncestors.First());
                return orderedAncestors;
            }

            // store down the tree, adding to the top of list, for the first node
            bool finished = false;
            while (node != null && !finished)
            {
                // Add the node
                orderedAncestors.Add(node);

                // If this is the node we are looking for.
                if (node.UniqueName == unIdentfier)
                {
                    // We have found the node we were searching for, break out the loop
                    finished = true;
                    break;
                }

                // must load the node.
                node.LoadChildren();

                if (nPos > strAncestors.Count)
                {
                    node = null;
                }
                else
                {
                    // Children are searched only after LoadChildren has populated them. If no
                    // child matches, node becomes null and the loop ends with a partial path.
                    node = node.Children.OfType<OlapNodeViewModel>()
                                        .FirstOrDefault(n => n.UniqueName == strAncestors[nPos]);
                }

                nPos++;
            }

            return orderedAncestors;

        }

        /// <summary>
        /// Handling for GetMemberUniqueName
        /// </summary>
        private string FindMemberInTree(Dictionary<string, string> query)
        {
            // With no uniqueName the result serializes as {}. A missing "uniqueName" key throws
            // KeyNotFoundException.
            dynamic jsonMemberNodes = new { };
            string uniqueName = query[nameof(uniqueName)];

            if (!string.IsNullOrEmpty(uniqueName))
            {
                List<OlapNodeViewModel> orderedAncestors = FindMemberAncestorNodes(uniqueName, dhl.Settings.ShowLevelsInMemberTree);
                // path holds the Guids of the nodes reached, from the root downwards. nodes is
                // built from the last one.
                jsonMemberNodes = new { nodes = CreateJsonNode(dhl.DataEngine, Hierarchy.Connection, orderedAncestors.Last(), null), path = orderedAncestors.Select(node => node.Guid.ToString()) };
            }

            return JsonConvert.SerializeObject(jsonMemberNodes);
        }

        private string ClearConnectionCache(Dictionary<string, string> query)
        {
            DataEngine.ClearCache(Hierarchy.Connection);
            // The reply is the JSON string "ok", quotes included.
            return JsonConvert.SerializeObject("ok");
        }

        protected virtual string GetNamedRanges()
        {
            List<string> ipmNames = new List<string>();
            Workbook wb = _ctrl.GetWorkbook(null);
            if (wb != null)
            {
                // Only visible names with a valid range are listed. Names without '!' come first,
                // then sheet-scoped names such as "Sheet1!Total". Each group is alphabetical, and
                // duplicate names appear once.
                ipmNames.AddRange(wb.GetAllNames()
                                    .Where(n => n.Visible && (n.RefersToRange?.IsValid ?? false))
                                    .OrderBy(n => n.Name.Contains('!') ? 1 : 0)
                                    .ThenBy(n => n.Name)
                                    .Select(n => n.Name)
                                    .Distinct()
                                 );
            }
            return JsonConvert.SerializeObject(ipmNames);
        }

        protected virtual string GetHierarchyMemberProperties(Dictionary<string, string> query)
        {
            List<dynamic> memProps = new List<dynamic>();

            // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding spaces.
            // Anything else throws FormatException. The flag is set before MemberPropertiesView is
            // read below.
            Hierarchy.MemberProperties.ShowSystemProperties = Boolean.Parse(query["showSystemProperties"]);

            foreach (MemberPropertiesListViewModel.MemberPropertyViewModel member in Hierarchy.MemberProperties.MemberPropertiesView)
            {
                memProps.Add(GetMemberPropertyJson(member, Hierarchy.Hierarchy.UniqueName));
            }

            var memberPropertyObj = new
            {
                displayHierPropColumns = false,
                memberPropertyDisplayStyle = Grid?.MemberPropertyDisplayStyle ?? default(MemberPropertyDisplayStyles),
                memberPropertyInSeperateCell = Grid?.MemberPropertyInSeperateCell ?? false,
                memberProps = memProps

            };

            return JsonConvert.SerializeObject(memberPropertyObj);
        }

        public object GetMemberPropertyJson(MemberPropertiesListViewModel.MemberPropertyViewModel item, string hierUn)
        {
            // The level unique name and the property name are joined with '_'. For example,
            // "[Dim1].[Level1]" and "Colour" give "[Dim1].[Level1]_Colour".
            string propUn = string.Format("{0}_{1}", item.LevelUniqueName, item.Name);
            return new
            {
                uniqueName = propUn,
                name = item.Name,
                caption = item.Caption,
                levelUniqueName = item.LevelUniqueName,
                levelCaption = item.LevelCaption,
                isSystemProperty = item.IsSystemProperty,
                selected = item.IsSelected,
                ordinal = item.Ordinal,
                metaData = item.MetaData,
                //we want the hierarchy properties to appear on the top of prop list
                levelNumber = item.LevelUniqueName == hierUn ? -1 : item.LevelNumber,
                levelsUniqueNames = item.LevelsUniqueNames
            };
        }

        private string GetMemberPropertyDef(Dictionary<string, string> query)
        {
            // A missing "prop" key is treated like an empty one: it is logged, and a JSON empty
            // string is returned.
            string uniqueName = query.ContainsKey("prop") ? query["prop"] : null;

            if (!string.IsNullOrEmpty(uniqueName))
            {
                // A null view compares as false here, so it falls through to the not-found path.
                if (Hierarchy.MemberProperties.MemberPropertiesView?.Count > 0)
                {
                    // The match is on the property Name, not on the combined uniqueName sent by
                    // GetMemberPropertyJson. The first property with that name wins.
                    var item = Hierarchy.MemberProperties.MemberPropertiesView.Cast<MemberPropertiesListViewModel.MemberPropertyViewModel>().FirstOrDefault(prop => prop.Name == uniqueName);

                    if (item != null)
                        return JsonConvert.SerializeObject(GetMemberPropertyJson(item, Hierarchy.Hierarchy.UniqueName));
                }
            }
            dhl.Logger.Verbose("GetMemberPropertyDef didn't find the property with uniquename: " + uniqueName);

            return JsonConvert.SerializeObject("");
        }
    }
}
