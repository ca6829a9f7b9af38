using System;
using System.Collections.Generic;

namespace TalmeVio.Model
{
    /// <summary>	Interface for range driven object. </summary>
    public interface IRangeDrivenObject : IGuidObject
    {
        /// <summary>	Range objects are used to refresh the contents on change. </summary>
        List<Range> GetDrivingRanges();

        /// <summary>	true if refresh on driving cell change, false if not. </summary>
        bool RefreshOnDrivingCellChange { get; }
    }
}
