/*
 * Rebuilds a cube slice from a dynamic JSON definition. Each item in the definition's collection
 * becomes a hierarchy slice. When the item's hierarchy is a JSON object that yields a range or a
 * non-empty unique name, the slice gets a member picker bound to the connection, and the picked
 * member is stored in the slice map under that hierarchy variable.
 */
namespace TalmeVio.ViewModel.VueControllers
{
    using System.Collections.Generic;

    using Newtonsoft.Json.Linq;

    using TalmeVio.Data;
    using TalmeVio.Logging;
    using TalmeVio.Model;
    using TalmeVio.Resources.Strings;
    using TalmeVio.ViewModel.ViewModels.ReportDefinition;

    public abstract partial class VueController
    {
        #region Helpers

        protected void SetCubeSlice(CubeSliceViewModel slice, Connection conn, Dictionary<string, string> query, dynamic def)
        {
            // A null definition leaves the existing slice unchanged.
            if (def != null)
            {
                slice.Clear();
                slice.Slice.Clear();

                foreach (var item in def.collection)
                {
                    HierarchySliceViewModel h = new HierarchySliceViewModel();

                    IVariable<string> variable = HasProperty(item.hierarchy, "range") ? GetRangeVariableFromJson<IVariable<string>>(item.hierarchy) : new StringVariable((string)item.hierarchy.uniqueName);
                    // Items that fail this check are still added below, but with no context and no
                    // map entry.
                    if (item.hierarchy.GetType() == typeof(JObject) && (variable is StringRangeVariable || !string.IsNullOrEmpty(variable.Value)))
                    {
                        h.SetContext(conn, variable, null, new string[0], new string[0]);
                        SetMemberPickerSelection(h.MemberPicker, query, item.value);

                        slice.Slice[variable] = h.MemberPicker.MemberVariable;
                    }

                    slice.Add(h);
                }
            }
        }

        #endregion
    }
}
