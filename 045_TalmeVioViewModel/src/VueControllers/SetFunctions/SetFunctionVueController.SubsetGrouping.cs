/*
 * Copies a subset grouping's settings from a dynamic definition onto a SubsetGrouping. It sets the
 * aggregate caption and flags first, then an optional aggregate function and always-shown member.
 * It then fills only the part that matches the grouping's type: ranking, filter or custom member
 * selections.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Model;
using TalmeVio.Repository;

namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
    public partial class SetFunctionVueController : VueController
    {
        private void SetSubsetGrouping(SubsetGrouping group, Dictionary<string, string> query, dynamic def)
        {
            group.AggregateMemberCaption = (string)def.aggregate.caption;
            group.GroupAtStart = (bool)def.aggregate.groupAtStart;
            group.GroupSubset = (bool)def.aggregate.groupSubset;

            if (def.aggregate.function != null)
            {
                // Parsed only when present, so a definition without a function keeps the group's
                // current AggregateFunction.
                group.AggregateFunction = Enum.ParseEnum<AggregateTypes>((string)def.aggregate.function);
            }

            // Reset first so that a definition without alwaysShowMember leaves no member from an
            // earlier setting.
            group.AlwaysShowMember = null;
            if (def.aggregate.alwaysShowMember != null)
            {
                // Points the shared Picker at the view model's dimension, applies the selection,
                // and then reads the resolved item back from the Picker.
                Picker.SetDimension(ViewModel.Dimension, null);
                SetMemberPickerSelection(Picker, query, def.aggregate.alwaysShowMember);
                group.AlwaysShowMember = Picker.GetMemberSelection().Item;
            }

            if (group.Type == SubsetGrouping.SubsetGroupingTypes.Ranking)
                SetRanking(group.Ranking, query, def.ranking);
            else if (group.Type == SubsetGrouping.SubsetGroupingTypes.Filter)
                SetFilter(group.Filter, query, def.filter);
            else // custom selections
            {
                // The current CustomSelections object is passed in, and its list is then cleared
                // and refilled in place rather than replaced.
                var custom = _hierCtrl.GetMemberSelectionsFromJson(_ctrl.GetWorkbook(query), Connection, null, def.custom.memberSelections, group.CustomSelections);
                group.CustomSelections.MemberSelections.Clear();
                group.CustomSelections.MemberSelections.AddRange(custom);
            }
        }
    }
}
