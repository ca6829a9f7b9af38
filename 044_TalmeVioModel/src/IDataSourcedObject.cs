/*
 * Exposes an object's data source settings: a DataSourceType beside separate slots for a table
 * query, a report and a sheet range, plus child data-sourced objects and client sets.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    public interface IDataSourcedObject
    {
        /// <summary>Returns the data source(s) to use for this object</summary>
        /// <returns>The data source(s) to use</returns>
        DataSourceTypes DataSourceType { get; set; }
        ITableQuery Query { get; set; }
        Data.ReportDefinition.Report Report { get; set; }
        Range DataRange { get; set; }
        /// <summary>
        /// These two flags govern how DataRange is read.
        /// </summary>
        bool DataRangeHasHeaders { get; set; }
        bool DataRangeReadHiddenCells { get; set; }
        IEnumerable<IDataSourcedObject> ChildDataSourcedObjects { get; }

        DataModel.ClientSetCollection ClientSets { get; } 
    }
}
