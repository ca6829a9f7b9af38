/*
 * Collects requests to hide or show rows, columns and worksheets, and applies them later in one
 * batch. Requests are stored in two dictionaries keyed by cell location, so a newer request from
 * the same cell, or for the same sheet, replaces the older one. ExecuteRowColumnVisibles applies
 * them with events off, screen updating possibly off and camera objects suspended. It then empties
 * both registries and restores the application flags. While it runs, Executing makes the register
 * methods ignore new requests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using TalmeVio.SpreadsheetFunctions.Client;

namespace TalmeVio.Excel.Controller
{
    public class RowColumnVisibleController
    {
        private class RowColumnVisible
        {
            private readonly TalmeVio.Model.Range _rootRange;
            private readonly bool _hide;

            public RowColumnVisible(TalmeVio.Excel.Model.Range rootRange, bool visible, RowColumnVisibleType type)
            {
                // The Row or Column type widens the range to whole rows or columns, so the entire
                // row or column is hidden, not just the formula cells.
                this._hide = !visible;
                switch (type)
                {
                    case RowColumnVisibleType.Row: this._rootRange = rootRange.EntireRow; return;
                    case RowColumnVisibleType.Column: this._rootRange = rootRange.EntireColumn; return;
                    default: throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(RowColumnVisibleType));
                }
            }

            public void Activate()
            {
                // Writes only when the state differs, which skips a needless change to the sheet.
                if (_rootRange.Hidden != _hide)
                    _rootRange.Hidden = _hide;
            }
        }

        private class WorksheetVisible
        {
            private readonly TalmeVio.Model.Workbook _book;
            private readonly string _sheetname;
            private readonly TalmeVio.Model.Worksheet.Visibility _vis;

            public WorksheetVisible(TalmeVio.Model.Workbook book, string sheetname, bool visible)
            {
                this._vis = visible ? TalmeVio.Model.Worksheet.Visibility.Visible : TalmeVio.Model.Worksheet.Visibility.Hidden;
                this._book = book;
                this._sheetname = sheetname;
            }

            public void Activate()
            {
                // The sheet is looked up by name when the request is applied, not when it is
                // registered. If the lookup gives null, nothing happens.
                var ws = this._book.Worksheets[this._sheetname];
                if (ws != null && ws.Visible != this._vis)
                    ws.Visible = this._vis;
            }
        }


        private TalmeVio.Excel.Model.WorkbookSet _workbookSet;
        /// <summary>
        /// Three or more row/column requests, or any worksheet request, turn screen updating off
        /// during execution. One or two row/column requests alone leave screen updating as it is.
        /// </summary>
        private const int ROWCOLUMNVISIBLE_SCREENUPDATE_THRESHOLD = 2;
        public bool Executing { get; private set; }
        private Dictionary<CellLocation, RowColumnVisible> _registeredRowColumnVisibles = new Dictionary<CellLocation, RowColumnVisible>();
        private Dictionary<CellLocation, WorksheetVisible> _registeredWorksheets = new Dictionary<CellLocation, WorksheetVisible>();

        public RowColumnVisibleController(WorkbookSet workbookSet)
        {
            this._workbookSet = workbookSet;
        }

        public void RegisterRowColumnVisible(TalmeVio.Excel.Model.Range formulaRange, bool visible, RowColumnVisibleType type)
        {
            if (this.Executing)
                return;
            if (formulaRange == null)
                return;
            // Keyed by the formula cell, so registering again from the same cell replaces its
            // earlier request.
            var cl = new CellLocation(formulaRange.Worksheet.Workbook, formulaRange.Worksheet.Name, formulaRange.Column, formulaRange.Row);
            this._registeredRowColumnVisibles[cl] = new RowColumnVisible(formulaRange, visible, type);
        }

        public void RemoveRowColumnVisiblesFromWorkbook(TalmeVio.Excel.Model.Workbook workbook)
        {
            if (workbook == null)
                return;
            if (_registeredRowColumnVisibles.Count == 0)
                return;
            // Keys are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            var clsToRemove = new List<CellLocation>();
            foreach (var cl in _registeredRowColumnVisibles.Keys)
                if (cl.Workbook == workbook)
                    clsToRemove.Add(cl);
            foreach (var cl in clsToRemove)
                this._registeredRowColumnVisibles.Remove(cl);
        }

        public void RemoveRowColumnVisiblesFromRange(TalmeVio.Excel.Model.Range range)
        {
            if (range == null)
                return;
            if (_registeredRowColumnVisibles.Count == 0)
                return;
            var clsToRemove = new List<CellLocation>();
            foreach (var cl in _registeredRowColumnVisibles.Keys)
                if (cl.Workbook == range.Worksheet.Workbook && cl.SheetName == range.Worksheet.Name && range.ContainsPoint(new System.Drawing.Point(cl.Column, cl.Row)))
                    clsToRemove.Add(cl);
            foreach (var cl in clsToRemove)
                this._registeredRowColumnVisibles.Remove(cl);
        }

        public void RegisterWorksheetVisible(Model.Workbook book, string sheetname, bool visible)
        {
            if (this.Executing)
                return;
            if (book == null)
                return;
            // Column and row are fixed at zero, so there is one entry per workbook and sheet name,
            // and the last request wins.
            var cl = new CellLocation(book, sheetname, 0, 0);
            this._registeredWorksheets[cl] = new WorksheetVisible(book, sheetname, visible);
        }

        public void ExecuteRowColumnVisibles()
        {
            if (this._registeredRowColumnVisibles.Count == 0 && this._registeredWorksheets.Count == 0)
                return;

            using (Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                // The original values are captured before any change so that the finally block can
                // put them back.
                var screenUpdating = this._workbookSet.Application.ScreenUpdating;
                var enableEvents = this._workbookSet.Application.EnableEvents;
                this._workbookSet.Application.EnableEvents = false;
                if (this._registeredRowColumnVisibles.Count > ROWCOLUMNVISIBLE_SCREENUPDATE_THRESHOLD || _registeredWorksheets.Count > 0)
                    _workbookSet.Application.SetScreenUpdating(false);

                IDisposable cameraObjects = null;
                try
                {
                    // Camera objects stay suspended while rows, columns and sheets change, and
                    // resume when the returned handle is disposed.
                    cameraObjects = CameraObjectManager.SuspendCameraObjects(this._workbookSet);

                    this.Executing = true;

                    foreach (var targ in _registeredRowColumnVisibles)
                        targ.Value.Activate();
                    foreach (var targ in _registeredWorksheets)
                        targ.Value.Activate();
                }
                finally
                {
                    // The registries are cleared and Executing is reset even when an Activate call
                    // throws, so a failed request is not retried in the next batch.
                    this._registeredRowColumnVisibles.Clear();
                    this._registeredWorksheets.Clear();
                    this.Executing = false;

                    if (cameraObjects != null)
                    {
                        try
                        {
                            cameraObjects.Dispose();
                        }
                        catch { } //if ActiveWindow isn't visible
                    }
                    // Each flag is written back only when it differs from the captured value.
                    if (this._workbookSet.Application.EnableEvents != enableEvents)
                        this._workbookSet.Application.EnableEvents = enableEvents;
                    if (this._workbookSet.Application.ScreenUpdating != screenUpdating)
                        this._workbookSet.Application.ScreenUpdating = screenUpdating;
                }
            }
        }
    }
}
