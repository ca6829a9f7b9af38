/*
 * Applies member-property choices, sent as query values and a JSON array, to a hierarchy's
 * property view models, and reads a member's display properties from JSON.
 * SetHierarchyMemberProperties sets the grid's display options when a grid exists, marks each
 * listed property selected with its ordinal, and clears the rest. It then updates the report
 * object and raises the change notification. GetDisplayPropertiesFromJson maps hierarchy names to
 * property names.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using System.Linq;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.VueControllers
{
    public partial class HierarchyVueController : VueController
    {
        protected virtual string SetHierarchyMemberProperties(Dictionary<string, String> query, string json)
        {
            // Member properties
            if (Grid != null)
            {
                // The dictionary indexer throws if either key is missing, and each parse throws on
                // an unrecognised value.
                Grid.MemberPropertyInSeperateCell = Boolean.Parse(query["displayInSeperateCell"]);
                Grid.MemberPropertyDisplayStyle = Enum.ParseEnum<Grid.MemberPropertyDisplayStyles>(query["displayStyle"]);
            }

            var memberPropertiesVm = Hierarchy.MemberProperties.MemberPropertiesView;
            dynamic memberPropertiesSelected = JsonConvert.DeserializeObject(json);

            foreach (MemberPropertiesListViewModel.MemberPropertyViewModel memberPropertyVm in memberPropertiesVm.Cast<MemberPropertiesListViewModel.MemberPropertyViewModel>())
            {
                bool found = false;
                // A property matches only when both name and level unique name equal a JSON
                // entry's; the first match wins.
                foreach (dynamic item in memberPropertiesSelected)
                {
                    if (item.name == memberPropertyVm.Name &&
                        item.levelUniqueName == memberPropertyVm.LevelUniqueName)
                    {
                        memberPropertyVm.Ordinal = item.ordinal;

                        if (!memberPropertyVm.IsSelected)
                            memberPropertyVm.IsSelected = true;

                        found = true;

                        break;
                    }
                }

                // A selected property with no matching JSON entry is cleared, so an empty array
                // deselects all.
                if (!found && memberPropertyVm.IsSelected)
                    memberPropertyVm.IsSelected = false;
            }

            // Runs once, after every view model holds the final selection.
            Hierarchy.MemberProperties.UpdateReportObject();
            OnMemberPropertiesChanged();
            // The result is the JSON string "\"ok\"", quotes included.
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Load a displayProperties field from a json and change it to a Dictionary.
        /// </summary>
        public static Dictionary<string, string> GetDisplayPropertiesFromJson(string json)
        {
            Dictionary<string, string> memberDisplayProperties = new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(json))
            {
                dynamic selectedMember = JsonConvert.DeserializeObject(json);
                // Add throws on a repeated hierarchy, so two entries for the same hierarchy fail
                // rather than overwrite.
                if (selectedMember.displayProperties != null)
                    foreach (dynamic item in selectedMember.displayProperties)
                        memberDisplayProperties.Add((string)item.hierarchy, (string)item.property.name);
            }

            return memberDisplayProperties;
        }
    }
}
