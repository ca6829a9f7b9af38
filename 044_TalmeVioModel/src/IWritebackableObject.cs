/*
 * Writeback state: connection, options, offline writes and the last submit info.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Data;

namespace TalmeVio.Model
{
    public interface IWritebackableObject
    {
        Connection Connection { get; }
        /// <summary>
        /// Qualified to avoid a clash with System.ValueTuple from using System.
        /// </summary>
        List<TalmeVio.Data.ValueTuple> OfflineWrites { get; }
        WritebackOptions WritebackOptions { get; }
        WritebackSubmitInfo LastSubmit { get; set; }
    }
}
