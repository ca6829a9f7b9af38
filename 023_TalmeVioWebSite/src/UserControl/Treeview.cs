/*
 * Fills an HTML list parent with li nodes for dimension members, tabular values or key-value
 * trees. Each Add method has an overload that takes a DimensionSlicer, reads the members and
 * settings from it and forwards them to the explicit overload. Member and value nodes that can
 * expand get class hasChildren and a placeholder "Loading..." list, so their children are filled
 * in later. AddTreeNodes instead builds the whole subtree at once. Start and count page the
 * top-level list, and every caption goes through GetNodeSpanInnerHtml, which HTML-encodes it.
 */
using System.Collections.Generic;
using System.Linq;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web;
using System.Globalization;
using TalmeVio.Collections;

using Connection = TalmeVio.Data.Connection;
using Controls = TalmeVio.Web.Site.UserControl;
using DataEngine = TalmeVio.Data.DataEngine;
using DataTypeConversion = TalmeVio.Data.DataTypeConversion;
using DataTypes = TalmeVio.Data.DataTypes;
using HierarchyColumn = TalmeVio.Data.TabularDefinition.HierarchyColumn;
using KeyValueTreeNode = TalmeVio.View.KeyValueTreeNode;
using Column = TalmeVio.Data.Properties.Column;
using MemberDisplay = TalmeVio.Data.Access.MemberDisplay;
using MemberDisplayInfo = TalmeVio.Data.Access.MemberDisplayInfo;
using MemberInfo = TalmeVio.Data.MemberInfo;
using TabularReport = TalmeVio.Data.TabularDefinition.TabularReport;
using DimensionSliceBuilder = TalmeVio.View.DimensionSlice.DimensionSliceBuilder;

namespace TalmeVio.Web.Site.UserControl
{
    public class Treeview
    {
        public static void AddMemberNodes(DataEngine de, HtmlGenericControl parent, string imageTagTemplate, TalmeVio.Web.Mvc.Model.DimensionSlicer slicer, int? start = null, int? count = null)
        {
            // Children are marked as loadable past the last hierarchy level only when the slicer's
            // layout is LoadOnDemand.
            AddMemberNodes(de, slicer.Report.Connection, parent, slicer.RetrievedMembers, imageTagTemplate, slicer.RestrictLevels, slicer.RestrictLevelNumber, slicer.HierarchyLevelCount, start, count, slicer.TreeTableLayout == TalmeVio.Model.DimensionSlicer.TreeTableLayouts.LoadOnDemand);
        }

        public static void AddMemberNodes(DataEngine de, Connection conn, HtmlGenericControl parent, List<MemberInfo> members, string imageTagTemplate,
            bool restrictLevels, int restrictLevelNumber, int hierarchyLevelCount, int? start = null, int? count = null, bool onDemandChildren = false)
        {
            // The template is a format string whose {0} takes the image file name; members that
            // are MDX sets get the set icon instead.
            string DefaultImageTag = string.Format(imageTagTemplate, "Member.gif");
            string setImageTag = string.Format(imageTagTemplate, "Set.png");

            string CompositeTable = null, CompositeColumn = null;

            // Start defaults to 0 and count to the list length, so when neither is given the whole
            // list is passed to Segment.
            foreach (var member in members.Segment(start ?? 0, count ?? members.Count))
            {
                bool isMdxSet = de.IsMdxColonSet(conn, member.UniqueName, out CompositeTable, out CompositeColumn);

                var imageTag = isMdxSet ? setImageTag : DefaultImageTag;
                string spanClass = "treeitemtext";

                // Disabled members are still listed; only their span gets the extra
                // treeitemdisabled class.
                if (!DimensionSliceBuilder.IsEnabled(member))
                {
                    spanClass += " treeitemdisabled";
                }

                HtmlGenericControl memberNode = new HtmlGenericControl("li");
                memberNode.Attributes["id"] = member.UniqueName;
                // The image tag is inserted as given, and the caption is HTML-encoded.
                memberNode.InnerHtml = "<span class='" + spanClass + "'>" + GetNodeSpanInnerHtml(imageTag, member.Caption) + "</span>";

                // A node is expandable only if all three tests pass. Example: with
                // hierarchyLevelCount 3 and no on-demand loading, a level-2 member is a leaf. With
                // restrictLevels set and restrictLevelNumber 1, only level-0 members can expand.
                // In every case the member must carry the HasChildren flag and must not be a set.
                if (member.LevelNumber < (hierarchyLevelCount - 1) || onDemandChildren)
                {
                    if (!restrictLevels || member.LevelNumber < restrictLevelNumber)
                    {
                        if (MemberDisplay.IsFlagSet(member.DisplayInfo, MemberDisplayInfo.HasChildren) && !isMdxSet)
                        {
                            memberNode.Attributes["class"] = "hasChildren";
                            // Placeholder child list, shown until the real children replace it.
                            memberNode.InnerHtml += "<ul><li>Loading...</li></ul>";
                        }
                    }
                }

                parent.Controls.Add(memberNode);
            }
        }

