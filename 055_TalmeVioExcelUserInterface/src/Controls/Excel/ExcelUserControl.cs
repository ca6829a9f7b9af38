using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Interop;
using TalmeVio.Model;
using Microsoft.CSharp.RuntimeBinder;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
    /// <summary>
    /// A base class for the TalmeVio Excel user controls
    /// </summary>
    /// <remarks>
    /// This class performs the functions needed to attach a user control to an Excel object
    /// </remarks>
    public class ExcelUserControl : Control, IDisposable, IExcelUserControl, IExcelUserControlEvents
    {
        public static WorkbookSet WorkbookSet { get; set; }
        public static Data.DataEngine DataEngine
        {
            get
            {
                // DataEngine is null until a WorkbookSet is assigned.
                if (WorkbookSet == null) return null;
                return WorkbookSet.DataEngine;
            }
        }

        public virtual void SetShape(object shape)
        {
            if (shape == null)
                _shape = null;

            // An object that is not an Excel Shape leaves _shape null, so the control counts as
            // not embedded.
            _shape = shape as Microsoft.Office.Interop.Excel.Shape;
        }

        public Microsoft.Office.Interop.Excel.Shape Shape
        {
            get { return _shape; }
        }

        public TalmeVio.Excel.Model.Range TopLeftCell
        {
            get
            {
                // This throws InvalidOperationException when the control is not embedded in a
                // sheet, as do BottomRightCell and AssociatedRange.
                if (!IsEmbeddedInSheet)
                    throw new InvalidOperationException();

                return WorkbookSet.GetRange(Shape.TopLeftCell);
            }
        }

        public TalmeVio.Excel.Model.Range BottomRightCell
        {
            get
            {
                if (!IsEmbeddedInSheet)
                    throw new InvalidOperationException();

                return WorkbookSet.GetRange(Shape.BottomRightCell);
            }
        }

        public TalmeVio.Excel.Model.Range AssociatedRange
        {
            get
            { 
                if (!IsEmbeddedInSheet)
                    throw new InvalidOperationException();

                // The range spans from the shape's top-left cell to its bottom-right cell on the
                // shape's worksheet.
                return WorkbookSet.GetRange(((Microsoft.Office.Interop.Excel._Worksheet)Shape.TopLeftCell.Worksheet).get_Range( Shape.TopLeftCell, Shape.BottomRightCell ));
            }
        }

		/// <summary>
		/// FinalReleaseComObject frees the wrapper completely, so the shape reference must not be
		/// used afterwards. That is why _shape is nulled.
		/// </summary>
		protected virtual void ClearShape()
        {
            if (_shape != null)
            {
                // Ensure the Excel object is released
                Marshal.FinalReleaseComObject(_shape);
                _shape = null;
            }
        }
		public bool IsEmbeddedInSheet
		{
			get { return Shape != null; }
		}
		public bool IsDashboardItem { get; set; }

		/// <summary>
		/// constructor for the top-level embedded control managed by a pane
		/// </summary>
		public ExcelUserControl()
			: base()
		{
            // Construction fails outside an application domain whose friendly name contains
            // "TalmeVio".
            if (!AppDomain.CurrentDomain.FriendlyName.Contains("TalmeVio"))
            {
                throw new Exception("Incorrect domain");
            }

			_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				// WM_NCDESTROY is the last message a window receives. Disposing here runs before
				// base.WndProc completes the destruction.
				case WM_NCDESTROY:
					// dispose any resources we are still holding on to AFTER Managed Code is released
					Dispose();
                    break;
                default:
                    break;
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// Errors are swallowed so that base.Dispose always runs. Nulling the events drops every
		/// subscriber, including ones that never unsubscribe.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
            try
            {
                ClearShape();

                // Clear event dispatcher during disposal to allow custom controls to register events that cannot be removed
                this.DataChanged = null;
                this.LinkActivateRequired = null;
            }
            catch { }

			base.Dispose(disposing);
		}

		private int m_nSaveWidth;
		private int m_nSaveHeight;
		private float m_nSaveShapeWidth;
		private float m_nSaveShapeHeight;
		private float m_nSaveShapeLeft;
		private float m_nSaveShapeTop;
        internal bool _usingCppControlShim;
		private float m_nSaveShapeTinyWidth = 2f;

		public void HideControl(bool blnHideShape)
		{
			// A non-zero saved width marks the control as already shrunk, so repeat calls leave
			// the saved sizes intact instead of saving 2x2. If both the control and the shape have
			// zero width, the saved width stays 0 and the control counts as not hidden.
			if (m_nSaveWidth == 0 && !ExcelHideUpdate.InGridRefresh)
			{
				try
				{
					// This flag is set while this class resizes the control and is cleared in the
					// finally block, even on error.
					IsMeddlingWithSize = true;
					// The position is saved only once per hide/show cycle. ShowControl clears the
					// flag after restoring it.
					if (Shape != null && !m_blnShapePositionSaved)
					{
						try
						{
							m_nSaveShapeLeft = Shape.Left;
							m_nSaveShapeTop = Shape.Top;
							m_blnShapePositionSaved = true;
						}
						catch
						{
							m_blnShapePositionSaved = false;
						}
					}
					if (blnHideShape && Shape != null)
					{
						m_nSaveShapeWidth = Shape.Width;
						m_nSaveShapeHeight = Shape.Height;
					}
					if (Width == 0 && Shape != null)
					{
						m_nSaveWidth = (int)Shape.Width;
					}
					else
					{
						m_nSaveWidth = Width;
					}
					if (Height == 0 && Shape != null)
					{
						m_nSaveHeight = (int)Shape.Height;
					}
					else
					{
						m_nSaveHeight = Height;
					}
					Width = 2;
					Height = 2;
					if (Shape != null)
					{
						// This records the shape width after the shrink. ShowControl uses it to
						// tell whether the shape is still at that size.
						m_nSaveShapeTinyWidth = Shape.Width;
					}
					m_blnShapeHidden = blnHideShape;
					if (blnHideShape && Shape != null)
					{
						Shape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
					}
				}
				finally
				{
					IsMeddlingWithSize = false;
				}

			}
		}

		public bool IsHidden
		{
			// A control that is shrunk but whose shape was not hidden does not count as hidden.
			get { return m_nSaveWidth != 0 && m_blnShapeHidden; }
		}

		protected bool IsMeddlingWithSize { get; set; }

		public void ShowControl()
		{
			if (m_nSaveWidth != 0)
			{
				try
				{
					IsMeddlingWithSize = true;
					int nWidth = m_nSaveWidth;
					int nHeight = m_nSaveHeight;
					// The saved fields are zeroed before resizing, so the control already reads as
					// shown while the size changes.
					m_nSaveWidth = 0;
					m_nSaveHeight = 0;
					Width = nWidth;
					Height = nHeight;
					if (m_blnShapeHidden && Shape != null)
					{
						Shape.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
						// The saved shape size is restored only if the shape is still no wider
						// than after the shrink. A shape resized in the meantime keeps its new
						// size.
						if (Shape.Width <= m_nSaveShapeTinyWidth)
						{
							Shape.Width = m_nSaveShapeWidth;
							Shape.Height = m_nSaveShapeHeight;
						}
					}
				}
				finally
				{
					IsMeddlingWithSize = false;
				}
			}
			// The position is restored even when the control was not shrunk.
			if (Shape != null && m_blnShapePositionSaved)
			{
				if (Shape.Left != m_nSaveShapeLeft)
				{
					Shape.Left = m_nSaveShapeLeft;
				}
				if (Shape.Top != m_nSaveShapeTop)
				{
					Shape.Top = m_nSaveShapeTop;
				}
				m_blnShapePositionSaved = false;
			}
		}

		public virtual void BeforeSave()
		{
		}

		/// <summary>
		/// Each worksheet is activated in turn, and its embedded controls get BeforeSave inside a
		/// safe-zoom scope. The previously active sheet is restored even if a control throws,
		/// unless there was none.
		/// </summary>
		public static void FireBeforeSave(Microsoft.Office.Interop.Excel.Application application, TalmeVio.Excel.Model.Workbook book)
		{
			TalmeVio.Model.Worksheet oldActiveWorksheet = ((TalmeVio.Model.Workbook)book).ActiveWorksheet;
			try
			{
				foreach (TalmeVio.Excel.Model.Worksheet ws in book.Worksheets)
				{
					ws.Activate();
					using (ExcelSafeZoom.BeginSafeZoom(application))
					{
						foreach (IExcelUserControl oControl in ws.GetOleObjects<IExcelUserControl>())
						{
							oControl.BeforeSave();
						}
					}
				}
			}
			finally
			{
				if (oldActiveWorksheet != null)
				{
					((TalmeVio.Model.Workbook)book).ActiveWorksheet = oldActiveWorksheet;
				}
			}
		}

		protected override void DefWndProc(ref Message m)
		{
			// When a print message arrives, a control that was only shrunk, not hidden, is shown
			// again if it is top-level. This does not happen under the C++ host.
			if (m.Msg == WM_PRINT && !_usingCppControlShim)
			{
				try
				{
					if (!m_blnShapeHidden && CheckIsVisible())
					{
						ShowControl();
					}
				}
				catch { }// need the big catch all for when a control is not ready to have the Shape thrown away
			}
			base.DefWndProc(ref m);
		}

		internal bool CheckIsVisible()
		{
            if (_usingCppControlShim)
            {
                // if we're using the new CPP DLL that hosts our controls, we don't need to check for visibility manually as the CLR / Qt do all that for us
                return true;
            }
            // traverse the parents to ensure that its the TopLevel then need to check create if not done
            IntPtr hwndFocus = Com.GetFocus();
			IntPtr parent = Com.GetParent(Handle);
			// The control is not top-level when another window has focus and that window shares a
			// parent with this control's parent. No focus at all counts as visible.
			if ((hwndFocus != parent) && (hwndFocus.ToInt32() != 0)
				&& (Com.GetParent(parent) == Com.GetParent(hwndFocus)))
			{
				return false;
			}
			return true;
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			try
			{
				if (!IsEmbeddedInSheet || (Shape != null && Shape.TopLeftCell != null && (object)Shape.TopLeftCell.Worksheet != (object)Shape.Application.ActiveSheet) || _usingCppControlShim)
				{
					//Preserve mouse enter behaviour on other sheets
					//shapes are non-visible on other sheets but we get notified still
                    return;
				}
				// Passing false shrinks only the control and leaves the shape visible.
				if (!CheckIsVisible())
				{
					// if not the top-level
					HideControl(false);
				}
			}
			catch { }// need the big catch all for when a control is not ready to have the Shape thrown away
		}

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Child controls forward MouseEnter, so the top-level check also runs when the pointer
            // enters over a child.
            e.Control.MouseEnter += Control_MouseEnter;
        }

        private void Control_MouseEnter(object sender, EventArgs e)
        {
            OnMouseEnter(e);
        }

        public void ForceRedraw()
        {
			// Toggling Visible forces the control to repaint.
			Visible = false;
			Visible = true;
        }

		/// <summary>
		///  if the object embedded in the sheet, update the size property from the shape object underneath
		/// </summary>
		public virtual void UpdateShapeLocation()
		{
			//Do nothing
		}

		public bool PrintObject
		{
			// Without a shape or control format this reads false, and the setter does nothing.
			get { return Shape != null && Shape.ControlFormat != null && Shape.ControlFormat.PrintObject; }

			set
			{
				if (Shape != null && Shape.ControlFormat != null)
				{
					Shape.ControlFormat.PrintObject = value;
				}
			}
		}

		protected internal static bool ShowContextMenu
		{
			get
			{
				// The context menu is suppressed in runtime-only mode.
				return !WorkbookSet.UserSettings.RuntimeOnly;
			}
		}

		#region IExcelUserControl members
		void IExcelUserControl.Invalidate() { Invalidate(); }
		void IExcelUserControl.Update() { Update(); }
		#endregion
		#region IExcelUserControlEvents members
		event MouseEventHandler IExcelUserControlEvents.MouseClick
		{
			add { MouseClick += value; }
			remove { MouseClick -= value; }
		}
		event MouseEventHandler IExcelUserControlEvents.MouseDoubleClick
		{
			add { MouseDoubleClick += value; }
			remove { MouseDoubleClick -= value; }
		}
		#endregion

		protected Microsoft.Office.Interop.Excel.Shape _shape;
		protected TalmeVioLogger _logger;
		private bool m_blnShapeHidden;
		private bool m_blnShapePositionSaved;
		private const int WM_NCDESTROY = 0x0082;
		private const int WM_PRINT = 0x0317;

		/// <summary>
		/// DataChanged event occurs when a control has written some new data and expects all of the Excel cell ranges to be updated.
		/// </summary>
		/// <remarks>
		/// The event must be initiated by calling the <see cref="OnDataChanged"/> member function.
		/// </remarks>
		public event EventHandler DataChanged;
        public event EventHandler<TalmeVio.ViewModel.Interfaces.LinkActivateRequiredEventArgs> LinkActivateRequired;
        /// <summary>
        /// Called after one or more controls have raised a <see cref="DataChanged"/> event to instruct the Excel placeholders
        /// to update their cell ranges directly from external data sources.
        /// </summary>
        public void OnDataChanged()
        {
            // Under the C++ host, the host is notified first. Failures there are ignored so the
            // managed DataChanged event is still raised.
            if (_usingCppControlShim)
            {
                if (_shape != null)
                {
                    try
                    {
                        object oHostControl;
                        if (_shape.TryGetCppHostControl(out oHostControl))
                        {
                            dynamic cppHost = oHostControl;
                            cppHost.DataChanged();
                        }
                    }
                    catch { }
                }
            }
            DataChanged?.Invoke(this, new EventArgs());
        }

        public void OnLinkActivateRequired(object sender, TalmeVio.ViewModel.Interfaces.LinkActivateRequiredEventArgs e)
        {
			LinkActivateRequired?.Invoke(sender, e);
        }
	}
}
