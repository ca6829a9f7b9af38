/*
 * A plain holder for a list and an array of integers, with no logic of its own.
 */
using System.Collections.Generic;
using TalmeVio;
using TalmeVio.Data;

namespace TalmeVio.Model
{
    public class CompactLayoutInformation
    {
            public List<int> MemberToWriteByTuple { get; set; }
            public int[] LowestLevelByHierarchy { get; set; }
    }
}
