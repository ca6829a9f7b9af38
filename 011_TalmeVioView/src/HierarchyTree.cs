/*
 * A tree rooted at one hierarchy, set up by default to show its members, level members and named
 * sets, but not its levels or slicers. SetOlapContext stores the engine, connection, hierarchy and
 * workbook that InsertTopLevelNodes reads later, so it must be called first. The measures
 * hierarchy is handled separately: it lists measures through MeasuresDimensionNode unless the
 * engine displays measures as a standard hierarchy.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public class HierarchyTree : OlapTree
    {
        public HierarchyTree(int langID) : base(langID)
        {
            Options.HierarchiesShowMembers = true;
            Options.LevelsShowMembers = true;
            Options.HierarchiesShowNamedSets = true;
            Options.HierarchiesShowSlicers = false;
        }


        public string Hierarchy { get; set; }

        public Workbook Workbook { get; set; }


        /// <summary>
        /// The shorter overloads pass null for the visible measure groups and for the workbook.
        /// </summary>
        public void SetOlapContext(DataEngine dataEngine, Connection connection, IUserSettings settings, string hierarchyUniqueName)
        {
            SetOlapContext(dataEngine, connection, settings, hierarchyUniqueName, null);
        }


        public void SetOlapContext(DataEngine dataEngine, Connection connection, IUserSettings settings, string hierarchyUniqueName, string[] visibleMeasureGroups)
        {
            SetOlapContext(dataEngine, connection, settings, hierarchyUniqueName, visibleMeasureGroups, null);
        }

        public void SetOlapContext(DataEngine dataEngine, Connection connection, IUserSettings settings, string hierarchyUniqueName, string[] visibleMeasureGroups, Workbook workbook)
        {
            DataEngine = dataEngine;
            Connection = connection;
            Workbook = workbook;
            Hierarchy = hierarchyUniqueName;
            Options.VisibleMeasureGroups = visibleMeasureGroups;
            // With null settings the values are still stored, but OnOptionsUpdated is not raised.
            if(settings != null)
            {
                Options.MeasuresShowAggregateColumns = settings.MeasuresShowAggregateColumns;
                OnOptionsUpdated(Options);
            }
        }

        public void SetVisibleMeasureGroups(string[] visibleMeasureGroups)
        {
            Options.VisibleMeasureGroups = visibleMeasureGroups;
            OnOptionsUpdated(Options);
        }

        protected override void InsertTopLevelNodes()
        {
            if (Options.HierarchiesShowLevels)
            {
                Nodes.AddRange(HierarchyNode.GetHierarchyLevelsNodes(DataEngine, Connection, Hierarchy, Options));
            }

            if (Options.HierarchiesShowMembers)
            {
                // A null hierarchy returns at once, so named sets and slicers are skipped as well
                // as members.
                if (Hierarchy == null)
                {
                    return;
                }

                if (Hierarchy == DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") && !DataEngine.DisplayMeasuresAsStandardHierarchy(Connection))
                    Nodes.AddRange(MeasuresDimensionNode.GetChildNodes(DataEngine, Connection, null, Options));
                else
                    Nodes.AddRange(HierarchyNode.GetHierarchyMembersNodes(DataEngine, Connection, Hierarchy, Options));
            }

            if (Options.HierarchiesShowNamedSets)
            {
                Nodes.AddRange(HierarchyNode.GetHierarchyNamedSetRootNode(DataEngine, Connection, Hierarchy, Options));
            }

            // Slicers need both this option, which the constructor turns off, and a workbook,
            // which only the last SetOlapContext overload supplies.
            if (Options.HierarchiesShowSlicers && Workbook != null)
            {
                Nodes.AddRange(HierarchyNode.GetHierarchySlicersRootNode(DataEngine, Workbook, Connection, Hierarchy, Options));
            }
        }
    }
}
