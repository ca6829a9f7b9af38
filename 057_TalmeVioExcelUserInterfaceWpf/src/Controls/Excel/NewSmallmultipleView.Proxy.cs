namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    public partial class NewSmallmultipleView
    {
        /// <summary>
        /// The host object the chart page sees as "xl3excel" (see MapView.XL3ExcelMapProxy): it tells whether the view
        /// is waiting for the page to draw an update it sent.
        /// </summary>
        public class XL3ExcelProxy
        {
            private NewSmallmultipleView _excelControl;

            internal XL3ExcelProxy(NewSmallmultipleView excelControl)
            {
                _excelControl = excelControl;
            }

            /// <summary>
            /// Set when an update goes to the page, before it has been drawn.
            /// </summary>
            public bool WaitingForRender { get; set; }
        }
    }
}
