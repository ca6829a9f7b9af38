/*
 * Collects the members of axis 0 from a query read as string dictionaries, one per member, each
 * built by the supplied factory. Each dictionary gets the unique name, caption, level number and a
 * children flag, plus extra properties named by AdditionalProperties and matched by position.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
    public class MemberMetadataReader : QueryReaderHandler
    {
        private Func<Dictionary<string, string>> _createMetadataDictionary;

        public MemberProperty[] AdditionalProperties { get; set; }
        public List<Dictionary<string, string>> Members { get; private set; }

        public MemberMetadataReader(Func<Dictionary<string, string>> createMetadataDictionary)
        {
            _createMetadataDictionary = createMetadataDictionary;
            Members = new List<Dictionary<string, string>>();
        }

        public override bool ReadAxesInfo
        {
            get
            {
                return true;
            }
        }

        public override bool ReadAxes
        {
            get
            {
                return true;
            }
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // Members on every other axis are ignored.
            if (Axis != 0)
                return;

            var map = _createMetadataDictionary();
            map["MEMBER_UNIQUE_NAME"] = UniqueName;
            map["MEMBER_CAPTION"] = Caption;
            map["LEVEL_NUMBER"] = LevelNumber.ToString();
            // Only the HasChildren flag is encoded here, as "100" or "0", not a real child count.
            map["CHILDREN_CARDINALITY"] = MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.HasChildren) ? "100" : "0";
            if (Properties != null && AdditionalProperties != null)
            {
                int i = 0;
                // Properties are matched to AdditionalProperties by position; e.g. with 3
                // properties and 2 names, the third value is dropped. A name equal to a standard
                // key overwrites that entry.
                foreach (var item in Properties)
                {
                    if (i < AdditionalProperties.Length)
                    {
                        map[AdditionalProperties[i].Name] = item.Value;
                    }
                    ++i;
                }
            }
            Members.Add(map);

        }
    }

}
