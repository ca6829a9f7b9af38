/*
 * Groups a dimension's member entries under the dimension id as key and adds the dimension name
 * and the selected member; enumerating the group runs straight through the sequence given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Persistence
{
    public class PageConnectionGroup : Grouping<long, (long DimensionId, bool IsPlaceholder, int? OrdinalPosition, long? MemberId)>
    {
        public PageConnectionGroup(long dimensionId, string dimensionName, long selectedMemberId, string selectedMemberName, IEnumerable<(long DimensionId, bool IsPlaceholder, int? OrdinalPosition, long? MemberId)> memberInfo) : base(dimensionId, memberInfo)
        {
            DimensionName = dimensionName;
            SelectedMemberId = selectedMemberId;
            SelectedMemberName = selectedMemberName;
        }

        public virtual string DimensionName { get; set; }
        public virtual long SelectedMemberId { get; set; }
        public virtual string SelectedMemberName { get; set; }

        public virtual bool IsComplete { get => false; }

        public override string ToString()
        {
            // Count enumerates the member entries, so a key of 12 with three entries gives
            // PageDimData:12 (3).
            return $"PageDimData:{Key} ({this.Count()})";
        }
    }
}
