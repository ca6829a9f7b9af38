/*
 * Builds a pivot Database for a Qlik Sense connection from metadata rows that the DataAccessor
 * returns, so that no separately written definition is needed. BuildDatabase creates one ROLAP
 * database holding one cube, then fills the cube through AddDimensions and then AddMeasures.
 * AddDimensions makes two passes over the tables. The first turns each single-level table
 * hierarchy into its own dimension. The second turns each remaining column into a one-level
 * hierarchy inside a shared Fields dimension. Both passes share sets of used field names and
 * hierarchy unique names, so no field is exposed twice and hierarchy names don't collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Data.Qlik
{
    class PivotDatabaseBuilder
    {
	    /// <summary>
	    /// Marker value that BuildDatabase stores in the data source's DaxOverride.
	    /// </summary>
	    internal const string AppLayoutIdentifier = "Qlik App Layout";
        /// <summary>
        /// Supplies the table, hierarchy, column and measure rows, each a string dictionary keyed
        /// by XL3_ or QLIK_ column names.
        /// </summary>
        private DataAccessor _accessor;

        internal PivotDatabaseBuilder(DataAccessor accessor)
        {
            _accessor = accessor;
        }

        /// <summary>
        /// Builds the database. The Database created removes the need for definitions in TalmeVio.
        /// </summary>
        internal Database BuildDatabase(Connection Conn)
        {
            var db = new Database
            {
                Type = ConnectionType.QlikSense,
                StorageMode = StorageModes.Rolap,
                Name = "Qlik Database",
                DataSource = new TalmeVio.Data.TabularDefinition.TabularReport() 
                { 
                    Connection = Conn,
                    //Const to identify we need to get the app layout
                    DaxOverride = AppLayoutIdentifier // "Qlik App Layout"
                },
            };

            // All dimensions and measures are added to this one cube.
            TalmeVio.Data.PivotDefinition.Cube cube = new TalmeVio.Data.PivotDefinition.Cube { Name = "Qlik Cube" };
            db.Cubes.Add(cube);
            AddDimensions(Conn, cube);
            AddMeasures(Conn, cube);

            return db;
        }

        private void AddDimensions(Connection Conn, Cube cube)
        {
            // Holds the fields already bound to a level. A column found here is skipped in the
            // Fields pass, so a column name shared by several tables yields only one Fields
            // hierarchy, from the first table listed.
            var fieldsInDimensions = new HashSet<string>();
            // Holds the hierarchy unique names already taken, which the Fields pass checks to pick
            // a name that doesn't collide.
            var hierUniqueNames = new HashSet<string>();

            // For all tables/views
            foreach (Dictionary<string, string> table in _accessor.GetTables(Conn, false))
            {
                string tableName = table["XL3_TABLE_NAME"];
                foreach (var hierarchy in _accessor.GetTableHierarchies(Conn, tableName))
                {
                    // Only the level count and the first level's origin field are used.
                    // Hierarchies with zero or several levels create nothing here, and their
                    // columns fall through to the Fields pass.
                    List<Dictionary<string, string>> hierLevels = _accessor.GetTableHierarchyLevels(Conn, tableName, hierarchy["XL3_TABLEHIER_NAME"]);

                    // Create dimensions for single level hierarchies.
                    // We don't need the overhead for a dimension/hierarchy. See the fields dimension for other hierarchies
                    if (hierLevels.Count == 1)
                    {
                        // Dimension, hierarchy and level all reuse the hierarchy name. For a
                        // hierarchy named Year they get [Year], [Year].[Year] and
                        // [Year].[Year].[Year], and the level is bound to the level's
                        // QLIK_ORIGIN_FIELD.
                        var dimension = new Dimension
                        {
                            Caption = hierarchy["XL3_TABLEHIER_CAPTION"],
                            UniqueName = GetDimensionUniqueName(hierarchy["XL3_TABLEHIER_NAME"])
                        };

                        var hier = new Hierarchy
                        {
                            Caption = hierarchy["XL3_TABLEHIER_CAPTION"],
                            UniqueName = GetHierarchyUniqueName(hierarchy["XL3_TABLEHIER_NAME"])
                        };

                        Level hc = new Level
                        {
                            Caption = hierarchy["XL3_TABLEHIER_CAPTION"],
                            UniqueName = GetLevelUniqueName(hierarchy["XL3_TABLEHIER_NAME"]),
                            Field = hierLevels[0]["QLIK_ORIGIN_FIELD"]
                        };
                        hier.Levels.Add(hc);

                        dimension.Hierarchies.Add(hier);

                        cube.Dimensions.Add(dimension);

                        fieldsInDimensions.Add(hc.Field); // For the fields hierarchy
                        hierUniqueNames.Add(hier.UniqueName); // For the fields hierarchy
                    }
                }
            }

            // For all tables/fields, create a single hierarchy for all fields in a single FIELDS dimension
            // Exclude any fields used for the level above
            List<Hierarchy> fieldsHierarchies = new List<Hierarchy>();

            // For all tables/fields, create a single hierarchy for all fields in a single FIELDS dimension
            foreach (Dictionary<string, string> table in _accessor.GetTables(Conn, false))
            {
                string tableName = table["XL3_TABLE_NAME"];
                string tableCaption = table["XL3_TABLE_CAPTION"];

                // Get the list of all field columns
                foreach (Dictionary<string, string> field in _accessor.GetTableColumns(Conn, tableName, false))
                {
                    // Skips fields already exposed by a single-level dimension or by an earlier
                    // table's column.
                    if (!fieldsInDimensions.Contains(field["XL3_COLUMN_NAME"]))
                    {
                        // The predicate accepts a candidate only when its hierarchy unique name is
                        // unused. A column named Year therefore gets a different candidate from
                        // GetNextUniqueOrdinal when [Year].[Year] already exists.
                        Hierarchy hier = new Hierarchy
                        {
                            Caption = field["XL3_COLUMN_CAPTION"],
                            DisplayFolder = tableCaption
                        };

                        // Ensure this field is unique
                        hier.UniqueName = GetHierarchyUniqueName(
                            TalmeVio.StringExtensions.GetNextUniqueOrdinal(
                            field["XL3_COLUMN_NAME"],
                                null,
                                (s) => { return !hierUniqueNames.Contains(GetHierarchyUniqueName(s)); })
                                );

                        // The level unique name appends the caption, not the column name. A column
                        // Sales captioned Sales Amount gives [Sales].[Sales].[Sales Amount].
                        var fieldHier = new Level
                        {
                            Caption = field["XL3_COLUMN_CAPTION"],
                            UniqueName = $"{hier.UniqueName}.[{field["XL3_COLUMN_CAPTION"]}]",
                            Field = field["XL3_COLUMN_NAME"]
                        };

                        hier.Levels.Add(fieldHier);
                        fieldsHierarchies.Add(hier);

                        // Recording the field and name here is what lets later tables skip
                        // duplicates and avoid taken names.
                        fieldsInDimensions.Add(fieldHier.Field);
                        hierUniqueNames.Add(hier.UniqueName);
                    }
                }
            }

            // No Fields dimension is added when every column was already used or no table has
            // columns.
            if (fieldsHierarchies.Count > 0)
            {
                Dimension dim = new Dimension
                {
                    Caption = TalmeVio.Resources.TextResources.GetString("Fields"),
                    UniqueName = GetDimensionUniqueName("Fields")
                };
                // Sorting by caption mixes tables together, and DisplayFolder still groups each
                // hierarchy under its table caption.
                dim.Hierarchies.AddRange(fieldsHierarchies.OrderBy(fh => fh.Caption));
                cube.Dimensions.Add(dim);
            }
        }

        /// <summary>
        /// Collects measures from every table and aggregates each one as Sum. The unique name is
        /// built from the caption, while the data comes from the column name.
        /// </summary>
        private void AddMeasures(Connection Conn, Cube cube)
        {
            List<Measure> measures = new List<Measure>();

            // For all tables, collect their measures
            foreach (Dictionary<string, string> table in _accessor.GetTables(Conn, false))
            {
                string tableName = table["XL3_TABLE_NAME"];
                foreach (Dictionary<string, string> measure in _accessor.GetTableMeasures(Conn, tableName, false))
                {
                    measures.Add( new Measure
                    {
                        UniqueName = Metadata.GetMeasuresMemberUniqueName(measure["XL3_COLUMN_CAPTION"]),
                        Caption = measure["XL3_COLUMN_CAPTION"],
                        Field = measure["XL3_COLUMN_NAME"],
                        Aggregate = AggregateTypes.Sum,
                        FormatString = measure["XL3_FORMAT_STRING"]
                    });
                }
            }

            // Measures are added in caption order, not in table order.
            cube.Measures.AddRange(measures.OrderBy(m => m.Caption));
        }

        private static string GetDimensionUniqueName(string tblHierName)
        {
            return $"[{tblHierName}]";
        }

        private static string GetHierarchyUniqueName(string tblHierName)
        {
            // Nests the name twice: Region gives [Region].[Region].
            return $"{GetDimensionUniqueName(tblHierName)}.[{tblHierName}]";
        }

        private static string GetLevelUniqueName(string tblHierName)
        {
            // Adds a third segment: Region gives [Region].[Region].[Region].
            return $"{GetHierarchyUniqueName(tblHierName)}.[{tblHierName}]";
        }
    }
}
