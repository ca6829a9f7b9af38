/*
 * Renders a repeater as an outer div holding a scrolling inner div, with one nested
 * ViewportSerialiser per item range. Mvc.View.RepeaterSerialiser supplies the worksheet name and
 * the ranges. In each range tuple, Item1 is the item index and Item3 is the cell range. The layout
 * decides each item's CSS display, and Grid layout also inserts line breaks between grid rows.
 * Position attributes and base.Render finish the output.
 */
using System;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using CssWriter = TalmeVio.View.CssWriter;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public class RepeaterSerialiser : FloatingObjectSerialiser
    {
        private readonly WebRepeater _repeater;
        private readonly int _index;

        private readonly SpreadsheetViewState _ssvState;
        /// <summary>
        /// The paddings used for the cells, so that text is not directly on the borders.
        /// </summary>
        private readonly Padding _cssCellPadding;

        public RepeaterSerialiser(WebBook book, int zoom, WebRepeater repeater, int index, SpreadsheetViewState ssvState, Padding cssCellPadding)
            : base(book, zoom)
        {
            _repeater = repeater;
            _index = index;
            _ssvState = ssvState;
            _cssCellPadding = cssCellPadding;
        }

        /// <summary>
        /// Copied onto every nested ViewportSerialiser created in Render.
        /// </summary>
        public bool WriteInteractiveElements { get; set; }

        protected override IFloatingWebObject FloatingObject
        {
            get { return _repeater; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var ser = new Mvc.View.RepeaterSerialiser(null, Book, _repeater);

            var div = new HtmlGenericControl("div");
            div.Attributes["class"] = "xl3-repeater borderbox";
            div.Attributes["sheet"] = ser.WorksheetName;
            div.Attributes["guid"] = _repeater.Guid.ToString();

            if (_repeater.BackColor != Color.Empty)
            {
                div.Style["background-color"] = System.Drawing.ColorTranslator.ToHtml(_repeater.BackColor);
            }
            if (_repeater.BorderColor != Color.Empty)
            {
                // Any chosen border colour is always drawn as a fixed 1px solid border.
                div.Style["border"] = "1px solid " + System.Drawing.ColorTranslator.ToHtml(_repeater.BorderColor);
            }

            var divScroller = new HtmlGenericControl("div");
            divScroller.Attributes["class"] = "xl3-repeater-scroller";
            div.Controls.Add(divScroller);

            string display;
            switch (_repeater.RenderLayout)
            {
                case Repeater.Layouts.HorizontalWrap:
                    display = "inline-block";
                    break;
                case Repeater.Layouts.Horizontal:
                case Repeater.Layouts.Grid:
                    display = "inline-block";
                    // nowrap keeps the inline-block items on one line; for Grid,
                    // line breaks come only from the explicit br elements added per grid row.
                    divScroller.Style["white-space"] = "nowrap";
                    break;
                case Repeater.Layouts.Vertical:
                    display = "block"; //to get 100% width
                    break;
                default:
                    // Any layout not listed here throws, so adding a new enum value needs a case
                    // here.
                    throw new NotImplementedException("Unknown Repeater.Layout");
            }

            // The -1 sentinel suppresses a break before the first row. Example: items at grid rows
            // 0, 0, 1 get a single br, placed before the third item. A break is added each time Y
            // changes, so ranges that are not grouped by row would produce extra breaks.
            var curRow = -1;
            foreach (var range in ser.GetRenderRanges())
            {
                if (_repeater.RenderLayout == Repeater.Layouts.Grid)
                {
                    var gridLocation = _repeater.GetItemGridLocation(range.Item1);
                    if (gridLocation.Y != curRow)
                    {
                        if (curRow != -1)
                        {
                            divScroller.Controls.Add(new LiteralControl("<br/>"));
                        }
                        curRow = gridLocation.Y;
                    }
                }
                var serialiser = new ViewportSerialiser(Book, Zoom, _ssvState, _cssCellPadding);
                // The range is resolved again in Book.Workbook, using the source worksheet's name
                // and the range address.
                serialiser.Range = Book.Workbook.Worksheets[range.Item3.Worksheet.Name].Cells[range.Item3.GetAddress(true, true, false)];
                serialiser.WriteInteractiveElements = WriteInteractiveElements;
                // Each item flows inside its item div rather than being absolutely positioned. Its
                // own container div is suppressed, and merged cells do not grow its range.
                serialiser.SupressContainerDiv = true;
                serialiser.PositionAbsolute = false;
                serialiser.ExpandRangeForMerge = false;

                //this div is both to stop a tooltip popping up oddly near the edges,
                //and to allow each item as a whole to be selected (see .xl3-repeater-item-selected in CSS)
                var divItem = new HtmlGenericControl("div");
                divItem.Attributes["class"] = "xl3-repeater-item";
                // Repeater.Margin is converted to CSS using the window's point-to-pixel ratio.
                divItem.Style["margin"] = CssWriter.GetCss(_repeater.Margin, Book.WindowInfo.PointToPixelRatio);
                divItem.Style["display"] = display;
                // repIdx records the item index taken from the range tuple.
                divItem.Attributes["repIdx"] = range.Item1.ToString();
                divItem.Controls.Add(serialiser);
                divScroller.Controls.Add(divItem);
            }

            AddPositionAttributes(div);
            Controls.Add(div);
            base.Render(writer);
        }
    }
}
