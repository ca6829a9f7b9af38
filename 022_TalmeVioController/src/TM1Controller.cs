/*
 * Resolves TM1 connections, dimensions and hierarchies from specs written as "Name" or
 * "Database:Name", and turns a DBRW-style list of members into hierarchy and member pairs.
 * Connection lookup by cube first tries an exact ordinal match and only then a current-culture
 * case-insensitive one. ConvertTM1Tuple lines members up with the cube's dimensions in ordinal
 * order, leaving out those the sandbox check flags. Each member is paired with its dimension's
 * default hierarchy, or, when Cubewise parsing is on, with the hierarchies named in "Hier::Member"
 * parts. The instance methods read dimension data through the stored DataEngine, and
 * CanConvertToDBRW lists report dimensions that use a hierarchy other than their default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Collections;
using TalmeVio.Resources;
using Axes = TalmeVio.Data.ReportDefinition.Axes;

namespace TalmeVio.Controller
{
    public class TM1Controller
    {
        DataEngine _de;
        Workbook _book;

        public TM1Controller(DataEngine de, Workbook book)
        {
            _de = de;
            _book = book;
        }

        public static Connection GetTM1Connection(Workbook book, string connection)
        {
            // Only the first two parts are used: "Db:Sales" searches database "Db" and cube
            // "Sales", while plain "Sales" matches that cube in any database.
            string[] splitCon = connection.Split(':');
            if (splitCon.Length == 1)
            {
                string cub = splitCon[0];
                Connection conn = GetTM1Connection(book, cub, StringComparison.Ordinal);

                // The case-insensitive search runs only when no exact match exists, so an exact
                // match wins when names differ only by case.
                if (conn == null)
                    conn = GetTM1Connection(book, cub, StringComparison.CurrentCultureIgnoreCase);

                return conn;
            }
            else
            {
                string db = splitCon[0];
                string cub = splitCon[1];

                Connection conn = GetTM1Connection(book, db, cub, StringComparison.Ordinal);

                if (conn == null)
                    conn = GetTM1Connection(book, db, cub, StringComparison.CurrentCultureIgnoreCase);

                return conn;
            }
        }

        public static Connection GetTM1ConnectionForDimension(DataEngine de, Workbook book, string dimension)
        {
            string dim;
            // Only TM1 connections are searched here; a database prefix narrows them further by
            // case-insensitive database name.
            IEnumerable<Connection> conns = book.Connections.Where(c => c.Type == ConnectionType.TM1);

            string[] splitDim = dimension.Split(':');
            if (splitDim.Length == 1)
            {
                dim = splitDim[0];
            }
            else
            {
                string db = splitDim[0];
                dim = splitDim[1];
                conns = conns.Where(c => string.Equals(c.Database.Value, db, StringComparison.CurrentCultureIgnoreCase));
            }

            foreach (Connection con in conns)
            {
                // Each candidate connection is asked for its dimension list, and the first one
                // holding the name wins; null comes back when none does.
                if (de.GetDimensions(con).Any(d => string.Equals(d["DIMENSION_NAME"], dim, StringComparison.CurrentCultureIgnoreCase)))
                    return con;
            }

            return null;
        }

        static Connection GetTM1Connection(Workbook book, string db, string cub, StringComparison comp)
        {
            // Returns the first matching connection in the book's order, or null.
            return book.Connections.FirstOrDefault(c => string.Equals(c.Database.Value, db, comp) && string.Equals(c.Cube.Value, cub, comp));
        }

        static Connection GetTM1Connection(Workbook book, string cub, StringComparison comp)
        {
            return book.Connections.FirstOrDefault(c => string.Equals(c.Cube.Value, cub, comp));
        }

        /// <summary>
        /// Get the Dimension from a TM1 Dimension spec.  The dimension may be DatabaseName:DimensionName
        /// If the Database is specified, it will be dropped for the return value.
        /// </summary>
        /// <param name="Dimension">The TM1 Dimension spec.  Either DimeinsionName or DatabaseName:DimensionName</param>
        /// <returns>The Dimension</returns>
        public static String GetTM1Dimension(String dimension)
        {
            // "Db:Region" gives "Region", and "Region" is returned as it is.
            string[] splitDim = dimension.Split(':');
            if (splitDim.Length == 1)
            {
                return splitDim[0];
            }
            return splitDim[1];
        }

        public Dictionary<string, string> GetDimPropsFromTM1DimName(Connection conn, string dimName)
        {
            // Yields null when no dimension on the connection has this name.
            return _de.GetDimensions(conn).FirstOrDefault(d => string.Equals(d["DIMENSION_NAME"], dimName, StringComparison.CurrentCultureIgnoreCase));
        }

        public string GetHierarchyFromTM1DimName(Connection conn, string dim)
        {
            string dimName = GetTM1Dimension(dim);
            // The dimension must exist on the connection, because the lookup result is indexed
            // directly.
            return GetDimPropsFromTM1DimName(conn, dimName)["DEFAULT_HIERARCHY"];
        }

        public static void ConvertTM1Tuple(DataEngine de, Connection connection, string[] members, bool parseTM1DBRWUsingCubewiseRules, out string[] hiers, out string[] mems)
        {
            // The result alternates hierarchy and member, so ["H1","A","H2","B"] becomes hiers
            // ["H1","H2"] and mems ["A","B"].
            string[] result = ConvertTM1Tuple(de, connection, members, parseTM1DBRWUsingCubewiseRules);

            hiers = new string[result.Length / 2];
            mems = new string[result.Length / 2];

            for (int i = 0; i < hiers.Length; i++)
            {
                hiers[i] = result[i * 2];
                mems[i] = result[i * 2 + 1];
            }
        }

        public static Dictionary<string, string>[] GetDBRWDimensions(DataEngine de, Connection connection)
        {            
            // Ordinals are parsed with the invariant culture, so this order matches the positions
            // of DBRW member arguments.
            return de.GetDimensions(connection)
                .Where(d => !TalmeVio.Data.Properties.TM1.Dimension.IsSandbox(d))
                .OrderBy(d=>int.Parse(d["DIMENSION_ORDINAL"], CultureInfo.InvariantCulture)).ToArray();
        }

        public static string[] ConvertTM1Tuple(DataEngine de, Connection connection, string[] members, bool parseTM1DBRWUsingCubewiseRules)
        {
            var dims = GetDBRWDimensions(de, connection);

            var result = new List<string>(members.Length * 2);

            // The loop stops at the shorter of the two arrays, so members past the last dimension
            // are ignored.
            for (int i = 0; i < members.Length && i < dims.Length; i++)
            {
                var d = dims[i];
                string mem = members[i];

                // A null member adds nothing, but the index still advances, so the next member
                // stays aligned with the next dimension.
                if (mem == null) // no need to add it.
                    continue;
                
                // One position can yield several pairs here, so the output length is not tied to
                // the number of members.
                if (parseTM1DBRWUsingCubewiseRules && IsCubewiseHierarchySelection(mem))
                {                 
                    var extraHierMems = ConvertDimensionToHierarchiesUsingCubewiseRules(de, connection, d["DIMENSION_UNIQUE_NAME"], mem);
                    foreach (var hierMem in extraHierMems)
                    {
                        result.Add(hierMem.Item1);
                        result.Add(hierMem.Item2);
                    }
                }
                else
                {
                    result.Add(d["DEFAULT_HIERARCHY"]);
                    result.Add(mem);
                }
            }

            return result.ToArray();
        }

        static bool IsCubewiseHierarchySelection(string mem)
        {
            return mem.Contains("::");
        }

        private static IEnumerable<Tuple<string, string>> ConvertDimensionToHierarchiesUsingCubewiseRules(DataEngine de, Connection connection, string dimension, string members)
        {
            var hiers = de.GetDimHiers(connection, dimension);

            // "Region::North&&Region Alt::Total" gives ("Region","North") and ("Region
            // Alt","Total"), and each hierarchy name is matched ignoring case.
            var hierMems = members.Split(new[] { "&&" }, StringSplitOptions.None);
            foreach (var hierMem in hierMems)
            {
                var pair = hierMem.Split(new[] { "::" }, StringSplitOptions.None);
                var hier = hiers.FirstOrDefault(h => string.Equals(h["HIERARCHY_NAME"], pair[0], StringComparison.OrdinalIgnoreCase));

                // Because this method is an iterator, the exception is raised while
                // ConvertTM1Tuple enumerates the pairs, not when the call is made.
                if (hier == null)
                    throw new ArgumentOutOfRangeException("Could not find hierarchy '" + pair[0] + "'");

                yield return Tuple.Create(hier["HIERARCHY_UNIQUE_NAME"], pair[1]);
            }
        }

        public bool CanConvertToDBRW(Grid grid, out string message)
        {
            // Any dimension on columns, rows or filters whose unique name differs from its
            // dimension's default hierarchy is collected.
            var axesToCheck = new[] { Axes.Columns, Axes.Rows, Axes.Filters };
            List<string> hierWithHier = new List<string>();
            foreach (var axis in axesToCheck)
            {
                foreach (var d in grid.Report.Axes[axis].Dimensions)
                {
                    // the Dimension Name is the Default Hier Name, which is fine (if this is Cubewise Rules) but the user may have selected a different hierarchy
                    string defaultHierName = _de.GetDimProp(grid.Report.Connection, d.DimensionUniqueName, "DEFAULT_HIERARCHY");
                    if (d.UniqueName != defaultHierName)
                    {
                        hierWithHier.Add(d.UniqueName);
                    }
                }
            }

            // A non-empty list fails the check with the resource text, a blank line and the
            // collected names joined by the Join extension; otherwise the message is null and the
            // result is true.
            if (hierWithHier.Count > 0)
            {
                message = TextResources.GetString("CannotUseHierarchiesInDBRW")
                    + Environment.NewLine + Environment.NewLine
                    + hierWithHier.Join(", ", "(", ")");
                return false;
            }

            message = null;
            return true;
        }
    }
}
