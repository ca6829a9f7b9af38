/*
 * Shows a borderless, always-on-top hover preview for one workbook item. The constructor keeps
 * only the tab that fits the item, and for a grid it builds the preview by finding the worksheet
 * that holds the grid, copying the grid's data range to the clipboard as a bitmap through Excel
 * interop, and reading it back. ShowPopup starts a one-second delay, and the popup appears only if
 * the cursor is still inside the given rectangle when the delay ends. Once visible, the form moves
 * to the cursor, sets its size to 500x200, and checks every 200 ms whether the cursor has left,
 * hiding itself when it has.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Controls.WorkbookExplorer
{
    public partial class WorkbookItemPopup : BaseForm
    {
        private WorkbookItem _item;
        private System.Windows.Forms.Timer _showTimer;
        private System.Windows.Forms.Timer _checkMouseTimer;
        private RectangleF _mouseRect;
        private Action _afterPopup;

        public WorkbookItemPopup(WorkbookItem item, TalmeVio.Excel.Model.Workbook book)
        {
            InitializeComponent();

            _item = item;

            TopMost = true;

            panelMain.Title = item.GetCaption(book);

            // The designer adds both tabs, so clearing and re-adding leaves only the tab for the
            // item's kind. An item that is neither a grid nor a slicer ends up with no tabs.
            tabControl1.TabPages.Clear();

            if (item.IsGrid)
            {
                tabControl1.TabPages.AddRange(new TabPage[] { tabGridOverview });
                picGrid.Image = GeneratePreview(item.Grid.GetDataArea(), book, item);
            }
            else if (item.IsSlicer)
            {
                tabControl1.TabPages.AddRange(new TabPage[] { tabSlicerOverview });

                var ws = GetWorksheet(book, item);
                if (ws != null)
                {
                    var slicer = ws.GetOleObject<IDimensionSlicer>((t) => t.Guid == item.Slicer.Guid);
                }
            }

        }

        /// <summary>
        /// Scans worksheets in order and returns the first one whose grids (for grid items) or
        /// dimension slicers (for slicer items) contain the item. Returns null when none does.
        /// </summary>
        private TalmeVio.Excel.Model.Worksheet GetWorksheet(TalmeVio.Excel.Model.Workbook book, WorkbookItem item)
        {
            TalmeVio.Excel.Model.Worksheet ret = null;

            foreach (TalmeVio.Excel.Model.Worksheet ws in book.Worksheets)
            {
                if (item.IsGrid && ws.Grids.Contains(item.Grid))
                {
                    ret = ws;
                    break;
                }
                else if(item.IsSlicer && ws.AllDimensionSlicers.Contains(item.Slicer))
                {
                    ret = ws;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// A null result leaves picGrid without an image.
        /// </summary>
        private Image GeneratePreview(Rectangle rectangle, TalmeVio.Excel.Model.Workbook book, WorkbookItem item)
        {
            var ws = GetWorksheet(book, item);
            if(ws != null)
            {
                return GeneratePreview(TalmeVio.Excel.Model.Range.Convert(ws.Cells[rectangle]));
            }
            
            return null;
        }

        /// <summary>
        /// CopyPicture puts a screen-appearance bitmap on the system clipboard. The image is read
        /// back only when the call returns a bool and the clipboard holds an image; otherwise the
        /// result is null.
        /// </summary>
        private Image GeneratePreview(Range range)        {            var retr = range.ExcelRange.CopyPicture(Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen, Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlBitmap);            if (retr is bool)            {                if (Clipboard.ContainsImage())                {                    return Clipboard.GetImage();                }            }            return null;        }

        private Image GeneratePreview(Microsoft.Office.Interop.Excel.Shape shape)
        {
            shape.CopyPicture(Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen, Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlBitmap);
            if (Clipboard.ContainsImage())
            {
                return Clipboard.GetImage();
            }
            return null;
        }

        public void ShowPopup(RectangleF mouseRectangle, Action afterPopup)
        {
            // Does nothing while the popup is visible or a show delay is still running, so
            // repeated hover events do not stack timers.
            if (!Visible && (_showTimer == null || !_showTimer.Enabled))
            {
                _mouseRect = mouseRectangle;

                _showTimer = new Timer();
                _showTimer.Interval = 1000;
                _showTimer.Tick += _showTimer_Tick;
                _afterPopup = afterPopup;

                _showTimer.Enabled = true;
            }
        }

        private void _showTimer_Tick(object sender, EventArgs e)
        {
            // The timer is one-shot: it disables and drops itself before anything else.
            // Cursor.Position is in screen coordinates, so the rectangle must be too. For example,
            // with a rectangle at (100,100) of size 50x20, a cursor at (120,110) shows the popup,
            // and a cursor at (200,110) does not.
            _showTimer.Enabled = false;
            _showTimer = null;

            Point p = Cursor.Position;
            if (_mouseRect.Contains(p))
            {
                Visible = true;

                if (_afterPopup != null)
                {
                    _afterPopup();
                }
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (this.Visible)
            {
                Location = Cursor.Position;

                // This size overrides the designer's 446x249 client size.
                Width = 500;
                Height = 200;

                // Create a timer to test when the mouse leaves this control.
                _checkMouseTimer = new Timer();
                _checkMouseTimer.Interval = 200;
                _checkMouseTimer.Tick += _timer_Tick;
                _checkMouseTimer.Enabled = true;
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer, clearing it and hiding the form let a later ShowPopup call pass
            // its visibility check again.
            if (DesktopBounds.Contains(Cursor.Position) == false)
            {
                _checkMouseTimer.Enabled = false;
                _checkMouseTimer = null;
                Hide();
            }
        }

    }
}
