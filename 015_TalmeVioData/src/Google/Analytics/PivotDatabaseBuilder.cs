/*
 * Builds a single-cube ROLAP pivot database for a Google Analytics connection from the table,
 * column and measure metadata that the DataAccessor returns. Each table becomes a dimension, and
 * each of its columns becomes a one-level hierarchy. The measures of all tables are pooled into
 * one list sorted by caption. Dimension, hierarchy and level unique names are bracketed paths
 * built from table and column names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Data.Google.Analytics
{
    class PivotDatabaseBuilder
    {
        DataAccessor _accessor;

        internal PivotDatabaseBuilder(DataAccessor accessor)
        {
            _accessor = accessor;
        }

        /// <summary>
        /// Sets the connection on a tabular report used as the data source, then fills one cube
        /// with dimensions and measures.
        /// </summary>
        internal Database BuildDatabase(TalmeVio.Data.Connection Conn)
        {
            var db = new Database
            {
                Type = ConnectionType.GoogleAnalytics,
                StorageMode = StorageModes.Rolap,
                Name = "Google Analytics"
            };

            db.DataSource = new TalmeVio.Data.TabularDefinition.TabularReport() { Connection = Conn };

            var cube = new Cube { Name = "Analytics Cube" };
            db.Cubes.Add(cube);
            AddDimensions(Conn, cube);
            AddMeasures(Conn, cube);

            return db;
        }

        /// <summary>
        /// Calls GetTables once and GetTableColumns once per table. A dimension gets a default
        /// hierarchy only for the three tables that GetDefaultHierarchy knows; for any other table
        /// it is null.
        /// </summary>
        private void AddDimensions(TalmeVio.Data.Connection Conn, Cube cube)
        {
            foreach (var tbl in _accessor.GetTables(Conn, false))
            {
                var tname = tbl["XL3_TABLE_NAME"];
                var tcaption = tbl["XL3_TABLE_CAPTION"];

                var dim = new Dimension
                {
                    Caption = tcaption,
                    UniqueName = GetDimensionUniqueName(tname),
                    DefaultHierarchy = GetDefaultHierarchy(tname)
                };
                cube.Dimensions.Add(dim);

                foreach (var col in _accessor.GetTableColumns(Conn, tname, false))
                {
                    var hierarchy = new Hierarchy
                    {
                        Caption = col["XL3_COLUMN_CAPTION"],
                        UniqueName = GetHierarchyUniqueName(tname, col["XL3_COLUMN_NAME"])
                    };
                    var level = new Level
                    {
                        Caption = col["XL3_COLUMN_CAPTION"],
                        UniqueName = GetLevelUniqueName(tname, col["XL3_COLUMN_NAME"]),
                        Field = col["XL3_COLUMN_NAME"]
                    };
                    // Only the date-range column's level gets AllowAnyKey set.
                    if (col["XL3_COLUMN_NAME"] == "xl3:dateRange")
                    {
                        level.AllowAnyKey = true;
                    }
                    hierarchy.Levels.Add(level);
                    dim.Hierarchies.Add(hierarchy);
                }
            }
        }

        /// <summary>
        /// Queries the tables a second time, then each table's measures, plus one aggregate-type
        /// lookup for each metric.
        /// </summary>
        private void AddMeasures(TalmeVio.Data.Connection Conn, Cube cube)
        {
            var meas = new List<Measure>();

            foreach (var tbl in _accessor.GetTables(Conn, false))
            {
                foreach (var metric in _accessor.GetTableMeasures(Conn, tbl["XL3_TABLE_NAME"], false))
                {
                    // Measure unique names come from Metadata's measure naming rather than the
                    // bracketed table path. A metric without a display folder falls back to its
                    // table's caption.
                    meas.Add(
                        new Measure
                        {
                            UniqueName = Metadata.GetMeasuresMemberUniqueName(metric["XL3_COLUMN_NAME"]),
                            Caption = metric["XL3_COLUMN_CAPTION"],
                            Field = metric["XL3_COLUMN_NAME"],
                            Aggregate = _accessor.GetMetricAggregateType(Conn, metric["XL3_COLUMN_NAME"]),
                            FormatString = metric["XL3_FORMAT_STRING"],
                            Description = metric["XL3_COLUMN_SUMMARY"],
                            DisplayFolder = metric["XL3_COLUMN_DISPLAYFOLDER"] ?? tbl["XL3_TABLE_CAPTION"]
                        }
                    );
                }
            }

            // OrderBy is stable, so measures with equal captions keep their table-then-metric
            // order.
            cube.Measures.AddRange(meas.OrderBy(m => m.Caption));
        }

        /// <summary>
        /// Maps a table name to its default hierarchy, so "Geo Network" gives "[Geo
        /// Network].[ga:continent]" and any other table gives null. The match is exact and
        /// case-sensitive.
        /// </summary>
        private static String GetDefaultHierarchy(String tblName)
        {
            String colName = null;

            if(tblName == "Time") 
            {
                colName = "xl3:dateRange";
            } 
            else if(tblName == "Geo Network") 
            {
                colName = "ga:continent";
            } 
            else if(tblName == "Platform or Device") 
            {
                colName = "ga:deviceCategory";
            }

            if (colName != null)
            {
                return GetHierarchyUniqueName(tblName, colName);
            }

            return null;
        }

        /// <summary>
        /// Wraps the table name in brackets as it stands, so "Time" gives "[Time]".
        /// </summary>
        private static String GetDimensionUniqueName(String tblName)
        {
            return "[" + tblName + "]";
        }

        private static String GetHierarchyUniqueName(String tblName, String colName)
        {
            return GetDimensionUniqueName(tblName) + ".[" + colName + "]";
        }

        /// <summary>
        /// A level repeats the column segment under its hierarchy, so "Time" and "xl3:dateRange"
        /// give "[Time].[xl3:dateRange].[xl3:dateRange]".
        /// </summary>
        private static String GetLevelUniqueName(String tblName, String colName)
        {
            return GetHierarchyUniqueName(tblName, colName) + ".[" + colName + "]";
        }
    }
}
