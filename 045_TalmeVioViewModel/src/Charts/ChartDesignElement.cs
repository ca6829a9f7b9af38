using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model.Charting;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// One entry of the chart design element picker: the element, its localised caption and the
    /// group (GroupName) the picker lists it under.
    /// </summary>
    public class ChartDesignElement
    {
        private ChartDesignElement(ChartDesignElements element, string groupName)
        {
            Element = element;
            GroupName = groupName;
        }

        public ChartDesignElements Element { get; }

        public string Caption => EnumViewModelHelper.GetLocalCaption(Element);

        public string GroupName { get; }

        /// <summary>
        /// Every element except None, in enum order, grouped into titles, axes, legend and labels,
        /// series and overlays.
        /// </summary>
        public static List<ChartDesignElement> Elements()
        {
            return Enum.GetOrderedValues<ChartDesignElements>().Where(e => e != ChartDesignElements.None)
                .Select(e => new ChartDesignElement(e, GetGroupName(e))).ToList();
        }

        private static string GetGroupName(ChartDesignElements element)
        {
            switch (element)
            {
                case ChartDesignElements.Description:
                case ChartDesignElements.ColumnTitle:
                case ChartDesignElements.RowTitle:
                    return "Titles";
                case ChartDesignElements.XAxis:
                case ChartDesignElements.YAxis:
                case ChartDesignElements.Y2Axis:
                    return "Axes";
                case ChartDesignElements.Legend:
                case ChartDesignElements.Label:
                case ChartDesignElements.Tooltip:
                    return "Legend and labels";
                case ChartDesignElements.OverlayTitle:
                case ChartDesignElements.OverlayLabel:
                    return "Overlays";
                default:
                    return "Series";
            }
        }
    }
}
