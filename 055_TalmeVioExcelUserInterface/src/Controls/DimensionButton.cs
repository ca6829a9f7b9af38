using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Vbl = Microsoft.Vbe.Interop.Forms;
using VBIDE = Microsoft.Vbe.Interop;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;
using Point = System.Drawing.Point;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Model;


namespace TalmeVio.Excel.UserInterface.Controls
{
    public class DimensionButton : TalmeVio.Excel.Model.IDimensionButton, IDisposable
	{
		#region Label, OLEObject and Shape

		private Vbl.Label _label;
		private OLEObject _oleObject;
		private Shape _shape;

		#endregion

		#region Private members

		private TalmeVio.Data.ReportDefinition.Axis _axis = null;
		private TalmeVio.Excel.Model.Range _cell;
		private TalmeVio.Excel.Model.WorkbookSet m_oWorkbookSet;
		private TalmeVio.Excel.Model.Workbook m_oWorkbook;
		private GridController m_oGridController;

		#endregion

		#region Public properties

		public Grid Grid { get; private set; }
		internal Dimension Dimension { get; private set; }

		public bool IsUsed { get; set; }

		private bool LabelInvalid { get; set; }

		private Point LabelMousePositionWhenClicked { get; set; }

        #endregion


        #region Constructors

        private void CreateLabel(string codename, OLEObjects oleObjects, Shapes shapes)
		{
			try
			{
				// Created at the cell's top-left with zero size; SizeLabelToCell gives it the
				// cell's size later.
				_oleObject = oleObjects.Add("forms.label.1", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, _cell.ExcelRange.Left, _cell.ExcelRange.Top, 0, 0);
				// Keep the name Excel assigned so it can be put back once the shape is found.
				string sName = _oleObject.Name;

				// Assign the temporary value of the GetHashCode to the OLEObject name.
				// This will ensure that only one object exists with this name.
				_oleObject.Name = GetHashCode().ToString();

				// Now get the Shape object now that the name will only return one 
				// object and set it to transparent.
				_shape = shapes.Item(_oleObject.Name);
				_shape.Fill.Transparency = 1;
				_oleObject.Name = sName;

				// The code name lives in AlternativeText. TryFindExistingLabel matches on it and
				// GridRefreshed rewrites it.
				_oleObject.ShapeRange.AlternativeText = codename;
				// The label moves and resizes with its cell when rows or columns change.
				_oleObject.Placement = XlPlacement.xlMoveAndSize;
				_oleObject.PrintObject = false;											// do not print this object
				_label = (Vbl.Label)_oleObject.Object;
				_label.PicturePosition = Vbl.fmPicturePosition.fmPicturePositionLeftTop;
				// A single space is the idle caption; RedrawLabel restores it after a press.
				_label.Caption = " ";
				_label.BackStyle = Vbl.fmBackStyle.fmBackStyleTransparent;
			}
			catch
			{
			}
		}

		private bool TryFindExistingLabel(string codename, OLEObjects oleObjects, Shapes shapes)
		{
			try
			{
				// Clear the fields first so a failed search never leaves references from an
				// earlier label.
				_oleObject = null;
				_shape = null;
				_label = null;

				// We look for an OLE object first due to speed of loop optimization
				int index = -1;
				for (int i = 1; i <= oleObjects.Count; i++)
				{
					OLEObject oleObject = (OLEObject)oleObjects.Item(i);
					if (oleObject.ShapeRange.AlternativeText == codename)
					{
						_oleObject = oleObject;

						// Validate the object is of the type that we want
						object oOLEObject = null;
						_label = null;
						try
						{
							oOLEObject = _oleObject.Object;
							// An object with the right code name is accepted only if it really is
							// a Forms label.
							_label = _oleObject.Object as Vbl.Label;
						}
						catch { }

						if (_label != null)
						{
							index = i;
							break;
						}
					}
				}

				// Shapes and OLE objects are assumed to share an index, so first try the shape at
				// the matched index. The AlternativeText check confirms it before use.
				if (index > -1 && index <= shapes.Count)
				{
					Shape shape = shapes.Item(index);
					if (shape.AlternativeText == codename)
					{
						_shape = shape;
					}
				}

				// As optimization failed we need to search for shape
				if (_shape == null)
				{
					for (int i = 1; i <= shapes.Count; i++)
					{
						Shape shape = shapes.Item(i);
						if (shape.AlternativeText == codename)
						{
							_shape = shape;
							break;
						}
					}
				}

				// True only when the OLE object, the label and the shape were all found.
				return (_oleObject != null && _label != null && _shape != null);
			}
			catch
			{
			}

			return false;
		}

