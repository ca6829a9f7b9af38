using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// Base of the controls that sit on a worksheet as embedded objects (map, pager, Power BI
    /// views). Insert places one on a sheet by its ProgId; InsertWpf places a WPF control inside an
    /// ExcelWPFContainer. Sizes are in points on the sheet and in pixels on the control.
    /// </summary>
    public abstract class ExcelResizeableControl : ExcelUserControl, IExcelResizeableControl
    {
        private readonly Guid _guid = Guid.NewGuid();
        private bool _moveAndSizeEnabled;

        protected Control MoveHandle { get; } = new Panel { Size = new Size(8, 8), Cursor = Cursors.SizeAll, Visible = false };
        protected Control ResizeHandle { get; } = new Panel { Size = new Size(8, 8), Cursor = Cursors.SizeNWSE, Visible = false };
        protected Control RangeHandle { get; } = new Panel { Size = new Size(8, 8), Visible = false };

        /// <summary>Adds the move, resize and range handles; derived constructors call it after their own controls.</summary>
        protected void InitialiseExcelResizeableControl()
        {
            Controls.Add(MoveHandle);
            Controls.Add(ResizeHandle);
            Controls.Add(RangeHandle);
            PlaceHandles();
        }

        private void PlaceHandles()
        {
            MoveHandle.Location = new Point(0, 0);
            ResizeHandle.Location = new Point(Width - ResizeHandle.Width, Height - ResizeHandle.Height);
            RangeHandle.Location = new Point(Width - RangeHandle.Width, 0);
        }

        protected override void OnResize(EventArgs e)
        {
            PlaceHandles();
            base.OnResize(e);
        }

        public virtual Guid Guid => _guid;

        /// <summary>Set by the add-in while it recreates the objects saved in a workbook being opened.</summary>
        public static bool IsLoading { get; set; }

        /// <summary>Raised, with the new control as sender, when Insert has placed a control on a sheet.</summary>
        public static event EventHandler Inserted;

        protected virtual TalmeVio.Model.IFloatingObject FloatingObject => null;

        /// <summary>When on, the handles show and the control can be moved and sized on the sheet.</summary>
        public virtual bool MoveAndSizeEnabled
        {
            get { return _moveAndSizeEnabled; }
            set
            {
                _moveAndSizeEnabled = value;
                MoveHandle.Visible = ResizeHandle.Visible = RangeHandle.Visible = value;
            }
        }

        public bool MoveAndSizeAll { get; set; }

        public float DpiX { get { using (var g = CreateGraphics()) return g.DpiX; } }
        public float DpiY { get { using (var g = CreateGraphics()) return g.DpiY; } }

        /// <summary>Points per pixel across and down.</summary>
        public float XUnitScaling => 72f / DpiX;
        public float YUnitScaling => 72f / DpiY;

        /// <summary>The worksheet the control's shape sits on; null while not embedded.</summary>
        public TalmeVio.Excel.Model.Worksheet Worksheet => IsEmbeddedInSheet ? TopLeftCell.Worksheet as TalmeVio.Excel.Model.Worksheet : null;

        /// <summary>The control's rectangle on the sheet in points, from its shape, else from its pixel size.</summary>
        public RectangleF GetBounds()
        {
            if (Shape != null)
                return new RectangleF((float)Shape.Left, (float)Shape.Top, (float)Shape.Width, (float)Shape.Height);
            return new RectangleF(0, 0, Width * XUnitScaling, Height * YUnitScaling);
        }

        public virtual void Initialise(bool usingCppControlShim)
        {
            _usingCppControlShim = usingCppControlShim;
        }

        public virtual void PrintUserControl(Graphics graphics)
        {
        }

        public void DeleteShape()
        {
            if (Shape != null)
            {
                Shape.Delete();
                ClearShape();
            }
        }

        /// <summary>Sizes the control to its shape after Excel has moved or sized the shape.</summary>
        public void UpdateControlRectangleFromContainer()
        {
            if (Shape != null)
            {
                Size = new Size((int)Math.Round((float)Shape.Width / XUnitScaling), (int)Math.Round((float)Shape.Height / YUnitScaling));
                OnMove(new PointF((float)Shape.Left, (float)Shape.Top));
                OnResize(new SizeF((float)Shape.Width, (float)Shape.Height));
            }
        }

        /// <summary>Called with the shape's new size in points after it has been sized on the sheet.</summary>
        protected virtual void OnResize(SizeF newSize)
        {
        }

        /// <summary>Called with the shape's new top-left in points after it has been moved on the sheet.</summary>
        protected virtual void OnMove(PointF newPoint)
        {
        }

        /// <summary>The "width, height" in points of the type's ExcelResizeableControlAttribute; 200 x 100 without one.</summary>
        public static SizeF GetDefaultSize(Type controlType)
        {
            var attr = (ExcelResizeableControlAttribute)Attribute.GetCustomAttribute(controlType, typeof(ExcelResizeableControlAttribute));
            if (attr?.DefaultSize == null)
                return new SizeF(200, 100);
            string[] parts = attr.DefaultSize.Split(',');
            return new SizeF(float.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>Inserts the control at the active cell of the active sheet, at its default size.</summary>
        public static IExcelResizeableControl Insert(Type controlType, bool usingCppControlShim)
        {
            return Insert(controlType, RectangleF.Empty, null, null, usingCppControlShim);
        }

        /// <summary>
        /// Adds an embedded object of the control's ProgId to the sheet (the active sheet when null)
        /// at pos, or at the active cell when pos is empty, and returns the control Excel created.
        /// </summary>
        public static IExcelResizeableControl Insert(Type controlType, RectangleF pos, TalmeVio.Model.Worksheet sheet, object model, bool usingCppControlShim)
        {
            var progId = (ProgIdAttribute)Attribute.GetCustomAttribute(controlType, typeof(ProgIdAttribute));
            if (progId == null)
                throw new ArgumentException(controlType.Name + " has no ProgId", nameof(controlType));

            dynamic app = WorkbookSet.Application;
            dynamic ws = (sheet as TalmeVio.Excel.Model.Worksheet)?.ExcelWorksheet ?? app.ActiveSheet;
            if (pos == RectangleF.Empty)
            {
                SizeF size = GetDefaultSize(controlType);
                dynamic cell = app.ActiveCell;
                pos = new RectangleF(cell == null ? 0f : (float)cell.Left, cell == null ? 0f : (float)cell.Top, size.Width, size.Height);
            }

            dynamic ole = ws.OLEObjects().Add(progId.Value, Type.Missing, false, false, Type.Missing, Type.Missing, Type.Missing, pos.Left, pos.Top, pos.Width, pos.Height);
            var control = ole?.Object as IExcelResizeableControl;
            if (control != null)
            {
                control.SetShape(ws.Shapes.Item(ole.Name));
                control.Initialise(usingCppControlShim);
                Inserted?.Invoke(control, EventArgs.Empty);
            }
            return control;
        }

        /// <summary>Puts a WPF control in a new ExcelWPFContainer at the active cell.</summary>
        public static IExcelWPFContainer InsertWpf(object wpfControl)
        {
            return InsertWpf(wpfControl, RectangleF.Empty, null, null);
        }

        /// <summary>Puts a WPF control in a new ExcelWPFContainer placed at pos on the sheet.</summary>
        public static IExcelWPFContainer InsertWpf(object wpfControl, RectangleF pos, TalmeVio.Model.Worksheet sheet, object model)
        {
            var container = (ExcelWPFContainer)Insert(typeof(ExcelWPFContainer), pos, sheet, model, false);
            container?.SetContainedControl(wpfControl);
            return container;
        }
    }
}
