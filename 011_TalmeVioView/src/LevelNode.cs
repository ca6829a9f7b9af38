/*
 * Represents a hierarchy level as a tree node. When LevelsShowMembers is on, its children are the
 * level's members, or the cube's measures if the level belongs to the measures hierarchy and
 * measures are not shown as a standard hierarchy. It also picks a numbered level image and reports
 * the member count that GetLargeChildCountCore returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View
{
    public class LevelNode : OlapNode
    {
        private LevelMetadata _metadata;
        private int _childCount;
        private OlapObjectImageType _image;

        public LevelNode(DataEngine dataEngine, Connection connection, LevelMetadata metadata, OlapNodeOptions options) : base(dataEngine, connection, options, null)
        {
            _metadata = metadata;
            UniqueName = metadata.UniqueName;
            Caption = metadata.Caption ?? metadata.UniqueName;
            _childCount = metadata.ChildCount;
            // A level with no Number gets the Level5 image.
            _image = GetImageForLevel(metadata.Number ?? 5);

            if (Options.LevelsShowMembers)
            {
                FlagForLazyLoading();
            }
        }

        public override OlapObjectType Type { get { return OlapObjectType.Level; } }

        public override OlapObjectImageType Image { get { return _image; } }

        /// <summary>
        /// 0 maps to the All image and 1 through 12 map to their numbered images; any other value,
        /// such as 15 or -1, falls through to Level12.
        /// </summary>
        public static OlapObjectImageType GetImageForLevel(int levelNumber)
        {
            switch (levelNumber)
            {
                case 0:
                    return OlapObjectImageType.LevelAll;
                case 1:
                    return OlapObjectImageType.Level1;
                case 2:
                    return OlapObjectImageType.Level2;
                case 3:
                    return OlapObjectImageType.Level3;
                case 4:
                    return OlapObjectImageType.Level4;
                case 5:
                    return OlapObjectImageType.Level5;
                case 6:
                    return OlapObjectImageType.Level6;
                case 7:
                    return OlapObjectImageType.Level7;
                case 8:
                    return OlapObjectImageType.Level8;
                case 9:
                    return OlapObjectImageType.Level9;
                case 10:
                    return OlapObjectImageType.Level10;
                case 11:
                    return OlapObjectImageType.Level11;
                case 12:
                    return OlapObjectImageType.Level12;
                default:
                    return OlapObjectImageType.Level12;
            }
        }

        protected override int GetLargeChildCountCore()
        {
            //if the backend provider doesn't support accurate member counts then stop at 1 to prevent a large query or overly-large dimension build anyway
            if (!DataEngine.GetProviderSupportsProp(Connection, "ACCURATE_LEVEL_MEMBER_COUNTS"))
                return 1;
            // This count comes from the metadata captured at construction and is not queried again
            // here.
            return _childCount;
        }


        protected override void AddChildNodes()
        {

            // With no ChildrenToRetrieve value every member of the level is loaded; with one, only
            // that many are read, starting at ChildrenToRetrieveStart.
            if (Options.LevelsShowMembers)
            {

                // On the measures hierarchy, measures replace members, and the method returns
                // early so no member query follows.
                if (DataEngine.GetCubeProp(Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") == _metadata.HierarchyUniqueName && !DataEngine.DisplayMeasuresAsStandardHierarchy(Connection))
                {
                    // Measures outside the visible measure groups are dropped before nodes are
                    // built. Alphabetical order compares captions in the current culture, ignoring
                    // case; otherwise the engine's order is kept.
                    var measures = DataEngine.GetMeasuresMetadata(Connection).Where(mea => IncludeMeasureGroup(mea.MeasureGroup)).Select(mea => new MeasureNode(DataEngine, Connection, mea, Options));
                    
                    //order measures here
                    if(Options.MeasureSortOrder == SortOrder.Alphabetical)
                        Nodes.AddRange(measures.OrderBy(node => node.Caption, StringComparer.CurrentCultureIgnoreCase));
                    else
                        Nodes.AddRange(measures);

                    return;
                }

                //only get X members
                if(ChildrenToRetrieve == null)
                    Nodes.AddRange(DataEngine.GetLevelMembersMetadata(Connection, UniqueName)
                        .Select(memMetadata => new MemberNode(DataEngine, Connection, memMetadata, Options, null)).ToArray());
                else
                    Nodes.AddRange(DataEngine.GetLevelMembersMetadata(Connection, UniqueName, ChildrenToRetrieve.Value, ChildrenToRetrieveStart)
                        .Select(memMetadata => new MemberNode(DataEngine, Connection, memMetadata, Options, null)).ToArray());
            }
        }

        /// <summary>
        /// A null or empty VisibleMeasureGroups means every group is shown; otherwise the name must
        /// match exactly, so with {"Sales"} a measure in "sales" is left out.
        /// </summary>
        private bool IncludeMeasureGroup(string mg)
        {
            return Options.VisibleMeasureGroups == null || Options.VisibleMeasureGroups.Length == 0 ||
                Options.VisibleMeasureGroups.Contains(mg);
        }

        public override bool AllowDrag { get { return true; } }
    }
}