	#endregion

		#region Internal properties

		/// <summary>
		/// Format "XL3GRIDLABEL:&lt;grid guid&gt;:&lt;axis id&gt;:&lt;dimension
		/// ordinal&gt;:&lt;hierarchy ordinal&gt;" for a dimension, or "...:&lt;axis id&gt;:-1" for
		/// an axis button. E.g. axis 1 with ordinals 3 and 0 ends in ":1:3:0". Any failure gives an
		/// empty string.
		/// </summary>
		private string GetCodeName()
		{
			try
			{
				string gridId = Grid.Guid.ToString();
				string dimensionId;
				string sortString;

				if (IsDimension)
				{
					dimensionId = ((int)Dimension.Dimensions.Axis.ID).ToString();
					var dimensionOrdinal = m_oWorkbookSet.DataEngine.GetDimProp(Grid.Report.Connection, Dimension.DimensionUniqueName, "DIMENSION_ORDINAL");
					var hierarchyOrdinal = m_oWorkbookSet.DataEngine.GetHierProp(Grid.Report.Connection, Dimension.UniqueName, "HIERARCHY_ORDINAL");
					sortString = dimensionOrdinal + ":" + hierarchyOrdinal;
				}
				else
				{
					dimensionId = ((int)_axis.ID).ToString();
					sortString = "-1";
				}

				return "XL3GRIDLABEL:" + gridId + ":" + dimensionId + ":" + sortString;
			}
			catch
			{
            }
			return "";
		}

		internal bool IsDimension => Dimension != null;

		/// <summary>
		/// Does not move the label; call SizeLabelToCell afterwards.
		/// </summary>
		public void SetCell(TalmeVio.Excel.Model.Range cell)
		{
			_cell = cell;
		}

		#endregion

		#region Excel sizing

