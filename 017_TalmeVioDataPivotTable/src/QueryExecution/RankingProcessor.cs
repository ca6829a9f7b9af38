/*
 * Picks the top or bottom members or tuples of a set by their measure value. Nulls and zeroes can
 * be dropped first, the rest are sorted, then the list is cut by a fixed count, a percentage of
 * the total, or a running sum. Values come from the base class's executor, and only the keys are
 * returned, in ranked order.
 */
using TalmeVio.Data.ReportDefinition;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    internal class RankingProcessor : SetFunctionProcessor<double?>
    {
        Ranking _ranking;
        
        internal RankingProcessor(string[] hierarchies, Ranking ranking)
            : base(hierarchies)
        {
            _ranking = ranking;
        }

        internal override bool RequiresValues
        {
            get { return true; }
        }

        protected override IEnumerable<T> ProcessValues<T>(CellValue<T,double?>[] values)
        {
            IEnumerable<CellValue<T,double?>> res = values;
            if (_ranking.ExcludeNulls)
            {
                res = res.Where(v => v.Value.HasValue);
            }
            if (_ranking.ExcludeZeroes)
            {
                res = res.Where(v => v.Value != 0.0);
            }
            if (_ranking.IsTop.Value)
            {
                // The default comparer for double? puts null below any number, so kept nulls come
                // last in a top ranking and first in a bottom one.
                res = res.OrderByDescending(v => v.Value);
            }
            else
            {
                res = res.OrderBy(v => v.Value);
            }

            switch (_ranking.RankBy)
            {
                case Ranking.RankByTypes.Count:
                    res = res.Take(_ranking.Count.Value);
                    break;
                case Ranking.RankByTypes.Percent:
                case Ranking.RankByTypes.Sum:
                    {
                        // Percent sums the filtered, sorted values, with nulls adding nothing, and
                        // takes that share of the sum; Sum uses Count itself as the target. E.g.
                        // top values 50, 30, 20 with Percent 60 give a total of 100 * 60 / 100 =
                        // 60.
                        var total = _ranking.RankBy == Ranking.RankByTypes.Percent ? res.Sum(v => v.Value) * _ranking.Count.Value / 100.0 : _ranking.Count.Value;
                        double cumm = 0.0;

                        // The check runs before the current value is added, so the item that
                        // crosses the target is kept. With target 60, 50 is taken (cumm 50), 30 is
                        // taken (cumm 80), and 20 is dropped.
                        res = res.TakeWhile(v => {
                            bool take = cumm < total;
                            cumm += v.Value.GetValueOrDefault();
                            return take;
                        });
                    }
                    break;
            }

            return res.Select(v => v.Key);
        }
    }
}
