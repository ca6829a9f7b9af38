using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.Extensions;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Xml.Serialization;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Builds a pivot database with one default cube from a query's columns, registers it with the
    /// data engine, and sets its refresh trigger against the workbook.
    /// </summary>
    public class PivotDataController
    {
        DataEngine _de;
        Workbook _book;

        public const NullProcessing DefaultMeasureNullProcessing = NullProcessing.Preserve;

        public PivotDataController(DataEngine de, Workbook book)
        {
            _de = de;
            _book = book;
        }

        /// <summary>
        /// Storage rule: a Vertipaq connection goes on disk and any other cube connection stays in
        /// memory. Listed relational types go on disk, and everything else, including a query with
        /// no connection, stays in memory.
        /// </summary>
        public Database BuildDefaultDatabase(ITableQuery query)
        {
            Database db = new Database();

            // get a unique database name
            db.Name = "TalmeVio".GetNextUniqueOrdinal(null, cap => !_book.PivotDatabases.Any(d => d.Name == cap));
            db.DataSource = (ISerialisableObject)query;
            db.Type = ConnectionType.PivotTable;
            db.TrimSafeNameParts = true;

            // decide whether the database should be stored in memory or disk
            if (query.Connection != null)
            {
                // cube connections are always in memory
                // vertipaq connections are always on disk
                if (query.Connection.Type == ConnectionType.AnalysisServicesTabularVertipaq)
                    db.StorageMode = StorageModes.OnDisk;
                else
                    db.StorageMode = StorageModes.InMemory;
            }

            else if (query.RelationalConnection != null)
            {
                // some relational database types don't support disk storage
                switch (query.RelationalConnection.Type)
                {
                    case RelationalConnectionType.Access:
                    case RelationalConnectionType.Clipboard:
                    case RelationalConnectionType.HTTP:
                    case RelationalConnectionType.OData:
                    case RelationalConnectionType.Dynamics365:
                    case RelationalConnectionType.SharePoint:
                    case RelationalConnectionType.AnalysisServices:
                        db.StorageMode = StorageModes.OnDisk;
                        break;
                    default:
                        db.StorageMode = StorageModes.InMemory;
                        break;
                }
            }
            else
            {
                db.StorageMode = StorageModes.InMemory;
            }

            // for now - direct queries are only supported for in-memory relational db queries
            if (db.StorageMode == StorageModes.InMemory)
            {
                // The Pivot type set above is kept only for on-disk databases. In-memory ones
                // become RelationalInMemory and never use a direct connection to the source.
                db.Type = ConnectionType.RelationalInMemory;
                db.UseDirectConnectionToDataSource = false;
            }


            // Create the default cube
            Cube cub = new Cube();
            cub.Name = "Pivot View";
            db.Cubes.Add(cub);

            // Create the RowCount measure
            cub.Measures.Add(
                new Measure()
                {
                    Caption = TextResources.GetString("aggDefaultRowCount"),
                    Field = null,
                    Aggregate = AggregateTypes.Count,
                    DisplayFolder = TextResources.GetString("AggregateTypes.Count"),
                    NullProcessing = NullProcessing.None, // RowCount should never have NullProcessing - otherwise nulls aren't counted
                });

            // Columns are read only after the RowCount measure exists, so RowCount is always the
            // first measure in the cube.
            RowsetSchema columns = _de.GetColumns(query);

            AddColumns(cub, columns);

            return db;
        }

        /// <summary>
        /// Adds one hierarchy per non-numeric column, plus Sum and Average measures per numeric
        /// column. Each measure then gets a unique name from its caption.
        /// </summary>
        public void AddColumns(Cube cub, IEnumerable<RowsetSchemaColumn> columns)
        {
            // Duplicates are matched by field name ignoring case, and the first one wins. Invalid
            // columns are dropped only after that, so a valid later duplicate of an invalid column
            // is still lost.
            var cols = columns
                .GroupBy(col => col.FieldName, StringComparer.CurrentCultureIgnoreCase) // sometimes we get duplicate columns - don't know why - catch here
                .Select(g => g.First())
                .Where(col => Data.AnalysisServices.CubeBuilder.IsValid(col))
                .ToList();

            foreach (RowsetSchemaColumn col in cols)
            {
                string caption = GetCaption(cub, col);

                // measures handled below
                // this allow non-measure columns to be on rows and measures both
                if (col.DataType != DataTypes.Numeric)
                    AddHierarchy(cub, col, caption);

                // don't add other measures for non-numeric columns - you can't do Sum etc. 
                // and shouldn't be able to do Average
                if (col.DataType == DataTypes.Numeric)
                {
                    // Each numeric column gives two measures in this order. For example, a caption
                    // "Sales" gives one Sum measure and one Average measure, both in display
                    // folder "Sales".
                    foreach (AggregateTypes aggType in new AggregateTypes[] { AggregateTypes.Sum, AggregateTypes.Average })
                    {
                        cub.Measures.Add(
                            new Measure()
                            {
                                Caption = String.Format(TextResources.GetString("aggDefault" + aggType.ToString()), caption),
                                Field = col.FieldName,
                                Aggregate = aggType,
                                DisplayFolder = caption,
                                NullProcessing = NullProcessing.None,
                            });
                    }
                }
            }

            // All measures need unique member names, otherwise they all 'mush together' into one measure
            foreach (var m in cub.Measures)
            {
                // Names come from captions, so two measures with the same caption would share a
                // unique name.
                m.UniqueName = Metadata.GetMeasuresMemberUniqueName(m.Caption);
            }

            // A cube with only numeric columns still gets one dimension, built from the first
            // column that passed the filter, even if it is numeric. With no valid columns the cube
            // has no dimensions.
            if (cub.Dimensions.Count == 0)
            {
                // add first column 
                RowsetSchemaColumn col = cols.FirstOrDefault();
                if (col != null)
                {
                    string caption = GetCaption(cub, col);
                    AddHierarchy(cub, col, caption);
                }
            }
        }

        /// <summary>
        /// Adds an ordinal until the caption is unused among the cube's dimensions. Dimensions are
        /// added as the loop goes, so each caption is checked against those already made.
        /// </summary>
        private static string GetCaption(Cube cub, RowsetSchemaColumn col)
        {
            // used to split, but SQL doesn't support splitcamel - Event8Code gets presented as "Event8 Code" for sql.
            return col.Caption.SplitCamelCase().GetNextUniqueOrdinal(null, cap => !cub.Dimensions.Any(d => d.Caption == cap));// full caption is "Dimension (Hierarchy)", so here it's only Dimension
        }

        /// <summary>
        /// Builds a single-level dimension where the dimension, hierarchy and level share one
        /// caption. For example, caption "Region" gives the level unique name
        /// "[Region].[Region].[Region]".
        /// </summary>
        private static void AddHierarchy(Cube cub, RowsetSchemaColumn col, string caption)
        {
            Dimension dim = new Dimension()
            {
                UniqueName = "[" + caption + "]",
                Caption = caption,
            };
            Hierarchy hier = new Hierarchy()
            {
                UniqueName = dim.UniqueName + ".[" + caption + "]", // will be same as caption if single-level
                Caption = caption,
            };
            Level lev = new Level()
            {
                UniqueName = hier.UniqueName + ".[" + caption + "]", // will be same as caption if single-level
                Caption = String.Format(TextResources.GetString("pivotViewDefaultLevelCaption"), caption),
                Field = col.FieldName
            };

            // The objects are linked only after they are all built, so a failure while building
            // adds nothing to the cube.
            cub.Dimensions.Add(dim);
            dim.Hierarchies.Add(hier);
            hier.Levels.Add(lev);
        }

        /// <summary>
        /// Adds and registers a database only if its name is new. The refresh formula is set every
        /// time, even when the name already exists.
        /// </summary>
        public void AddDatabase(Database pivotdb)
        {
            if (_book.PivotDatabases[pivotdb.Name] == null)
            {
                _book.PivotDatabases.Add(pivotdb);

                // register the database so it'll be cleared later
                _de.RegisterDatabase(pivotdb, _book.Connections.SessionID);
            }

            SetRefreshFormula(pivotdb);
        }

        public void SetRefreshFormula(Database pivotdb)
        {
            // add the refresh formula so the add database gets refreshed
            // if the data source cell is changed
            _book.SetRefreshFormula("pivotdatabase", new PivotDBRangeWrapper(pivotdb));
        }

        /// <summary>
        /// The database is removed and unregistered without checking that it was present.
        /// </summary>
        public void RemoveDatabase(Database pivotdb)
        {
            _book.PivotDatabases.Remove(pivotdb);

            // unregister the database so it'll be cleared later
            _de.UnregisterDatabase(pivotdb, _book.Connections.SessionID);

            ClearRefreshFormula(pivotdb);
        }

        public void ClearRefreshFormula(Database pivotdb)
        {
            // remove the refresh formula so the database no longer gets refreshed
            // if the data source cell is changed
            _book.ClearRefreshFormula("pivotdatabase", new PivotDBRangeWrapper(pivotdb));
        }

        /// <summary>
        /// Does nothing when the types already match. Otherwise the unregister uses the old
        /// connection type, so it must run before cubeConn.Type is overwritten at the end.
        /// </summary>
        public void UpdateDatabaseType(Data.Connection cubeConn, Database database)
        {
            if (cubeConn.Type == database.Type)
                return;

            // remove the table source from the cache so it can init in the other mode
            _de.UnregisterDatabase(cubeConn.Type, database, cubeConn.SessionID);

            // update database-level type
            _de.RegisterDatabase(database, cubeConn.SessionID);

            // update connection type
            cubeConn.Type = database.Type;
        }

        /// <summary>
        /// Reads only the first cube, and throws if there is none. Levels with no field can add
        /// null to the list, but measures with no field, such as RowCount, are left out.
        /// </summary>
        public List<string> GetUsedFields(Database pivotdb)
        {
            var cub = pivotdb.Cubes[0];

            // get the field names being used in the Pivot View
            var l1 = cub.Dimensions.SelectMany(d => d.Hierarchies, (d, h) => new { d, h })
                .SelectMany(a => a.h.Levels, (a, l) => l.Field);

            var l2 = cub.Measures
                .Where(m => !m.Field.IsNullOrEmpty())
                .Select(m => m.Field);

            // Union already removes duplicates, so Distinct changes nothing here. Comparison is
            // case-sensitive.
            return l1.Union(l2)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Deletes levels, then empty hierarchies, then empty dimensions. This order is needed
        /// because each step depends on the counts left by the one before.
        /// </summary>
        public void RemoveFields(Database pivotdb, IEnumerable<string> fields)
        {
            var cub = pivotdb.Cubes[0];

            // get the hierarchies being used in the Pivot View
            var l1 = cub.Dimensions.SelectMany(d => d.Hierarchies, (d, h) => h);            

            // remove any fields from Pivot View's own fields
            foreach (var h in l1)
            {
                h.Levels.RemoveAll(l => fields.Contains(l.Field));                
            }

            foreach (var d in cub.Dimensions)
            {
                // remove any hierarchies that no longer have levels
                d.Hierarchies.RemoveAll(h => h.Levels.Count == 0);
            }

            // remove any dimensions that no longer have hierarchies
            cub.Dimensions.RemoveAll(d => d.Hierarchies.Count == 0);

            // remove any measures based on the removed fields
            cub.Measures.RemoveAll(m => fields.Contains(m.Field));
        }

        /// <summary>
        /// Exposes a database to the workbook's refresh machinery, using the database's own Guid as
        /// its identity.
        /// </summary>
        class PivotDBRangeWrapper : IRangeDrivenObject, IGuidObject
        {
            Database _db;

            internal PivotDBRangeWrapper(Database db)
            {
                _db = db;
            }

            #region IRangeDrivenObject Members

            public Guid Guid
            {
                get { return _db.Guid; }
            }

            /// <summary>
            /// With no ITableQuery source, the refresh is driven only by a source that is itself a
            /// range. Otherwise the list is empty.
            /// </summary>
            public List<Model.Range> GetDrivingRanges()
            {
                ITableQuery query = _db.DataSource as ITableQuery;
                if (query != null)
                {
                    if (query.SupportsCustomQueryText
                        && _db.HasCustomQueryText)
                    {
                        // if using a custom query, then we don't want the
                        // other bits of the query to drive the refresh
                        // only if the query text itself changes

                        List<Model.Range> ranges = new List<Model.Range>();

                        // ITableQuery (TextQuery etc) doesn't allow us
                        // to get access to the range object - so make
                        // sure our CustomQueryText is an IRangeContainer
                        // and get that individually to actually return the cell value
                        // so that the query can be 'driven'
                        // note - this is an 'internal' alternative to using
                        // the !0 in the query and adding a driving cell, yeh?
                        IRangeVariable rv = _db.CustomQueryText as IRangeVariable;
                        if (rv != null)
                            ranges.Add(rv.Range);

                        return ranges;
                    }
                    else
                        return query.GetDrivingRanges();
                }

                // Reached only when DataSource is not an ITableQuery.
                List<Model.Range> l = new List<Model.Range>();
                if (_db.DataSource is Model.Range)
                    l.Add((Model.Range)_db.DataSource); // driven by its data source
                return l;                
            }

            public bool RefreshOnDrivingCellChange
            {
                get { return _db.RefreshOnDrivingCellChange; }
            }

            #endregion
        }
    }
}
