using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms.Integration;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// The embedded sheet object that holds one WPF control (slicer, annotation, chart, data-entry
    /// drop-down) through an ElementHost.
    /// </summary>
    [ComVisible(true), Guid("5B0B6D3E-2C3B-4C57-9A1E-3D4E0F6B8A21"), ProgId("TalmeVio.ExcelWPFContainer"), ClassInterface(ClassInterfaceType.None)]
    public class ExcelWPFContainer : ExcelResizeableControl, IExcelWPFContainer
    {
        private readonly ElementHost _host = new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill };

        public ExcelWPFContainer()
        {
            Controls.Add(_host);
            InitialiseExcelResizeableControl();
        }

        public object ContainedControl => _host.Child;

        public override Guid Guid => (ContainedControl as IGuidObject)?.Guid ?? base.Guid;

        internal void SetContainedControl(object wpfControl)
        {
            _host.Child = wpfControl as System.Windows.UIElement;
        }

        public bool ShapeVisible
        {
            get { return Shape != null && Shape.Visible == Microsoft.Office.Core.MsoTriState.msoTrue; }
            set
            {
                if (Shape != null)
                    Shape.Visible = value ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
            }
        }

        /// <summary>Passes the Excel window's new usable size (points) on to the contained control.</summary>
        public void ExcelResized(SizeF sizeF)
        {
            (ContainedControl as Wpf.Controls.Excel.ExcelResizeableControl)?.OnResize(sizeF);
        }

        /// <summary>The workbook the container's sheet belongs to.</summary>
        public TalmeVio.Excel.Model.Workbook Book { get; private set; }

        /// <summary>Takes the workbook set (when none is set yet) and the workbook the container sits in.</summary>
        public void SetObjects(object wbs, object wb)
        {
            if (WorkbookSet == null)
                WorkbookSet = wbs as TalmeVio.Excel.Model.WorkbookSet;
            Book = wb as TalmeVio.Excel.Model.Workbook;
        }
    }
}
