/*
 * Builds a read-only description of one hierarchy for display, with the OK and Cancel buttons
 * hidden. The constructor copies the caption, unique name, type and default member straight from
 * the Dimension. It then asks DataEngine.GetHierProps for a property dictionary and takes the
 * cardinality and description from it. Each public property carries localized caption and
 * description attributes keyed by resource names.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.ViewModels
{
    public class HierarchyInformationViewModel : ViewModelBase
    {
        public override string HelpUrl => "https://help.example/hierarchy-information";

        public HierarchyInformationViewModel(Connection connection, Dimension hierarchy)
        {
            // For example, caption "Sales" and unique name "[Sales]" give "Sales ([Sales])".
            DisplayName = hierarchy.Caption + @" (" + hierarchy.UniqueName + @")";

            IsOkVisible = IsCancelVisible = false;

            UniqueName = hierarchy.UniqueName;
            Caption = hierarchy.Caption;
            Type = hierarchy.DimensionType.ToString();
            DefaultMember = hierarchy.DefaultMember;

            // The lookup runs once, here; later changes on the server are not reflected in these
            // properties.
            Dictionary<string, string> temp = DataEngine.GetHierProps(connection, hierarchy.UniqueName);

            // A missing cardinality shows localized "unknown" text, while a missing description
            // becomes an empty string.
            if (!temp.TryGetValue("HIERARCHY_CARDINALITY", out var cardSize))
            {
                cardSize = TextResources.GetString("hierInfoUnknown");
            }

            Cardinality = cardSize;
            if (!temp.TryGetValue("DESCRIPTION", out var desc))
            {
                desc = string.Empty;
            }
            Description = desc;
        }

        public string DisplayName { get; }

        [LocalisedDisplayName("hierInfo_UniqueName_Caption")]
        [LocalisedDescription("hierInfo_UniqueName_Description")]
        public string UniqueName { get; }

        [LocalisedDisplayName("hierInfo_Caption_Caption")]
        [LocalisedDescription("hierInfo_Caption_Description")]
        public string Caption { get; }

        [LocalisedDisplayName("hierInfo_Type_Caption")]
        [LocalisedDescription("hierInfo_Type_Description")]
        public string Type { get; }

        [LocalisedDisplayName("hierInfo_DefaultMember_Caption")]
        [LocalisedDescription("hierInfo_DefaultMember_Description")]
        public string DefaultMember { get; }

        [LocalisedDisplayName("hierInfo_Cardinality_Caption")]
        [LocalisedDescription("hierInfo_Cardinality_Description")]
        public string Cardinality { get; }

        [LocalisedDisplayName("hierInfo_Description_Caption")]
        [LocalisedDescription("hierInfo_Description_Description")]
        public string Description { get; }
    }
}
