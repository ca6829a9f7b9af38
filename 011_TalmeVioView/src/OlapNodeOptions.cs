using System;
using TalmeVio.Data;
using TalmeVio.Resources;

namespace TalmeVio.View
{
    public class OlapNodeOptions
    {
        public OlapNodeOptions(int langID)
        {
            // Fixed for the tree's lifetime; captions such as the KPI root use it.
            LangID = langID;

            //defaults
            HighlightDefaultSelections = true;
            DimensionsShowHierarchies = true;
            DimensionDisplayStyle = DimensionDisplayStyle.DimensionFolderHierarchy;
            SortOrder = SortOrder.CubeDefined;
            ShowKpis = true;
            MeasureGroupsShowChildren = true;
            DisplayFoldersShowChildren = true;
            ShowNamedSetsInUnusedAxis = false;
            ShowMeasureGroups = true;

            MeasureSortOrder = SortOrder.CubeDefined;
            MeasuresShowAggregateColumns = false;

            // Int32.MaxValue means no limit on child count.
            MaxChildNodes = Int32.MaxValue;
        }


        //stuff that shouldn't change over the entire lifetime of the tree
        public int LangID { get; private set; }

        //standard tree options
        public bool HighlightDefaultSelections { get; set; }    //should the default selection (measures or AXIS_0) be bolded
        public bool DimensionsShowHierarchies { get; set; }     //should dimensions show their hierarchies
        public bool HierarchiesShowLevels { get; set; }         //should hierarchies show their levels
        public bool HierarchiesShowMembers { get; set; }        //should hierarchies show their members
        public bool HierarchiesShowNamedSets { get; set; }      //should hierarchies show their named sets
        public bool HierarchiesShowSlicers { get; set; }        //should hierarchies show their slicers
        public bool LevelsShowMembers { get; set; }             //should levels show their members
        public int? MaxMemberLevel { get; set; }                 //if they're showing members, down to what level
        public int MaxChildNodes { get; set; }                    //should nodes show all children or limit by some count
        public DimensionDisplayStyle DimensionDisplayStyle { get; set; }
        public SortOrder SortOrder { get; set; }
        public bool ShowKpis { get; set; }        
        public bool MeasureGroupsShowChildren { get; set; }
        public bool DisplayFoldersShowChildren { get; set; }
        public string[] VisibleMeasureGroups { get; set; }        
        public string Filter { get; set; }
        /// <summary>
        /// If this is false, then when a selection is made in the ORIGINATING axis (in many cases axis 0), then the measures will be put as rows/columns
        /// </summary>
        public bool ShowNamedSetsInUnusedAxis { get; set; }
        public bool ShowMeasureGroups { get; set; }
        public bool ShowSetsInFolders { get; set; }
        public SortOrder MeasureSortOrder { get; set; }
        public bool MeasuresShowAggregateColumns { get; set; }
    }
}
