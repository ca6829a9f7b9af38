/*
 * Temporarily detaches Excel camera pictures, meaning pictures whose Formula links them to a cell
 * range, and reattaches them afterwards. Callers wrap work in using (SuspendCameraObjects(set));
 * the returned object suspends when created and resumes on Dispose. A depth counter lets
 * suspensions nest. Only the outermost suspend scans the workbooks and records each linked
 * picture's formula, and only the matching last resume writes those formulas back. Each pass
 * switches off events and screen updating only when there is work, and restores the previous
 * values in finally.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.Controller
{
	public class CameraObjectManager
	{
		/// <summary>
		/// Hidden workbook name that a picture is pointed at when its formula can't be cleared
		/// outright.
		/// </summary>
		private const string DisableCameraObjectsName = "XL3DisableCameraObjects";
		/// <summary>
		/// Original formula of each detached picture. The outermost suspend fills it and the final
		/// resume empties it.
		/// </summary>
		private Dictionary<Picture, string> _cameraPictureFormulae = new Dictionary<Picture, string>();
        private WorkbookSet _workbookSet;

		/// <summary>
		/// Count of open suspensions. Excel is touched only when it goes from 0 to 1 or from 1 to
		/// 0.
		/// </summary>
		private int _suspensionDepth;
        private TalmeVioLogger _logger;

        public static IDisposable SuspendCameraObjects(WorkbookSet workbookSet)
        {
            // The manager is created once, from the first workbook set passed in; later calls
            // reuse it with that set.
            if (Instance == null)
            {
                Instance = new CameraObjectManager(workbookSet);
            }
            return new CameraObjectManagerState();
        }

        private static CameraObjectManager Instance { get; set; }

        private CameraObjectManager(WorkbookSet workbookSet)
        {
            _workbookSet = workbookSet;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        private class CameraObjectManagerState : IDisposable
        {
            public CameraObjectManagerState()
            {
                Instance.SuspendCameraPictureDrawing();
            }
            public void Dispose()
            {
                Instance.ResumeCameraPictureDrawing();
            }
        }

		private void SuspendCameraPictureDrawing()
		{
            if (_suspensionDepth == 0)
            {
                _cameraPictureFormulae.Clear();
                bool oldUpdating = _workbookSet.Application.ScreenUpdating;
                bool oldEvents = _workbookSet.Application.EnableEvents;
                bool updated = false;
                try
                {
                    foreach (Workbook workbook in _workbookSet)
                    {
                        try
                        {
                            // While pictures are processed, the name refers to a cell, so a
                            // picture can be pointed at it. Afterwards it is redefined as the
                            // constant 0, so those pictures don't refer to a range until resume
                            // points the name back at the cell.
                            var name = workbook.Names.Add(DisableCameraObjectsName, "=TalmeVioFormats!A1");
                            name.Visible = false;
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Error adding valid DisableCameraObjectsName");
                        }

                        foreach (Worksheet worksheet in workbook.Worksheets.Cast<Worksheet>())
                        {
                            foreach (Microsoft.Office.Interop.Excel.Shape shape in worksheet.ExcelWorksheet.Shapes)
                            {
                                // Events and screen updating are switched off on the first shape
                                // found, so workbooks with no shapes leave application state
                                // alone.
                                if (!updated)
                                {
                                    _workbookSet.Application.EnableEvents = false;//suppress WorksheetActivate events
                                    _workbookSet.Application.SetScreenUpdating(false);
                                    updated = true;
                                }

                                SuspendCameraPictureDrawing(worksheet, shape);
                            }
                        }

                        try
                        {
                            var name = workbook.Names.Add(DisableCameraObjectsName, "0");
                            name.Visible = false;
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Error adding INVALID DisableCameraObjectsName");
                        }
                    }
                }
                finally
                {
                    if (updated)
                    {
                        if (_workbookSet.Application.EnableEvents != oldEvents)
                        {
                            _workbookSet.Application.EnableEvents = oldEvents;
                        }

                        _workbookSet.Application.SetScreenUpdating(oldUpdating);
                    }
                }
            }

            // Counted on nested calls too, even though they skip the scan, so each Dispose has a
            // matching decrement.
            ++_suspensionDepth;
		}

		private void SuspendCameraPictureDrawing(Worksheet worksheet, Microsoft.Office.Interop.Excel.Shape shape)
		{
			if (shape.Type == MsoShapeType.msoPicture)
			{
				Picture oPicture;
				try
				{
					// Reading DrawingObject can throw or give a non-Picture; in both cases the
					// shape is left alone.
					oPicture = shape.DrawingObject as Picture;
				}
				catch
				{
					// sometimes this throws - ignore it
					return;
				}

				if (oPicture is null)
				{
					return;
				}

				string formula = null;
				try
				{
					formula = oPicture.Formula;
				}
				catch // sometimes the formula is not returned properly by Excel
				{
				}
				if (!string.IsNullOrEmpty(formula))
				{
					// Trailing spaces are trimmed, and a formula made only of spaces counts as
					// none.
					formula = formula.TrimEnd(' ');
					if (!string.IsNullOrEmpty(formula))
					{
						TalmeVio.Model.Range range = null;
						try
						{
							// Only formulas that evaluate to a range, relative to this worksheet,
							// count as camera links, for example "=$A$1:$C$5". Other formulas are
							// left in place.
							range = worksheet.EvaluateRange(formula);
						}
						catch
						{
						}
						if (range != null)
						{
							// Recorded before clearing, so resume can restore it even when
							// clearing falls back to the name.
							_cameraPictureFormulae[oPicture] = formula;
							try
							{
								oPicture.Formula = "";
							}
							catch
							{
                                try
                                {
                                    oPicture.Formula = DisableCameraObjectsName;
                                }
                                catch (Exception e)
                                {
                                    _logger.Error(e, "An exception was thrown while oPicture.Formula was being set.");
                                }
							}
						}
					}
				}
			}
		}

		private void ResumeCameraPictureDrawing()
		{
            if (_suspensionDepth > 0)
            {
                // Never drops below zero. An unmatched resume at depth 0 still runs the restore
                // pass, which then only resets the names.
                --_suspensionDepth;
            }
            if (_suspensionDepth == 0)
            {
                bool oldUpdating = _workbookSet.Application.ScreenUpdating;
                bool oldEvents = _workbookSet.Application.EnableEvents;
                bool updated = false;
                try
                {
                    foreach (Workbook workbook in _workbookSet)
                    {
                        try
                        {
                            // The name points back at its cell before any picture formula is
                            // restored.
                            var name = workbook.Names.Add(DisableCameraObjectsName, "=TalmeVioFormats!A1");
                            name.Visible = false;
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Error resetting DisableCameraObjectsName");
                        }
                    }

                    foreach (KeyValuePair<Picture, string> keyValuePair in _cameraPictureFormulae)
                    {
                        if (!string.IsNullOrEmpty(keyValuePair.Value))
                        { 
                            if (!updated)
                            {
                                _workbookSet.Application.EnableEvents = false;//suppress WorksheetActivate events
                                _workbookSet.Application.SetScreenUpdating(false);
                                updated = true;
                            }
                            try
                            {
                                // A failure on one picture is ignored, so the rest are still
                                // restored.
                                keyValuePair.Key.Formula = keyValuePair.Value;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                finally
                {
                    if (updated)
                    {
                        if (_workbookSet.Application.EnableEvents != oldEvents)
                        {
                            _workbookSet.Application.EnableEvents = oldEvents;
                        }
                        _workbookSet.Application.SetScreenUpdating(oldUpdating);
                    }
                }
                _cameraPictureFormulae.Clear();
            }
		}
	}
}
