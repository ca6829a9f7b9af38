/*
 * Turns posted filter values for tabular report columns and hierarchies into filter items. Each
 * column or hierarchy is keyed by its table name and column or hierarchy name joined by character
 * code 1, and the posted value and kind lists use the same separator. Column entries go through
 * CreateFilter, which picks a value, range or slicer filter and then a typed variant based on the
 * column's data type. Hierarchy entries can instead combine one value filter per level into an AND
 * filter, looking up each level's table and column in the engine's level metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using static TalmeVio.Data.Properties;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.Web.Mvc.Model.Reporting
{
    public static class TabularHelper
    {
        #region Tabular
        /// <summary>
        /// Fetches the column's data type first because it decides which typed filter each entry
        /// becomes. Returns an empty list when either posted string is null or empty; otherwise it
        /// returns one filter per member entry.
        /// </summary>
        public static List<IFilterItem> GetNewTableColumnSelection(Collections.IReadOnlyDictionary<string, string> Values, DataEngine de, WebBook book, TabularReport rep, string tableName, string columnName)
        {
            DataTypes dt = TalmeVio.Data.Properties.Column.GetDataType(de.GetTableColumn(rep.Connection, tableName, columnName));
            // char.ConvertFromUtf32(001) gives the same control character that Convert.ToChar(1)
            // uses to split the lists below.
            string strName = tableName + char.ConvertFromUtf32(001) + columnName;
            string strMembers = Values["hName_" + strName];
            string strTypes = Values["hType_" + strName];

            // Built with the workbook's current culture, which it uses to read the posted text
            // values.
            DataTypeUIHelper decoder = new DataTypeUIHelper(book.CurrentCulture);
            List<IFilterItem> Filters = new List<IFilterItem>();
            // The type list is indexed by member position, so it needs at least as many entries as
            // the member list.
            if (!string.IsNullOrEmpty(strMembers) && !string.IsNullOrEmpty(strTypes))
            {
                string[] arrMembers = strMembers.Split(Convert.ToChar(1));
                string[] arrTypes = strTypes.Split(Convert.ToChar(1));

                for (int i = 0; i < arrMembers.Length; i++)
                {
                    Filters.Add(CreateFilter(book, dt, decoder, arrMembers[i], arrTypes[i]));
                }
            }
            return Filters;
        }

        /// <summary>
        /// Uses the same posted-key scheme as columns, keyed by hierarchy name, and passes each
        /// entry to CreateHierarchyFilter together with the sorted level metadata.
        /// </summary>
        public static List<IFilterItem> GetNewHierarchyColumnSelection(Collections.IReadOnlyDictionary<string, string> Values, DataEngine de, WebBook book, TabularReport rep, string tableName, string hierarchyName)
        {
            // Levels are ordered by their numeric level number; a value that is not numeric makes
            // int.Parse throw.
            List<Dictionary<string, string>> levels = de.GetTableHierarchyLevels(rep.Connection, tableName, hierarchyName).OrderBy(lvl => int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])).ToList();

            string strName = tableName + char.ConvertFromUtf32(001) + hierarchyName;
            string strMembers = Values["hName_" + strName];
            string strTypes = Values["hType_" + strName];

            DataTypeUIHelper decoder = new DataTypeUIHelper(book.CurrentCulture);
            List<IFilterItem> Filters = new List<IFilterItem>();
            if (!string.IsNullOrEmpty(strMembers) && !string.IsNullOrEmpty(strTypes))
            {
                string[] arrMembers = strMembers.Split(Convert.ToChar(1));
                string[] arrTypes = strTypes.Split(Convert.ToChar(1));

                for (int i = 0; i < arrMembers.Length; i++)
                {
                    Filters.Add(CreateHierarchyFilter(de, book, rep, decoder, levels, arrMembers[i], arrTypes[i]));
                }
            }
            return Filters;
        }

        /// <summary>
        /// HM entries carry one value per hierarchy level. R and S entries are always built with
        /// the String data type, and any other code throws NotImplementedException.
        /// </summary>
        private static IFilterItem CreateHierarchyFilter(DataEngine de, WebBook book, TabularReport rep, DataTypeUIHelper decoder, List<Dictionary<string, string>> levels, string mem, string type)
        {
            switch (type)
            {
                case "HM":
                    AndFilterItem AFI = new AndFilterItem();
                    // An HM entry is a list of pairs joined by character code 2, each pair being a
                    // level number and a value joined by code 3; two pairs for levels 1 and 2 give
                    // the keys 1 and 2.
                    string[] arrMems = mem.Split(Convert.ToChar(2));
                    Dictionary<int, string> lvlMems = new Dictionary<int, string>();
                    foreach (string s in arrMems)
                    {
                        string[] lvl = s.Split(Convert.ToChar(3));
                        // A level number that appears twice makes Dictionary.Add throw
                        // ArgumentException.
                        lvlMems.Add(int.Parse(lvl[0]), lvl[1]);
                    }

                    // Levels are added deepest first, so with keys 1 and 2 the level 2 filter
                    // comes before the level 1 filter in the AND list.
                    foreach (int level in lvlMems.Keys.OrderByDescending(i => i))
                    {
                        // First throws when no metadata entry matches; the comparison uses the
                        // level number's string form.
                        Dictionary<string, string> lvlInfo = levels.First(l => l["XL3_TABLEHIERLVL_NUMBER"] == level.ToString());
                        string table = lvlInfo["XL3_TABLEHIERLVL_TABLENAME"];
                        string column = lvlInfo["XL3_TABLEHIERLVL_COLUMN"];
                        DataTypes dt = TalmeVio.Data.Properties.Column.GetDataType(de.GetTableColumn(rep.Connection, table, column));
                        // Each value is parsed with its own level's column type and stamped with
                        // that level's table and column, which the plain column path leaves unset.
                        IFilterItem f = CreateFilter(book, dt, decoder, lvlMems[level], "M");
                        f.TableName = table;
                        f.ColumnName = column;
                        AFI.Items.Add(f);
                    }
                    return AFI;
                case "R":
                    return CreateRangeFilter(book, DataTypes.String, mem);
                case "S":
                    return CreateSlicerFilter(book, DataTypes.String, mem);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// M builds a single-value filter, R a filter bound to a worksheet range and S a filter
        /// bound to a dimension slicer; other codes throw NotImplementedException.
        /// </summary>
        private static IFilterItem CreateFilter(WebBook book, DataTypes dt, DataTypeUIHelper decoder, string mem, string type)
        {
            switch (type)
            {
                case "M":
                    return CreateValueFilter(dt, decoder, mem);
                case "R":
                    return CreateRangeFilter(book, dt, mem);
                case "S":
                    return CreateSlicerFilter(book, dt, mem);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Numeric, DateTime and Boolean text is decoded into nullable variables, and every other
        /// data type is kept as a string.
        /// </summary>
        private static IFilterItem CreateValueFilter(DataTypes dt, DataTypeUIHelper decoder, string mem)
        {
            switch (dt)
            {
                case DataTypes.Numeric:
                    DoubleNullFilterItem notSliceFilterDouble = new DoubleNullFilterItem();
                    notSliceFilterDouble.Value = new DoubleNullVariable(decoder.DoubleOrNullFromUIValue(mem));
                    return notSliceFilterDouble;
                case DataTypes.DateTime:
                    DateTimeNullFilterItem notSliceFilterDateTime = new DateTimeNullFilterItem();
                    notSliceFilterDateTime.Value = new DateTimeNullVariable(decoder.DateTimeOrNullFromUIValue(mem));
                    return notSliceFilterDateTime;
                case DataTypes.Boolean:
                    BoolNullFilterItem notSliceFilterBool = new BoolNullFilterItem();
                    notSliceFilterBool.Value = new BoolNullVariable(decoder.BoolOrNullFromUIValue(mem));
                    return notSliceFilterBool;
                default:
                    StringFilterItem notSliceFilterString = new StringFilterItem();
                    notSliceFilterString.Value = new StringVariable(decoder.StringFromUIValue(mem));
                    return notSliceFilterString;
            }
        }

        /// <summary>
        /// The entry is a sheet name and a cell reference joined by an asterisk, and the resolved
        /// range is wrapped in an array variable that matches the data type; any type other than
        /// Numeric, DateTime or Boolean is read as strings.
        /// </summary>
        private static IFilterItem CreateRangeFilter(WebBook book, DataTypes dt, string mem)
        {
            switch (dt)
            {
                case DataTypes.Numeric:
                    DoubleArrayFilterItem rangeFilterDouble = new DoubleArrayFilterItem();
                    rangeFilterDouble.Values = new DoubleRangeVariableArray(MakeRange(book, mem));
                    return rangeFilterDouble;
                case DataTypes.DateTime:
                    DateTimeArrayFilterItem rangeFilterDateTime = new DateTimeArrayFilterItem();
                    rangeFilterDateTime.Values = new DateTimeRangeVariableArray(MakeRange(book, mem));
                    return rangeFilterDateTime;
                case DataTypes.Boolean:
                    BoolArrayFilterItem rangeFilterBool = new BoolArrayFilterItem();
                    rangeFilterBool.Values = new BoolRangeVariableArray(MakeRange(book, mem));
                    return rangeFilterBool;
                default:
                    StringArrayFilterItem rangeFilterString = new StringArrayFilterItem();
                    rangeFilterString.Values = new StringRangeVariableArray(MakeRange(book, mem));
                    return rangeFilterString;
            }
        }

        /// <summary>
        /// The entry is a slicer Guid string, and other text makes new Guid throw FormatException.
        /// The slicer found in the workbook is wrapped together with the workbook in a typed array
        /// variable; the Numeric, DateTime and Boolean variants are nullable, and the string
        /// variant is not.
        /// </summary>
        private static IFilterItem CreateSlicerFilter(WebBook book, DataTypes dt, string mem)
        {
            switch (dt)
            {
                case DataTypes.Numeric:
                    DoubleNullArrayFilterItem inFilterDouble = new DoubleNullArrayFilterItem();
                    inFilterDouble.Values = new DimensionSlicerDoubleNullArrayVariable(book, book.FindDimensionSlicer(new Guid(mem)));
                    return inFilterDouble;
                case DataTypes.DateTime:
                    DateTimeNullArrayFilterItem inFilterDateTime = new DateTimeNullArrayFilterItem();
                    inFilterDateTime.Values = new DimensionSlicerDateTimeNullArrayVariable(book, book.FindDimensionSlicer(new Guid(mem)));
                    return inFilterDateTime;
                case DataTypes.Boolean:
                    BoolNullArrayFilterItem inFilterBool = new BoolNullArrayFilterItem();
                    inFilterBool.Values = new DimensionSlicerBoolNullArrayVariable(book, book.FindDimensionSlicer(new Guid(mem)));
                    return inFilterBool;
                default:
                    StringArrayFilterItem inFilterString = new StringArrayFilterItem();
                    inFilterString.Values = new DimensionSlicerStringArrayVariable(book, book.FindDimensionSlicer(new Guid(mem)));
                    return inFilterString;
            }
        }

        /// <summary>
        /// Only the first two parts are used, so Sheet1*B2:B5 evaluates B2:B5 on the sheet named
        /// Sheet1; text without an asterisk makes Location[1] throw IndexOutOfRangeException.
        /// </summary>
        private static TalmeVio.Model.Range MakeRange(TalmeVio.Model.Workbook book, string cellref)
        {
            string[] Location = cellref.Split('*');  // Split Worksheet-name* and cell-range
            return book.Worksheets[Location[0]].EvaluateRange(Location[1]);
        }
        #endregion
    }
}
