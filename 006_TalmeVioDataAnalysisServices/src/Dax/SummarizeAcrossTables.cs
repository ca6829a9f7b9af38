/*
 * Extends the base table search with hint tables, which are the tables of measure columns in the
 * report's select and where lists. When the smallest covering table is the foreign-key side of
 * more than one relationship that is not one-to-one, the first hint table whose reachable set
 * covers the group is used instead, if any does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.TabularDefinition;
using TalmeVio.Logging;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class SummarizeAcrossTables : SummarizeAcrossTablesBase
    {
        private List<string> _hintTables;

        internal SummarizeAcrossTables(Query qry) :
            base(qry)
        {
            // Distinct table names, with those from select columns first.
            _hintTables = _qry.Report.SelectColumns.OfType<MeasureColumn>().Select(mc => mc.TableName).Union(
                _qry.Report.WhereColumns.OfType<MeasureColumn>().Select(mc => mc.TableName)).Distinct().ToList();
        }

        protected override bool TryFindTable(List<QueryColumnCollection> select, MemberColumn tcol, out int expandAt, out string expandTable)
        {
            if (TryFindExpandTable(select, tcol, out expandAt, out expandTable))
            {
                // Try and find a hint table only if we have more than one option
                var expTbl = expandTable;
                // Counts relationships where the chosen table is the foreign-key side and not
                // one-to-one; with 2 or more, hints are tried, and with 1 the smallest table
                // stays.
                var fkCount = _rels.Where(r => r["XL3_FK_TABLE"] == expTbl && !AccessorBase.SchemaStringToBool(r["XL3_IS_1-1"])).Count();

                if (fkCount > 1)
                {
                    int hintAt;
                    string hintTable;

                    if (TryFindHintTable(select, tcol, out hintAt, out hintTable))
                    {
                        expandAt = hintAt;
                        expandTable = hintTable;
                    }
                }

                return true;
            }
            else
            {
                expandAt = -1;
                expandTable = null;
                return false;
            }
        }

        private bool TryFindHintTable(List<QueryColumnCollection> select, MemberColumn tcol, out int expandAt, out string expandTable)
        {
            expandAt = -1;
            expandTable = null;

            // Hints are tried in list order and groups in select order; the first hint whose
            // reachable set holds every table of a group plus the new column's table wins.
            foreach (var hint in _hintTables)
            {
                for (int selColI = 0; selColI < select.Count; selColI++)
                {
                    var selCol = select[selColI];

                    HashSet<string> reqd = new HashSet<string>(selCol.Select(s => s.ReportColumn.TableName));
                    reqd.Add(tcol.TableName);

                    if(_summarisableTables[hint].IsSupersetOf(reqd))
                    {
                        expandAt = selColI;
                        expandTable = hint;

                        return true;
                    }
                }
            }

            return (expandTable != null);
        }
    }
}
