using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Contains extension methods that are specific to models
	/// </summary>
	public static class ModelExtensionMethods
    {
        /// <summary>
        /// Determines whether this instance is an iApp WebBook.
        /// </summary>
        /// <param name="book">The book.</param>
        /// <returns>
        ///   <c>true</c> if  instance is an iApp; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsiApp(this WebBook book)
        {
            bool iApp = false;
            // Reads the original parameters, not the current ones.
            Parameter iAppParam = book.OriginalParameters["iApp"];

            // A missing parameter or a value bool.TryParse rejects, for example "yes", gives
            // false.
            if (iAppParam != null)
                bool.TryParse(iAppParam.Value, out iApp);

            return iApp;
        }

        /// <summary>
        /// Updates the bounding rectangle so that it matches the shapes "geometry"
        /// </summary>
        public static void UpdateBoundingRectangle(this IFloatingWebObject fo)
        {
            // Copies the shape's position and size, for example Left 10, Top 20, Width 100, Height
            // 50 becomes the rectangle (10, 20, 100, 50).
            fo.BoundingRectangle = new System.Drawing.RectangleF(fo.Left, fo.Top, fo.Width, fo.Height);
        }

        /// <summary>
        /// Restores the floaty object so that the shape's "geometry" matches the bounding rectangle
        /// </summary>
        public static void RestoreBoundingRectangle(this IFloatingWebObject fo)
        {
            // Reverses UpdateBoundingRectangle by writing the stored rectangle back to the shape.
            fo.Left = fo.BoundingRectangle.Left;
            fo.Top = fo.BoundingRectangle.Top;
            fo.Width = fo.BoundingRectangle.Width;
            fo.Height = fo.BoundingRectangle.Height;
        }
    }
}
