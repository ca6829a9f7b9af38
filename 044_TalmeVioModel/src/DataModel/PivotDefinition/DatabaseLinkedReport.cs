/*
 * Presents a Database as a linked report and data-sourced object so it can be handled alongside
 * other reports. Caption, Guid and the data-source views are read straight from the wrapped
 * database. The setters and the remaining members throw NotImplementedException.
 */
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.ReportDefinition;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.DataModel.PivotDefinition
{
    public class DatabaseLinkedReport : ILinkedReport, IDataSourcedObject
    {
        /// <summary>
        /// Set once in the constructor and read by every implemented getter.
        /// </summary>
        private Database _database;

        public DatabaseLinkedReport(Database database)
        {
            _database = database;
        }

        public string Caption => _database.Name;

        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects => Enumerable.Empty<IDataSourcedObject>();
        public IEnumerable<ILinkedReport> ChildLinkedReports => Enumerable.Empty<ILinkedReport>();
        public ClientSetCollection ClientSets { get { throw new NotImplementedException(); } }
        /// <summary>
        /// The as-cast returns null when the data source is not a Range; Query and Report below
        /// follow the same pattern.
        /// </summary>
        public Range DataRange { get => _database.DataSource as Range; set { throw new NotImplementedException(); } }
        public bool DataRangeHasHeaders { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool DataRangeReadHiddenCells { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public DataSourceTypes DataSourceType
        {
            // The patterns are tried in order, so a source that matches Report is reported as Cube
            // before the table query and range checks; any other kind throws.
            get => _database.DataSource switch
            {
                Report _ => DataSourceTypes.Cube,
                ITableQuery _ => DataSourceTypes.TableQuery,
                Range _ => DataSourceTypes.Range,
                _ => throw new NotImplementedException()
            };
            set { throw new NotImplementedException(); }
        }
        public Guid Guid { get => _database.Guid; }
        /// <summary>
        /// Always true; the caption comes from the database name.
        /// </summary>
        public bool HasUserDefinedCaption { get => true; }
        public ITableQuery Query { get => _database.DataSource as ITableQuery; set { throw new NotImplementedException(); } }
        public Report Report { get => _database.DataSource as Report; set { throw new NotImplementedException(); } }

        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            throw new NotImplementedException();
        }
    }
}
