/*
 * Flattens a filter tree into pairs of leaf filter and its values. Combination filters are walked
 * depth first, a single-value filter yields its one boxed value, an array filter yields its own
 * value sequence, and any other filter type yields nothing.
 */
using System.Collections.Generic;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.Common
{
    static class TabularQueryBuilder
    {
        public static IEnumerable<(IFilterItem, IEnumerable<object>)> GetFilterValues(IFilterItem item)
        {
            var combo = item as CombinationFilterItem;
            if (combo != null)
            {
                foreach (var innerItem in combo.Items)
                {
                    foreach (var value in GetFilterValues(innerItem))
                        yield return value;
                }
            }
            else
            {
                var valueItem = item as IFilterValueItem;
                if (valueItem != null)
                {
                    // The single value is wrapped in a one-element array so single and array
                    // filters give the same pair shape.
                    yield return (item, new object[] { valueItem.ValueBoxed });
                }
                else
                {
                    var arrayItem = item as IArrayFilterItem;
                    if (arrayItem != null)
                    {
                        yield return (item, arrayItem.ValuesBoxed);
                    }
                }
            }
        }
    }
}
