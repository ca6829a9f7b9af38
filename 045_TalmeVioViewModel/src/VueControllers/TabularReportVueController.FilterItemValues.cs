/*
 * Turns one JSON filter selection for a report column into a filter value: a dimension slicer, a
 * worksheet range, a hierarchy member node, a typed primitive or a typed null filter item.
 * GetFilterItemValueFromJson tests these cases in a fixed order and returns the first match,
 * calling GetNullSelectionItem when the selection has no value.
 */
namespace TalmeVio.ViewModel.VueControllers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using TalmeVio.Data;
    using TalmeVio.Data.TabularDefinition;
    using TalmeVio.View;
    using TalmeVio.ViewModel.Tabular;

    public partial class TabularReportVueController : VueController
    {
        private object GetFilterItemValueFromJson(Dictionary<string, string> query, dynamic sel, ColumnViewModel col)
        {
            // The key is parsed once, and the resulting guid serves both the slicer lookup and the
            // parent node search below.
            var isGuid = Guid.TryParse((string)sel.key, out Guid guid);

            // Extract value for filter item from SLICER guid parameter
            if (sel.guid == null && isGuid)
            {
                return _ctrl.GetWorkbook(query).FindDimensionSlicer(guid);
            }

            // Extract value for filters from sheet range addresses eg. {"range":"22|0|||||1"} or  cell address {"range":"0|A2"}
            if (sel.range != null)
            {
                return this.GetRange(query, (string)sel.range.worksheet, (string)sel.range.address);
            }

            if (sel.value == null)
            {
                return GetNullSelectionItem(col);
            }

            string value = sel.value;
            if (col is TableHierarchyViewModel node)
            {
                // When the key is a Guid matching a node, that existing member node is reused;
                // otherwise a new one is built at levelNumber, or level 0 if the selection has
                // none.
                var parentNode = isGuid ? HierarchyVueController.FindParentOlapNode(n => n.Guid == guid, node.Nodes)?.NodeBuilder as TabularMemberNode : null;
                return parentNode ?? new TabularMemberNode(dhl.DataEngine, Editor.Connection, null, node.HierarchyColumn, value, HasProperty(sel, "levelNumber") ? (int)sel.levelNumber : 0);
            }
            // Int is tried before double, so "5" yields int 5, while "5.5" fails this parse and
            // becomes double 5.5.
            if (col.DataType == TalmeVio.Data.DataTypes.Numeric && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
            {
                return intValue;
            }

            if (col.DataType == TalmeVio.Data.DataTypes.Numeric && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double doubleValue))
            {
                return doubleValue;
            }

            if (col.DataType == TalmeVio.Data.DataTypes.Boolean && bool.TryParse(value, out bool boolValue))
            {
                return boolValue;
            }

            if (col.DataType == TalmeVio.Data.DataTypes.DateTime && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTimeValue))
            {
                return dateTimeValue;
            }

            // Values that fail to parse, and other data types, are returned as the raw string.
            return value;
        }

        private IFilterItem GetNullSelectionItem(ColumnViewModel col)
        {
            if (col.DataType != null)
            {
                switch (col.DataType)
                {
                    case TalmeVio.Data.DataTypes.Numeric:
                        return new DoubleNullFilterItem { Value = new DoubleNullVariable() };
                    case TalmeVio.Data.DataTypes.DateTime:
                        return new DateTimeNullFilterItem { Value = new DateTimeNullVariable() };
                    case TalmeVio.Data.DataTypes.Boolean:
                        return new BoolNullFilterItem { Value = new BoolNullVariable() };
                }
            }

            // A null data type or any unlisted type gets an empty string filter item.
            return new StringFilterItem { Value = new StringVariable() };
        }
    }
}
