/*
 * Copies settings from a dynamic JSON-style definition onto set-function model objects, and reads
 * or replaces the current dimension's hidden levels as JSON. SetExists stores the measure group,
 * then reuses SetNonEmpty, which rebuilds the shared CubeSlice and turns each slice that has a
 * hierarchy into a dimension carrying its member selection. GetHiddenLevels and SetHiddenLevels
 * read and overwrite Dimension.HiddenLevels.
 */
namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
    using TalmeVio.Model;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using TalmeVio.Data;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.ViewModel.ViewModels;
    using TalmeVio.ViewModel.ViewModels.ReportDefinition;
    public partial class SetFunctionVueController : VueController
    {

        private void SetSubset(Subset subset, dynamic def)
        {
            subset.TakeFrom = Enum.ParseEnum<Subset.TakeFromPlaces>((string)def.takeFrom);
            subset.Count = GetRangeVariableFromJson<IVariable<int>>(def.count);
            // Start is read from the definition only when taking from the tail; for any other
            // place it is fixed at zero.
            subset.Start = subset.TakeFrom != Subset.TakeFromPlaces.Tail ? new IntVariable(0) : GetRangeVariableFromJson<IVariable<int>>(def.start);
        }

        private void SetNonEmpty(SetSliceFunction nonEmpty, Dictionary<string, string> query, dynamic def)
        {
            // Cleared first so a repeated call replaces the slice dimensions instead of appending
            // to them.
            nonEmpty.Slice.Clear();
            SetCubeSlice(CubeSlice, Connection, query, def.slice);
            foreach (HierarchySliceViewModel slice in CubeSlice)
            {
                // Slices with a null or empty hierarchy are skipped and add no dimension.
                if (!string.IsNullOrEmpty(slice.Hierarchy))
                {
                    Dimension dim = dhl.DataEngine.InitDimension(Connection, slice.Hierarchy);
                    dim.MemberSelections.Add(slice.MemberPicker.GetMemberSelection());
                    nonEmpty.Slice.Add(dim);
                }
            }
        }

        private void SetExists(Exists exists, Dictionary<string, string> query, dynamic def)
        {
            exists.MeasureGroup = def.measureGroup;
            SetNonEmpty(exists, query, def);
        }

        private void SetAggregate(AggregateSetMember aggregate, dynamic def)
        {
            aggregate.Caption = (string)def.caption;
            aggregate.Type = Enum.ParseEnum<AggregateTypes>((string)def.aggregateType);
        }

        private string GetHiddenLevels()
        {
            string uniqueName = Dimension.UniqueName;
            // Levels are sorted by LEVEL_NUMBER parsed as an integer, so 10 follows 2; each entry
            // also flags whether the level is currently hidden.
            var levels = dhl.DataEngine.GetHierLevels(Connection, uniqueName).OrderBy(l => int.Parse(l["LEVEL_NUMBER"])).Select(lvl => new { u = lvl["LEVEL_UNIQUE_NAME"], c = lvl["LEVEL_CAPTION"], selected = Dimension.HiddenLevels.Contains(lvl["LEVEL_UNIQUE_NAME"]) });
            return JsonConvert.SerializeObject(levels);
        }

        private string SetHiddenLevels(string json)
        {
            var levels = ((JArray)JsonConvert.DeserializeObject(json)).ToObject<List<string>>();
            // The whole list is replaced, and any duplicates in the input are kept as given.
            Dimension.HiddenLevels.Clear();
            Dimension.HiddenLevels.AddRange(levels);
            return JsonConvert.SerializeObject("ok");
        }
    }
}