        public static void AddValueNodes(DataEngine de, HtmlGenericControl parent, string imageTagTemplate, TalmeVio.Web.Mvc.Model.DimensionSlicer slicer, int? start = null, int? count = null)
        {
            AddValueNodes(de, (TabularReport)slicer.Query, parent, slicer.RetrievedNodes, imageTagTemplate, start, count);
        }

        public static void AddValueNodes(DataEngine de, TabularReport rep, HtmlGenericControl parent, List<KeyValueTreeNode> members, string imageTagTemplate, int? start = null, int? count = null)
        {
            string DefaultImageTag = string.Format(imageTagTemplate, "Member.gif");

            Connection conn = rep.Connection;
            // Expects the report's first select column to be a HierarchyColumn; any other type
            // makes this cast throw.
            HierarchyColumn hierarchy = (HierarchyColumn)rep.SelectColumns[0];

            string cubeName = hierarchy.TableName;
            de.GetTableProp(conn, cubeName, "XL3_TABLE_QUERY_NAME");
            // With no drill levels, the column comes from the hierarchy level numbered 0 (First
            // throws if there is none). Otherwise it is the column of the first drill level.
            string levCol = hierarchy.DrillLevels.Count == 0 ? de.GetTableHierarchyLevels(conn, cubeName, hierarchy.HierarchyName).First(l => int.Parse(l["XL3_TABLEHIERLVL_NUMBER"]) == 0)["XL3_TABLEHIERLVL_COLUMN"] : hierarchy.DrillLevels[0].Column.ColumnName;

            // The column's data type is used below to format each value with the invariant
            // culture.
            DataTypes dataType = Column.GetDataType(de.GetTableColumn(conn, cubeName, levCol));
            // Reused across the loop; the single levCol key is overwritten on each pass, so each
            // filter holds only the current member's value.
            var AndFilter = new Dictionary<string, object>();

            foreach (var member in members.Segment(start ?? 0, count ?? members.Count))
            {
                string ID, nodeVal;
                bool HasChildren;

                // The all-items entry keeps a fixed id, uses its caption as the value and never
                // expands.
                if (member.Value as string == "XL3_ALL_ITEM")
                {
                    ID = "XL3_ALL_ITEM";
                    nodeVal = member.Caption;
                    HasChildren = false;
                }
                else
                {
                    AndFilter[levCol] = member.Value;
                    // The node id is a DAX filter built for this single column value.
                    ID = de.CreateDaxColonFilter(conn, cubeName, de.GenerateDaxFilter(conn, cubeName, AndFilter));
                    nodeVal = DataTypeConversion.ToString(CultureInfo.InvariantCulture, member.Value, dataType, null);
                    HasChildren = true;
                }

                HtmlGenericControl memberNode = new HtmlGenericControl("li");
                memberNode.Attributes["id"] = ID;
                memberNode.Attributes["col"] = levCol;
                memberNode.Attributes["val"] = nodeVal;

                memberNode.InnerHtml = "<span>" + GetNodeSpanInnerHtml(DefaultImageTag, member.Caption) + "</span>";

                // Expands only when a drill level exists below the first; with exactly one drill
                // level every value node is a leaf.
                if (HasChildren && hierarchy.DrillLevels.Count > 1)
                {
                    memberNode.Attributes["class"] = "hasChildren";
                    memberNode.InnerHtml += "<ul><li>Loading...</li></ul>";
                }

                parent.Controls.Add(memberNode);
            }
        }

        public static void AddTreeNodes(TalmeVio.Web.Mvc.Model.DimensionSlicer slicer, HtmlGenericControl parent, string imageTag, int? start = null, int? count = null)
        {
            AddTreeNodes(slicer.RetrievedNodes, parent, imageTag, start, count);
        }

        /// <summary>
        /// Recurses through child nodes. Start and count apply only to the top level; child lists
        /// are rendered whole.
        /// </summary>
        public static void AddTreeNodes(List<KeyValueTreeNode> nodes, HtmlGenericControl parent, string imageTag, int? start = null, int? count = null)
        {
            foreach (var keyValueTreeNode in nodes.Segment(start ?? 0, count ?? nodes.Count))
            {
                var nodeElem = new HtmlGenericControl("li")
                {
                    Attributes = { ["id"] = keyValueTreeNode.Value != null ? keyValueTreeNode.Value.ToString() : null }
                };

                var nodeSpan = new HtmlGenericControl("span")
                {
                    InnerHtml = GetNodeSpanInnerHtml(imageTag, keyValueTreeNode.Caption)
                };

                nodeElem.Controls.Add(nodeSpan);

                // Children are built fully and recursively here, with no placeholder.
                if (keyValueTreeNode.HasChildren)
                {
                    var ul = new HtmlGenericControl("ul");
                    nodeElem.Controls.Add(ul);
                    AddTreeNodes(keyValueTreeNode.ChildNodes, ul, imageTag);
                }

                parent.Controls.Add(nodeElem);
            }
        }

        public static void AddMoreNode(HtmlGenericControl parent)
        {
            // Only marks the parent with a morenode attribute; no node is added.
            parent.Attributes["morenode"] = "1";
        }

        static string GetNodeSpanInnerHtml(string img, string caption)
        {
            // The image markup is prepended unencoded, and only the caption is encoded.
            return img + HttpUtility.HtmlEncode(caption);
        }
    }
}
