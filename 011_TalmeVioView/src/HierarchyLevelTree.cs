/*
 * A tree that lists only the levels of one hierarchy as its top nodes, with member display turned
 * off so the levels are not flagged to expand.
 */
using System.Collections.Generic;
using TalmeVio.Data;

namespace TalmeVio.View
{
    public class HierarchyLevelTree : OlapTree
    {
        private string _hierarchyUniqueName;

        public HierarchyLevelTree(int langID) : base(langID)
        {
            Options.LevelsShowMembers = false;
            Options.HierarchiesShowLevels = true;
        }

        /// <summary>
        /// Must be called before the top-level nodes are inserted, because insertion reads all
        /// three of these values.
        /// </summary>
        public void SetOlapContext(DataEngine dataEngine, Connection connection, string hierarchyUniqueName)
        {
            DataEngine = dataEngine;
            Connection = connection;
            _hierarchyUniqueName = hierarchyUniqueName;
        }

        protected override void InsertTopLevelNodes()
        {
            Nodes.AddRange(HierarchyNode.GetHierarchyLevelsNodes(DataEngine, Connection, _hierarchyUniqueName, Options));
        }
    }
}
