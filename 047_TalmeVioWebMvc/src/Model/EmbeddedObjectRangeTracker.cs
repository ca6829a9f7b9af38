using System;
using TalmeVio.Model;
using System.Drawing;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Records each embedded object's position as a workbook name so later row or column edits move
    /// the name, and the object can be placed from it.
    /// </summary>
    public class EmbeddedObjectRangeTracker
    {
        public Workbook Book { get; private set; }
        public EmbeddedObjectRangeTracker( Workbook book )
        {
            Book = book;
        }


        public void InitialiseTrackerRanges( )
        {
            foreach (Worksheet sheet in Book.Worksheets)
            {
                foreach (IEmbeddedObject ge in sheet.EmbeddedObjects)
                    InitialiseTrackerRange( sheet, ge );
            }
        }

        //Add range to workbook, with name matching the guid of the embedded object, at it's current location.
        private void InitialiseTrackerRange( Worksheet sheet, IEmbeddedObject obj )
        {
            // Sheet-qualified absolute A1 address, so the name refers to a fixed cell block on the
            // right sheet.
            string refersTo = "=" + obj.Location.GetAddress( true, true, true );
            Book.Names.Add( GetTrackerRangeName( obj ), refersTo, ReferenceStyles.A1 );
        }

        //Produce a valid range name based on the guid of the embedded object.
        private static string GetTrackerRangeName( IEmbeddedObject g )
        {
            // Dashes are replaced because they are not allowed in range names; e.g. a guid
            // "1a2b-..." yields "XL3ObjLocation1a2b_...".
            return "XL3ObjLocation" + g.Guid.ToString().Replace( '-', '_' );
        }


        /// <summary>
        /// Passing null means no object is excluded, so every object on the sheet is repositioned.
        /// </summary>
        public void UpdateObjectLocations( Worksheet sheet )
        {
            UpdateOtherObjectLocations( sheet, null );
        }

        public void UpdateOtherObjectLocations( Worksheet sheet, IEmbeddedObject obj )
        {
            // We don't track locations on the repeater sheet since we only need to readjust objects where one has appeared while 
            // editing (because it might hit another)which can only happen on a data sheet. The tracking is fragile since the SpreadsheetGear
            // calcualtions mean it will always appear broken, and grids or pivots which don't move at all will break our
            // comparisons because they fire off the grid layout setting the RangeTracker ranges to bogus values. (XL3-8891).
            if (sheet.IsRepeater)
                return;

            foreach (IEmbeddedObject ge in sheet.EmbeddedObjects)
            {
                // The object that caused the change keeps its own location and is not reset from
                // its tracker name.
                if (ge != obj)
                {
                    Range rng = (Range)Book.Names[GetTrackerRangeName( ge )].RefersToRange;

                    // If the name has been deleted (copying and pasting multiple times into a grid for example), then 
                    // we can't update the location. However, it means that this function will not respond as often
                    // since it relies on changes elsewhere to trigger it.
                    if (rng != null)
                    {
                        // Only refresh the stored grid areas if the location has changed.
                        Point old = ge.Location.Location;
                        ge.Location = rng;
                        // Comparing the top-left point only: a resize that keeps the origin does
                        // not re-store grid areas.
                        if (ge.Location.Location != old)
                        {
                            Grid grid = ge as Grid;
                            if (grid != null && grid.GridAreasStored)
                                grid.StoreGridAreas();
                        }
                    }
                }
            }
        }
    }
}
