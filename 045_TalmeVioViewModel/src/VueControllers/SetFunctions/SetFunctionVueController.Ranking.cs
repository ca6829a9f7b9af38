using System;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
    /// <summary>
    /// Controls set functions
    /// </summary>
    public partial class SetFunctionVueController  : VueController
    {
        private void SetRanking(Ranking rank, Dictionary<string, string> query, dynamic def)
        {
            //save dimensions selection on top/bottom
            rank.IsTop = GetRangeVariableFromJson<IVariable<bool>>(def.isTop);

            //ensure that it is a selection not a range
            var topVar = rank.IsTop as BoolRangeVariable;
            // A ranking direction must be a single selection, so a parsed bool range is rebuilt
            // over its own Range with the labels "top" and "bottom". Any other IVariable<bool> is
            // kept as parsed.
            if (topVar != null) rank.IsTop = new BoolRangeVariable(topVar.Range, "top", "bottom");

            rank.Count = GetRangeVariableFromJson<IVariable<int>>(def.count);
            // The cast to string means rankBy must be a JSON string.
            rank.RankBy = Enum.ParseEnum<Ranking.RankByTypes>((string)def.rankBy);
            // The JSON field names differ here: excludeZeros maps to ExcludeZeroes and excludeNull
            // maps to ExcludeNulls.
            rank.ExcludeZeroes = (bool)def.excludeZeros;
            rank.ExcludeNulls = (bool)def.excludeNull;

            //ranking slice selection
            SetSlice(rank.Slice, query, def.measure, def.slice);        
        }
    }
}
