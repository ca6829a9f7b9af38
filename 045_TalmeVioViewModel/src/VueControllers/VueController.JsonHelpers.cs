/*
 * Helpers that move data between JSON and the controller's view models and workbook: checking JSON
 * properties, validating typed range addresses, resolving cells, listing fonts, looking up
 * localized text and shaping cube slices for serialization. Each range check builds a fresh
 * RangeViewModel, and GetCubeSliceJson calls GetSliceJson for every hierarchy slice it contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class VueController
    {
        public static bool HasProperty(dynamic tocheck, string name)
        {
            // Returns false for any non-JObject input, for a missing key, and for a key whose
            // value is JSON null.
            return tocheck is JObject jsonObject && jsonObject.TryGetValue(name, out JToken token) && token.ToObject<object>() != null;
        }

        /// <summary>
        /// A connection definition read back from an uploaded connection file carries its SAP HANA
        /// tenant fields; one built in the connection editor does not.
        /// </summary>
        protected static bool IsUploadedConnection(string json)
        {
            // Any JSON whose top level is not an object also yields false here.
            return HasProperty(JsonConvert.DeserializeObject(json), "isSapHanaMultiTenant");
        }

        private string CheckRange(Dictionary<string, string> query, string json)
        {
            dynamic parsed = JsonConvert.DeserializeObject(json);
            var vm = new RangeViewModel(dhl, true);

            // The typed address arrives in the payload's value field, and the check also fills
            // vm.Range and vm.Value used below.
            var check = vm.CheckTypedAddress((string)parsed.value);

            dynamic setrange = null;

            if (check) {
                setrange = new
                {
                    range = new { address = vm.Range.AddressForFormula, sheetname = vm.Range.Worksheet.Name },
                    value = vm.Value
                };
            }

            // A failed check leaves setrange null, so the caller receives the JSON text "null"
            // rather than an object.
            return JsonConvert.SerializeObject(setrange);
        }

        protected bool CheckRange(dynamic rangeDef, out RangeViewModel vm)
        {
            vm = new RangeViewModel(dhl, true);

            // A present range.address wins over value; with neither, the result is false and vm
            // stays unchecked.
            if (HasProperty(rangeDef, "range") && rangeDef.range.address != null) {
                return vm.CheckTypedAddress((string)rangeDef.range.address);
            }

            if (HasProperty(rangeDef, "value") && rangeDef.value != null) {
                return vm.CheckTypedAddress((string)rangeDef.value);
            }

            return false;
        }
        
        protected Range GetRange(Dictionary<string, string> query, string worksheetName, string address)
        {
            return _ctrl.GetWorkbook(query).Worksheets[worksheetName].Cells[address];
        }

        private string GetFonts()
        {
            // Font names are sorted by their string form and returned as a JSON array of strings.
            return JsonConvert.SerializeObject(from f in Fonts.SystemFontFamilies orderby f.ToString() select f.ToString());
        }

        protected string GetString(string key)
        {
            return TextResources.GetString(key, dhl.Settings.LanguageID);
        }

        protected dynamic GetCubeSliceJson(CubeSliceViewModel s)
        {
            // A null slice yields an object whose fields are all null instead of throwing.
            return new
            {
                connectionId = s?.Connection.Id,
                canUserAddRows = s?.CanUserAddRows,
                canUserDeleteRows = s?.CanUserDeleteRows,
                canUserEditHierarchy = s?.CanUserEditHierarchy,
                canUserPickHierarchyRange = s?.CanUserPickHierarchyRange,
                hierarchies = s?.Select(hierslice => GetSliceJson(hierslice))
            };
        }

        protected dynamic GetSliceJson(HierarchySliceViewModel s)
        {
            return new
            {
                name = s.Hierarchy,
                picker = s.HierarchyPicker.UseRange ? GetRangeVariableJson(s.HierarchyPicker) : new { hierarchy = s.HierarchyPicker.SelectedHierarchy, value = s.HierarchyPicker.SelectedValue },
                members = GetMemberPickerSelectionJson(s.MemberPicker)
            };
        }

    }
}
