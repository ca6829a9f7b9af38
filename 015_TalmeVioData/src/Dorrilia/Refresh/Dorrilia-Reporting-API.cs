/*
 * JSON shapes for the dashboard elements returned by a formula drilldown and for task progress. A
 * dashboard element carries its type, position and value, plus a view definition. That view
 * definition's column, row and page axes each nest an axis definition, its selection rules and an
 * element axis of dimension and item identifiers.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace TalmeVio.Data.Dorrilia.Refresh
{    
    public class FormulaDrilldownDashboardElement
    {
        /// <summary>
        /// EnumMember gives each type its wire string, such as PAGE_SELECTOR for PageSelector.
        /// Newtonsoft uses these strings only when a string enum converter is applied; otherwise it
        /// writes the numeric value.
        /// </summary>
        public enum DashboardElementTypes
        {
            [EnumMember(Value = "GRID")]
            Grid,
            [EnumMember(Value = "CHART")]
            Chart,
            [EnumMember(Value = "TEXT")]
            Text,
            [EnumMember(Value = "CELL")]
            Cell,
            [EnumMember(Value = "PAGE_SELECTOR")]
            PageSelector,
            [EnumMember(Value = "BUTTON")]
            Button,
            [EnumMember(Value = "STATIC_TEXT")]
            StaticText,
            [EnumMember(Value = "IMAGE")]
            Image
        }

        public DashboardElementTypes dashboardElementType;
        public bool displayTooltipIco;
        public string layoutPosition;
        public string value;
        public FormulaDrilldownViewDefinition viewDefinition;
    }

    public class FormulaDrilldownViewDefinition
    {
        public FormulaDrilldownAxisSpecification columnAxisSpecification;
        public FormulaDrilldownAxisSpecification rowAxisSpecification;
        /// <summary>
        /// A view has one column axis and one row axis but any number of page axes.
        /// </summary>
        public FormulaDrilldownAxisSpecification[] pageAxisSpecifications;

        public string[] staticContextIdentifiers;
    }

    public class FormulaDrilldownAxisSpecification
    {
        public class AxisDefinition
        {
            public string type;
            public SelectionDefinition selectionDefinition;
        }

        public class SelectionDefinition
        {
            public SelectionRule[] selectionRules;
        }

        public class SelectionRule
        {
            public string modifier;
            public ElementAxis elementAxis;
        }

        public class ElementAxis
        {
            public string type;
            public string[] dimensionIdentifiers;
            public string[][] itemIdentifiers;
        }

        public AxisDefinition axisDefinition;
    }

    // wrapper class for ProgressResponse results
    public class ProgressResponse
    {
        public ProgressResult result;
    }

    public class ProgressResult
    {
        public double progress;
    }
}
