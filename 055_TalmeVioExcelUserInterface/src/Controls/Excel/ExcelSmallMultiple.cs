/*
 * Wraps a small multiple view, resolved from the service provider, in a WinForms sheet object. The
 * constructor hosts the view in an ElementHost that fills the control and then adds the base
 * class's handles. It subscribes to each view event and re-raises it with this control as sender.
 * Most other members forward straight to the view, so the view's state is the chart's state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms.Integration;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
	/// <summary>
	/// The sheet object of a small multiple chart saved without UseNewSmallMultiples. It shows and edits the chart
	/// through the small multiple view (INewSmallMultipleChart) it holds, and raises that view's events as its own,
	/// so the add-in treats it as the sheet object (copying, deleting, task panes).
	/// </summary>
	[ComVisible(true), Guid("53257B38-B2AF-4C98-8A34-3C26501E6E3A"), ProgId("TalmeVio.ExcelSmallMultiple"), ClassInterface(ClassInterfaceType.None), ExcelResizeableControl(DefaultSize = "360, 216")]
	public class ExcelSmallMultiple : ExcelResizeableControl, ISmallMultipleChart, IExcelSmallMultiple
	{
		/// <summary>
		/// Resolved once in the constructor and never replaced; every chart call and event goes
		/// through it.
		/// </summary>
		private readonly INewSmallMultipleChart _view;

		public ExcelSmallMultiple()
		{
			// ServiceProvider.Current must be able to supply an INewSmallMultipleChart before this
			// control is constructed.
			_view = ServiceProvider.Current.GetInstance<INewSmallMultipleChart>();
			// If the view is not a UIElement, the cast yields null and the host shows nothing.
			Controls.Add(new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _view as System.Windows.UIElement });
			// Runs after the host is added, as the base class requires of derived constructors.
			InitialiseExcelResizeableControl();

			// Subscribers receive this control as sender rather than the view, so they work with
			// the sheet object.
			_view.ChartClicked += (s, e) => ChartClicked?.Invoke(this, e);
			_view.ChartChanged += (s, e) => ChartChanged?.Invoke(this, e);
			_view.ChartObjectSelected += (s, e) => ChartObjectSelected?.Invoke(this, e);
			_view.ChartObjectChanged += (s, e) => ChartObjectChanged?.Invoke(this, e);
			_view.ShowTaskPane += (s, e) => ShowTaskPane?.Invoke(this, e);
			_view.ClearTaskPane += (s, e) => ClearTaskPane?.Invoke(this, e);
			_view.ChartCopy += (s, e) => ChartCopy?.Invoke(this, e);
			_view.ChartControlTypeChanged += (s, e) => ChartControlTypeChanged?.Invoke(this, e);
			_view.SetShapeSize += (s, e) => SetShapeSize?.Invoke(this, e);
			// DataChanged goes to the inherited OnDataChanged rather than to an event of this
			// class.
			_view.DataChanged += (s, e) => OnDataChanged();
			// The shape is deleted and cleared before Deleted is raised, so handlers see a control
			// with no shape.
			_view.Deleted += (s, e) =>
			{
				DeleteShape();
				Deleted?.Invoke(this, e);
			};
		}

		/// <summary>
		/// Uses the view's Guid instead of the base class's random one, so the control's identity
		/// follows the chart.
		/// </summary>
		public override Guid Guid => _view.Guid;

		/// <summary>
		/// Explicit implementation that returns the inherited TopLeftCell as a
		/// TalmeVio.Model.Range.
		/// </summary>
		TalmeVio.Model.Range IFloatingUserControl.TopLeftCell => TopLeftCell;

		public void SetObjects(object workbook, object worksheet, object smallmultiplechart) => _view.SetObjects(workbook, worksheet, smallmultiplechart);

		public void ShowPopupMenu() => _view.ShowPopupMenu();

		public void UpdateChart() => _view.UpdateChart();

		public void RefreshChartAndFormula() => _view.RefreshChartAndFormula();

		public void RefreshChart(bool allowUpdate, bool allowAnimation = true, bool populateValues = true, bool useDataCache = false)
			=> _view.RefreshChart(allowUpdate, allowAnimation, populateValues, useDataCache);

		public void RedrawChart(EventArgs e) => _view.RedrawChart(e);

		public Task SetValuePerPixelAcrossCharts(double valuePerPixel, double interval) => _view.SetValuePerPixelAcrossCharts(valuePerPixel, interval);

		public bool HideDesignItems
		{
			get => _view.HideDesignItems;
			set => _view.HideDesignItems = value;
		}

		public void SheetActivated() => _view.SheetActivated();

		public object Chart => _view.Chart;

		public object Controller => _view.Controller;

		public object Book => _view.Book;

		public bool IsValid => _view.IsValid;

		/// <summary>
		/// Always false for this wrapper.
		/// </summary>
		public bool IsNewSmallMultipleChart => false;

		public bool Delete() => _view.Delete();

		/// <summary>The size of the sheet object, in points.</summary>
		public SizeF SizeinPoints
		{
			// At 96 DPI, XUnitScaling is 0.75, so a 480 x 288 pixel control reports 360 x 216
			// points.
			get => new SizeF(Width * XUnitScaling, Height * YUnitScaling);
			// Converts points back to pixels with truncation; at 96 DPI, 360 x 216 points gives
			// 480 x 288 pixels, and any fraction is dropped.
			set => Size = new Size((int)(value.Width / XUnitScaling), (int)(value.Height / YUnitScaling));
		}

		public bool InteractionControlsVisible
		{
			get => _view.InteractionControlsVisible;
			set => _view.InteractionControlsVisible = value;
		}

		public Bitmap GetBitmap() => _view.GetBitmap();

		public event EventHandler Deleted;
		public event EventHandler ChartClicked;
		public event EventHandler ChartChanged;
		public event EventHandler<EventArgs<object>> ChartObjectSelected;
		public event EventHandler<EventArgs<object>> ChartObjectChanged;
		public event EventHandler ShowTaskPane;
		public event EventHandler ClearTaskPane;
		public event EventHandler ChartCopy;
		public event EventHandler ChartControlTypeChanged;
		public event EventHandler<EventArgs<SizeF>> SetShapeSize;
	}
}
