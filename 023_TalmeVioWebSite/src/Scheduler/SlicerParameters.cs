namespace TalmeVio.Web.Site.Scheduler
{
    /// <remarks>
    /// We need to separate "None" (because no slicer parameters were sent) from "Empty" (because a JSON empty array was sent),
    /// without the caller having to check the JSON text itself.
    /// </remarks>
    public class SlicerParameters
    {
        /// <summary>
        /// Slicer GUIDs to use in the Excel workbooks.
        /// </summary>
        /// <remarks>
        /// Null means there were no slicer parameters; empty means the slicer parameters were an empty array.
        /// </remarks>
        public System.Guid[] SlicerGuids { get; set; }

        /// <summary>
        /// Selections for each slicer GUID.
        /// </summary>
        /// <remarks>
        /// Null means there were no slicer parameters; empty means the slicer parameters were an empty array.
        /// </remarks>
        public string[][] SlicerSelections { get; set; }

        public SlicerParameters()
        {
        }

        public SlicerParameters(System.Guid[] slicerGuids, string[][] slicerSelections)
        {
            SlicerGuids = slicerGuids;
            SlicerSelections = slicerSelections;
        }

        public static SlicerParameters None() => new SlicerParameters(null, null);

        /// <summary>
        /// Both share one static zero-length array each; they cannot be changed, so sharing is
        /// harmless to callers.
        /// </summary>
        public static SlicerParameters Empty() => new SlicerParameters(EmptyGuids, EmptySelections);

        public bool IsNone => SlicerGuids == null && SlicerSelections == null;

        /// <summary>
        /// True only when both arrays exist and both have length zero.
        /// </summary>
        public bool IsEmpty => SlicerGuids != null && SlicerGuids.Length == 0 && SlicerSelections != null && SlicerSelections.Length == 0;

        private static readonly System.Guid[] EmptyGuids = new System.Guid[0];
        private static readonly string[][] EmptySelections = new string[0][];
    }
}
