/*
 * Describes one predefined business table template as a selectable list item whose value is the
 * template type. The constructor derives a localised description and a preview image name from the
 * type's name. It then switches on the type to set which scenario, date and indicator features the
 * template uses. HasScenarioHierarchy and HasDateHierarchy are computed from those flags rather
 * than stored.
 */
using TalmeVio.Data;
using static TalmeVio.Model.BusinessTableTemplate;

namespace TalmeVio.ViewModel
{
    public class PredfinedTemplate : ListItemViewModel<PredefinedTypes>
    {
        public PredfinedTemplate(ApplicationContext context, PredefinedTypes type, string name)
            : base(context, name, type, null)
        {
            // The resource key is built from the enum name; YearOnYear, for example, reads
            // BusinessTableTemplateTypes_YearOnYear_Description.
            Description = GetString($"BusinessTableTemplateTypes_{type.ToString()}_Description");

            // Only a name is built here, following the same pattern as the description key.
            ImageName = $"BusinessTableTemplateTypes_{type.ToString()}_Preview";

            // Types not listed below keep every flag false, so both derived hierarchy properties
            // are false for them too.
            switch (type)
            {
                // This case leaves HasDateScenarioToggle false, so the toggle stays hidden for
                // this template.
                case PredefinedTypes.ActualPlanVariance:
                    HasActual = HasPlan = true;
                    break;
                case PredefinedTypes.ActualsTrendWithPeriod:
                    HasActual = HasForecast = true;
                    HasDateScenarioToggle = true;
                    break;
                case PredefinedTypes.ActualPlanForecastOverTime:
                    HasActual = HasPlan = HasForecast = true;
                    HasDateScenarioToggle = true;
                    break;
                case PredefinedTypes.ActualForecastVarianceHTML:
                    HasActual = HasForecast = true;
                    HasDateScenarioToggle = true;
                    break;
                case PredefinedTypes.ActualPlanVarianceHTML:
                    // The only case that sets HasCurrentYear and HasCurrentYearCount; it does not
                    // enable the date and scenario toggle.
                    HasCurrentYear = HasCurrentYearCount = HasForecast = HasActual = HasPlan = true;
                    ShowAccountIndicator = true;
                    break;
                case PredefinedTypes.LightheadedPYvAC:
                    HasActual = true;
                    ShowAccountIndicator = true;
                    HasDateScenarioToggle = true;
                    break;
                case PredefinedTypes.LightheadedPlvAC:
                    HasActual = HasPlan = true;
                    ShowAccountIndicator = true;
                    HasDateScenarioToggle = true;
                    break;
                case PredefinedTypes.LightheadedForecastvAC:
                    HasActual = HasForecast = true;
                    ShowAccountIndicator = true;
                    HasDateScenarioToggle = true;
                    break;
                case PredefinedTypes.YearOnYear:
                    // Setting HasCurrentMonth makes HasDateHierarchy true for this type.
                    HasCurrentMonth = HasActual = HasForecast = true;
                    break;
            }
        }

        public bool HasActual { get; private set; }

        public bool HasPlan { get; private set; }

        public bool HasForecast { get; private set; }

        public bool HasCurrentYear { get; private set; }

        public bool HasCurrentYearCount { get; private set; }

        public bool HasCurrentMonth { get; private set; }

        public bool HasScenarioHierarchy
        {
            // True for every type handled in the constructor, since each case sets at least
            // HasActual.
            get { return HasActual || HasPlan || HasForecast; }
        }

        public bool HasDateHierarchy
        {
            // HasCurrentYearCount is not included, though the one case that sets it also sets
            // HasCurrentYear.
            get { return HasCurrentYear || HasCurrentMonth; }
        }

        public bool ShowAccountIndicator { get; private set; }

        /// <summary>
        /// The description of the <seealso cref="BusinessTableTemplate">template</seealso>
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The image for the <seealso cref="BusinessTableTemplate">template</seealso>
        /// </summary>
        public string ImageName { get; private set; }

        /// <summary>
        /// Whether to show the Account / Date / Scenario radio buttons
        ///   they aren't shown for exceptions templates - since they define their vertical components - and only have one option.
        /// </summary>
        public bool HasDateScenarioToggle { get; private set; }
    }
}
