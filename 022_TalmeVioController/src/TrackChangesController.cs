/*
 * Marks which rows of a tracked range were changed by writing true into a one-column output range
 * beside it, and finds or creates the tracking area tied to a formula cell. HandleChange checks
 * every area on the sheet that has both a valid track range and a valid output range. GetArea
 * holds a lock on the sheet's area collection while it drops invalid areas and looks one up by its
 * calling cell, so each cell gets at most one area.
 */
using System;
using System.Drawing;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Collections;

namespace TalmeVio.Controller
{
    /// <summary>
    /// This class controlls some of the actions of a TrackChangeArea, separated from model class for serialisation
    /// </summary>
    public class TrackChangesController
    {
        TrackChangesArea _area;

        public TrackChangesController(TrackChangesArea area)
        {
            _area = area;
        }

        public void ClearOutput()
        {
            // An output range that is null or invalid is left untouched; otherwise every cell in
            // it is set to the empty string.
            if (_area.OutputRange?.IsValid ?? false)
            {
                _area.OutputRange.Value = "";
            }
        }

        public static void HandleChange(Workbook book, string sheet, Rectangle[] updatedAreas)
        {
            Worksheet ws = book.Worksheets[sheet];
            foreach (var check in ws.TrackChangesAreas)
            {
                if (check.TrackRange?.IsValid ?? false)
                {
                    if (check.OutputRange?.IsValid ?? false)
                    {
                        // Only the first rectangle of the track range is compared with the
                        // updates.
                        var rect = check.TrackRange.GetAreas().First();

                        foreach (var updatedArea in updatedAreas)
                        {
                            if (rect.IntersectsWith(updatedArea))
                            {
                                var area = Rectangle.Intersect(updatedArea, rect);

                                // Rows are offset from the top of the track range: with a track
                                // range on rows 10–14 and an update on rows 12–13, the output rows
                                // OutputRow+2 to OutputRow+3 are set true. Overlap in any column
                                // marks the whole row.
                                ws.Cells[check.OutputRange.Row + (area.Top - rect.Top), check.OutputRange.Column, check.OutputRange.Row + (area.Top - rect.Top) + area.Height - 1, check.OutputRange.Column].Value = true;
                            }
                        }
                    }
                }
            }
        }

        public static TrackChangesArea GetArea(Workbook book, string sheet, Point formulaPoint)
        {
            var ws = book.Worksheets[sheet];
            var caller = ws.Cells[formulaPoint];
            // The sheet's area collection is locked, so cleanup, lookup and insertion happen as
            // one step.
            lock (ws.TrackChangesAreas)
            {
                ws.TrackChangesAreas.RemoveInvalidAreas();
                TrackChangesArea area = null;

                // Areas are keyed by the calling cell, so a repeat call from the same cell returns
                // the existing area.
                if (ws.TrackChangesAreas.Contains(caller))
                {
                    area = ws.TrackChangesAreas[caller];
                }
                else
                {
                    area = new TrackChangesArea(caller);
                    ws.TrackChangesAreas.Add(area);
                }
                return area;
            }
        }
    }
}