		public void SizeLabelToCell()
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
					if (_cell.IsValid)
					{
						// A label over a hidden row or column is hidden rather than resized.
						bool hidden = _cell.EntireColumn.Hidden || _cell.EntireRow.Hidden;

						if (hidden)
						{
							_oleObject.Visible = false;
						}
						else
						{
							_oleObject.Visible = true;
							_oleObject.Top = (double)_cell.ExcelRange.Top;
							_oleObject.Left = (double)_cell.ExcelRange.Left;

							double width = (double)_cell.ExcelRange.Width;
							double height = (double)_cell.ExcelRange.Height;

							// We need at least seven pixels to be visible
							if (width >= 7)
							{
								// setting the height first hides any text
								if (_oleObject.Height != height)
								{
									_oleObject.Height = height;
								}

								// increase width because InteriorDrawColor does not paint the border, the spreadsheet itself does this and we don't accurately know the spreadsheet default line colour
								_oleObject.Width = width + 1;

								// then decrease width for spacer
								_oleObject.Width = width;
							}
						}
					}
				}
			}
			catch
			{
			}
		}

		#endregion

		#region Events

		public event GridDimensionEventHandler GridRefreshRequired;

		protected virtual void OnGridRefreshRequired()
		{
			GridDimensionEventHandler handler = GridRefreshRequired;
			// Sender is null. Dimension is null for an axis button.
			handler?.Invoke(null, new GridDimensionEventArgs(this.Grid.Location.Worksheet, this.Grid, Dimension));
					
		}

		#endregion


		public void GridRefreshed()
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
					// Ordinals and axis can change with a refresh, so the code name is rebuilt.
					_oleObject.ShapeRange.AlternativeText = GetCodeName();
				}
			}
			catch
			{
			}
		}

		public void UpdateReportObject(TalmeVio.Model.Grid oGrid)
		{
			try
			{
				// Grid must be assigned before the controller is built from it. The dimension or
				// axis is then re-resolved against the new report by unique name or ID.
				Grid = oGrid;
				m_oGridController = new TalmeVio.Excel.Controller.ExcelGridController(m_oWorkbookSet.DataEngine, this.m_oWorkbook, this.Grid);
				if (Dimension != null)
				{
					Dimension = Grid.Report.FindDimension(Dimension.UniqueName);
				}
				else if (_axis != null)
				{
					_axis = Grid.Report.Axes[_axis.ID];
				}

			}
			catch
			{
			}
		}

		/// <summary>
		/// Unlike Dispose, this also deletes the OLE object from the sheet. The label and shape are
		/// released before the object is deleted.
		/// </summary>
		public void DeleteLabel()
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
					if (_label != null)
					{
						Marshal.FinalReleaseComObject(_label);
						_label = null;
					}

					if (_shape != null)
					{
						Marshal.FinalReleaseComObject(_shape);
						_shape = null;
					}

					if (_oleObject != null)
					{
						_oleObject.Delete();
						Marshal.FinalReleaseComObject(_oleObject);
						_oleObject = null;
					}
				}
			}
			catch
			{
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only releases the COM references; the label stays on the sheet.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			try
			{
				if (_label != null)
				{
					Marshal.FinalReleaseComObject(_label);
					_label = null;
				}

				if (_shape != null)
				{
					Marshal.FinalReleaseComObject(_shape);
					_shape = null;
				}

				if (_oleObject != null)
				{
					Marshal.FinalReleaseComObject(_oleObject);
					_oleObject = null;
				}
			}
			catch
			{
			}
		}

		~DimensionButton()
		{
			// Finalization still releases the COM references but never deletes the label.
			Dispose(false);
		}

		
		#region Mouse drag/drop handling

		
		enum DragDropType
		{
			Before,
			After,
			Swap
		};

		# region Drag & Drop fields

		// Static fields
		private static DimensionButton _draggedButton = null;

		// Non-static fields
		private TalmeVio.Excel.UserInterface.DragDropHelper _dragDropHelper;
		private TalmeVio.Excel.UserInterface.DragDropHelper _invalidLabelHelper;

		#endregion
		
		#region Mouse events

		private void _label_MouseUp(short Button, short Shift, float X, float Y)
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
					ResetCursor();

					if (_dragDropHelper.IsDragging)
					{
						// se if we are dropping over another button
						DimensionButton buttonUnderMouse = GetButtonUnderMouse(GetCellUnderMouse(X, Y));

						// first check whether the user has dragged off a valid drop cell
						// e.g. from the row to a cell outside the grid
						if (_draggedButton != null && buttonUnderMouse == null)
						{
							RedrawLabel();
						}

						// ProcessDragDrop
						if (Button == 1 && _draggedButton != null && (buttonUnderMouse != null) && (_draggedButton != buttonUnderMouse) && (_draggedButton.Grid == buttonUnderMouse.Grid))
						{
							Dimension fromDimension = _draggedButton.Dimension;

							RedrawLabel();

							if (buttonUnderMouse.IsDimension)
							{
								Dimension toDimension = buttonUnderMouse.Dimension;

								DragDropType dragDropType = GetDragDropType(X, Y, buttonUnderMouse);

								switch (dragDropType)
								{
									case DragDropType.Before:
										m_oGridController.MoveDimension(fromDimension.Dimensions.Axis.ID, toDimension.Dimensions.Axis.ID, fromDimension.Dimensions.IndexOf(fromDimension), toDimension.Dimensions.IndexOf(toDimension));
										break;

									case DragDropType.Swap:
										m_oGridController.SwapDimension(fromDimension.Dimensions.Axis.ID, toDimension.Dimensions.Axis.ID, fromDimension.Dimensions.IndexOf(fromDimension), toDimension.Dimensions.IndexOf(toDimension));
										break;

									case DragDropType.After:
										Axes sourceAxis = fromDimension.Dimensions.Axis.ID;
										Axes targetAxis = toDimension.Dimensions.Axis.ID;
										// On the same axis the target index is passed unchanged;
										// across axes it is one past the target. E.g. dropping
										// after a dimension at index 2 on the other axis moves to
										// index 3.
										m_oGridController.MoveDimension(sourceAxis, targetAxis, fromDimension.Dimensions.IndexOf(fromDimension), (toDimension.Dimensions.IndexOf(toDimension) + (sourceAxis == targetAxis ? 0 : 1)));
										break;
								}

								buttonUnderMouse.RedrawLabel();
							}
							else
							{
								// Dropping on an axis button moves the dimension to the start of
								// that axis.
								m_oGridController.MoveDimension(fromDimension.Dimensions.Axis.ID, buttonUnderMouse._axis.ID, fromDimension.Dimensions.IndexOf(fromDimension), 0);
							}

							OnGridRefreshRequired();
						}
					}

					_draggedButton = null;
					_dragDropHelper.RegisterMouseUp(Button);

					// Start a drag-> mouse up -> start a drag without moving
					// -> menu will appear because we don't know if drag has started or not (but we will not drag because movement is null).
					if (!LabelInvalid)
					{
						// Arms the second helper with a synthetic left press at the release point.
						// The next move past its threshold redraws the label in MouseMove.
						_invalidLabelHelper.RegisterMouseDown(1, X, Y); // button, X, Y
						LabelInvalid = true;
					}
				}

			}
			catch
			{
			}
		}

		private void _label_MouseMove(short Button, short Shift, float X, float Y)
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
								
					// See if we should start a drag
					if (_dragDropHelper.ShouldDragOnMouseMove(Button, X, Y))
					{
						// Only dimension buttons can become the drag source, and only one at a
						// time.
						if (_draggedButton == null && IsDimension)
						{
							_draggedButton = this;
						}
					}

					if (_dragDropHelper.IsDragging)
					{
						// find whether we are over another button or just an empty cell (or swap mouse cursor if not a valid cell to drop over)
						var dropCell = GetCellUnderMouse(X, Y);
						DimensionButton buttonUnderMouse = GetButtonUnderMouse(dropCell);
						if (buttonUnderMouse != null)
						{
							// if we are, then we need to display the correct cursor, based on where the mouse is within the cell
							if (buttonUnderMouse.IsDimension == false || buttonUnderMouse == _draggedButton) // mouseover another cell 
							{														// OR mouseover this one which has just presented the user with a menu.
								SetCursor(MouseCollection.Instance.CursorSwap);
							}
							else // it's a dimension
							{
								DragDropType dragDropType = GetDragDropType(X, Y, buttonUnderMouse);
								
								// A target on Axis0 is split vertically, giving above/below
								// cursors. Any other axis gives left/right cursors.
								bool sourcePosisHorizontal = buttonUnderMouse.Dimension.Dimensions.Axis.ID == Axes.Columns;

								switch (dragDropType)
								{
									case DragDropType.After:
										SetCursor(sourcePosisHorizontal ? MouseCollection.Instance.CursorBelow : MouseCollection.Instance.CursorRight);
										break;

									case DragDropType.Before:
										SetCursor(sourcePosisHorizontal ? MouseCollection.Instance.CursorAbove : MouseCollection.Instance.CursorLeft );
										break;

									case DragDropType.Swap:
										SetCursor(MouseCollection.Instance.CursorSwap);
										break;
								}
							}
						}
						else // mouseover an empty cell
						{ 
							SetNoDragCursor();
						}
					}
					else // !_dragDropHelper.IsDragging
					{ 
						// Reset the draggedButton
						_draggedButton = null;
						ResetCursor();

						// Redraw Label on invalid labels and stop any drag&drop
						if (LabelInvalid && _invalidLabelHelper.ShouldDragOnMouseMove(1, X, Y))
						{
							_invalidLabelHelper.RegisterMouseUp(1);
							RedrawLabel();
						}
					}
				}
			}
			catch
			{
			}
		}
		#endregion

		private void SetCursor(System.Windows.Forms.Cursor oCursor)
		{
			try
			{
				Interop.Com.SetMouseCursor(oCursor);
			}
			catch
			{
			}
		}

		private void ResetCursor()
		{
			try
			{
				Interop.Com.ResetMouseCursor();
			}
			catch
			{
			}
		}

		private void SetNoDragCursor()
		{
			try
			{
				Interop.Com.SetMouseNoDragIcon();
			}
			catch
			{
			}
		}

		private void RedrawLabel()
		{
			try
			{
				// Clear the text
				_label.Caption = " ";

				// Set Border
				_label.BorderStyle = Vbl.fmBorderStyle.fmBorderStyleNone;
				_label.SpecialEffect = Vbl.fmSpecialEffect.fmSpecialEffectFlat;

				//Kludge to force repaint of the drag target label. Fix for issue #154.
				try
				{
					// Selecting the worksheet forces the label to repaint. The scroll position is
					// saved and restored so the view does not jump.
					var activeWindow = m_oWorkbook.ExcelWorkbook.Application.ActiveWindow;
					var scrollColumn = activeWindow.ScrollColumn;
					var scrollRow = activeWindow.ScrollRow;
					_cell.Worksheet.ExcelWorksheet.Select();
					if (activeWindow.ScrollColumn != scrollColumn) activeWindow.ScrollColumn = scrollColumn;
					if (activeWindow.ScrollRow != scrollRow) activeWindow.ScrollRow = scrollRow;
				}
				catch
				{
					// do nothing
				 }

				// Redraw
				SizeLabelToCell();

				LabelInvalid = false;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Holding Shift alone falls back to the classic forms. Shift with another modifier still
		/// uses the new UI.
		/// </summary>
		private bool UseVueUI => m_oWorkbookSet.UserSettings.UseNewGridTaskPane && System.Windows.Forms.Control.ModifierKeys != Keys.Shift;

		private void _label_DblClick(Vbl.ReturnBoolean Cancel)
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
					// Redraw
					RedrawLabel();

				if (IsDimension)
				{
					Axes oAxis = Grid.Report.WhichAxis(Dimension.UniqueName);
					GridPermissions oPermissions = GetEditPermission(oAxis);
					if (DimensionDesignerAllowed(oPermissions))
					{
						if (UseVueUI)
						{
							if (
								FormExtensions.ShowDialog<IVueDimensionDesigner>(form =>
											  form.Init(Grid, Dimension)).GetValueOrDefault()
								)
							{
								OnGridRefreshRequired();
							}
						}
						else
						{
							using (var other = new DimensionDesigner())
							{
								other.GroupPropertiesByName = (Grid.MemberPropertyGroupByName);
								// The designer can also request a refresh through this callback
								// before it closes.
								other.InitDimension(m_oWorkbookSet, m_oWorkbook, Grid.Report.Connection, Dimension, Grid.Report, Grid, delegate { OnGridRefreshRequired(); });
								if (other.ShowDialog() == DialogResult.OK)
								{
									OnGridRefreshRequired();
								}
							}
						}
					}
				}
				else
				{
					if (
							FormExtensions.ShowDialog<IGridEditor, IVueGridEditor>(UseVueUI, form => form.Grid = Grid).GetValueOrDefault()
						)
					{
						// After the grid editor confirms, the grid is refreshed before listeners
						// are told.
						m_oWorkbook.RefreshGrid(Grid);
						OnGridRefreshRequired();
					}
				}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Columns maps to ColumnMembers and Rows to RowMembers; any other axis falls back to
		/// ColumnMembers.
		/// </summary>
		private static TalmeVio.Model.GridPermissions GetEditPermission(TalmeVio.Data.ReportDefinition.Axes ax)
		{
			GridPermissions dim;
			switch (ax)
			{
				case TalmeVio.Data.ReportDefinition.Axes.Columns:
					dim = GridPermissions.ColumnMembers; break;
				case TalmeVio.Data.ReportDefinition.Axes.Rows:
					dim = GridPermissions.RowMembers; break;
				default:
					dim = GridPermissions.ColumnMembers; break;
			}
			return dim;
		}

		private bool DimensionDesignerAllowed(GridPermissions membersPermission)
		{
			return DimensionDesignerAllowed(Grid, membersPermission);
		}

		public static bool DimensionDesignerAllowed(Grid Grid, TalmeVio.Data.ReportDefinition.Axes ax)
		{
			var membersPermission = GetEditPermission(ax);
			return DimensionDesignerAllowed(Grid, membersPermission);
		}
		public static bool DimensionDesignerAllowed(Grid Grid, GridPermissions membersPermission)
		{
			try
			{
				// With restrictions off the designer is always allowed. Otherwise both the axis
				// permission and Summaries are required.
				if (!Grid.ApplyRestrictionsInExcel) return true; // if permissions mechanism is turned off then allow continue.
				return Grid.Permissions.IsPermissionAllowed(membersPermission) &&
						Grid.Permissions.IsPermissionAllowed(GridPermissions.Summaries);
			}
			catch
			{
				// Any failure reading permissions denies access.
				return false;
			}
			
		}

		private void _label_MouseDown(short Button, short Shift, float X, float Y)
		{
			try
			{
				using (ExcelSafeLocale.BeginSafeLocale())
				{
					if (IsDimension)
					{
						// Only dimension buttons take part in dragging; axis buttons never
						// register a press.
						_dragDropHelper.RegisterMouseDown(Button, X, Y);

						// Mouse Down actions
						if (_cell.IsValid)
						{
							// While pressed, the label copies the cell's font, colours and text so
							// it looks like the cell being dragged.
							_label.Font.Size = (decimal)(double)_cell.ExcelRange.Font.Size;
							_label.Font.Name = (string)_cell.ExcelRange.Font.Name;
							_label.Font.Italic = (bool)_cell.ExcelRange.Font.Italic;
							_label.Font.Bold = (bool)_cell.ExcelRange.Font.Bold;

							// Excel returns the colour as a double
							_label.BackColor = (int)(double)_cell.ExcelRange.Interior.Color;
							_label.ForeColor = (int)(double)_cell.ExcelRange.Font.Color;

							_label.TextAlign = Vbl.fmTextAlign.fmTextAlignLeft;
							_label.BorderStyle = Vbl.fmBorderStyle.fmBorderStyleSingle;
							// Border in the back colour keeps the raised effect without a visible
							// outline.
							_label.BorderColor = _label.BackColor;
							_label.SpecialEffect = Vbl.fmSpecialEffect.fmSpecialEffectRaised;
							_label.WordWrap = false;
							_label.Caption = _cell.Text;
						}
					}
					else
					{
						// Clear the text
						RedrawLabel();
					}

					if (Button == 2) //right button down
					{
						using (ExcelSafeLocale.BeginSafeLocale())
						{
							// Clear the text
							RedrawLabel();

							// Select the cell under the label, then send Shift+F10 so Excel shows
							// that cell's context menu.
							_cell.ExcelRange.Select();
							SendKeys.Send("+{F10}");
						}
					}
				}
			}
			catch
			{
			}
		}

        #endregion

        public bool IsValid
        {
            get
            {
                try
                {
                    // False when no shape was obtained or the shape can no longer be read.
                    return (_shape?.AlternativeText != null);
                }
                catch
                {
                    return false;
                }
            }
        }

        private TalmeVio.Excel.Model.Range GetCellUnderMouse(float x, float y)
		{
			try
			{
				// If this iteration's _cell doesn't point to the active sheet, bail out and return a null reference.
				if (_cell.Worksheet != m_oWorkbookSet.GetWorksheet()) return null;

				//Change co-ordinates because label LeftTopPosition!=(0,0) as in Range 
				double yPos = (double)_oleObject.TopLeftCell.Top + y;
				double xPos = (double)_oleObject.TopLeftCell.Left + x;

				int downRow = -1;
				// Both scans stop at the first visible row or column starting beyond the pointer.
				// If none does, the index stays -1 and null is returned.
				foreach (Microsoft.Office.Interop.Excel.Range row in m_oWorkbookSet.Application.ActiveWindow.VisibleRange.Rows)
				{
					if ((double)row.Top > yPos)
					{
						downRow = row.Row - 2;
						break;
					}
				}
				int rightColumn = -1;
				foreach (Microsoft.Office.Interop.Excel.Range col in m_oWorkbookSet.Application.ActiveWindow.VisibleRange.Columns)
				{
					if ((double)col.Left > xPos)
					{
						rightColumn = col.Column - 2;
						break;
					}
				}

				// If neither row nor column are defined then ignore - outside those regions, we should not complain but not permit a swap.
				if ((downRow > -1) && (rightColumn > -1)) return (TalmeVio.Excel.Model.Range)_cell.Worksheet.Cells[downRow, rightColumn]; // Note that this could return a dimension *or* a total/summary.
				
			}
			catch
			{
			}

			return null;
		}

		private DimensionButton GetButtonUnderMouse(TalmeVio.Excel.Model.Range rangeUnderMouse)
		{
			try
			{
				if (rangeUnderMouse == null) return null;

				Dictionary<string,TalmeVio.Excel.Model.IDimensionButton> oButtons;
				if (_cell.Worksheet.DimensionLabels.TryGetValue(this.Grid, out oButtons))
				{
					foreach (DimensionButton button in oButtons.Values)
					{
						// Only buttons of this grid on this worksheet are searched.
						if (button._cell == rangeUnderMouse) return button;
					}
				}
			}
			catch
			{
			}

			return null;
		}

		private DragDropType GetDragDropType(float x, float y, DimensionButton buttonUnderMouse)
		{
			// Non-dimension targets accept only a swap-style drop.
			if (buttonUnderMouse.IsDimension == false) return DimensionButton.DragDropType.Swap; // just in case nothing matches

			try
			{
				int swapSection;
				if (buttonUnderMouse.Dimension.Dimensions.Axis.ID == Axes.Columns)
				{
					//Change Co-ordinates because label LeftTopPosition!=(0,0) as in RangeCell
					double yPos = y + (double)_oleObject.TopLeftCell.Top - (double)buttonUnderMouse._oleObject.TopLeftCell.Top;
					// The target is split into thirds along its axis. E.g. height 30 and offset 22
					// give 22 / 10 = section 2, so After.
					swapSection = (int)(yPos / (buttonUnderMouse._oleObject.Height / 3));	// divide by 3, as we now have a three way split (before, swap, after)
				}
				else
				{
					//Change Co-ordinates because label LeftTopPosition!=(0,0) as in RangeCell
					double xPos = x + (double)_oleObject.TopLeftCell.Left - (double)buttonUnderMouse._oleObject.TopLeftCell.Left;
					swapSection = (int)(xPos / (buttonUnderMouse._oleObject.Width / 3)); // divide by 3, as we now have a three way split (before, swap, after)
				}

				// Truncation sends small negative offsets to section 0. Any other section,
				// including offsets at or past the far edge, falls through to Before.
				switch (swapSection)
				{
					case 0: return DimensionButton.DragDropType.Before;
					case 1: return DimensionButton.DragDropType.Swap;
					case 2: return DimensionButton.DragDropType.After;
				}
				return DimensionButton.DragDropType.Before;
			}
			catch
			{
			}
			// A failure while measuring is treated as Swap, the same as a non-dimension target.
			return DimensionButton.DragDropType.Swap;
		}
	}
}
