using System.Windows;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    public partial class NewSmallmultipleView
    {
        /// <summary>
        /// What the chart page reported under the mouse at the last right-click (the element's type and the indexes
        /// of its category, series, row, column or trendline, -1 where none), and the chart values at that pixel.
        /// </summary>
        private partial class ChartContextMenuHandler
        {
            private readonly FrameworkElement view;
            private readonly NewSmallmultipleView smcView;
            private object dataContext;

            public ChartContextMenuHandler(FrameworkElement view, NewSmallmultipleView smcView, SmallMultipleViewModel viewModel)
            {
                this.view = view;
                this.smcView = smcView;
                this.dataContext = viewModel;
            }

            /// <summary>The element type the page names: point, area, title, categorylabel, legenditem or legenditemtrendline.</summary>
            public string TargetType { get; private set; }

            public int CategoryIndex { get; private set; } = -1;
            public int SeriesIndex { get; private set; } = -1;
            public int RowIndex { get; private set; } = -1;
            public int ColumnIndex { get; private set; } = -1;
            public int TrendlineIndex { get; private set; } = -1;

            public double CategoryFromPixel { get; private set; }
            public double ValueFromPixel { get; private set; }
            public double ValueXFromPixel { get; private set; }

            public bool IsPoint => TargetType == "point";
            public bool IsAreaSelected => TargetType == "area";
            public bool IsTitle => TargetType == "title";
            public bool IsCategoryLabel => TargetType == "categorylabel";
            public bool IsLegendItemStandard => TargetType == "legenditem";
            public bool IsLegendItemTrendline => TargetType == "legenditemtrendline";

            /// <summary>A series is selected through one of its points or its legend item.</summary>
            public bool IsSeriesSelected => (IsPoint || IsLegendItemStandard) && SeriesIndex != -1;
        }
    }
}
