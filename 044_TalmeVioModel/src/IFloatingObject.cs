using System.Drawing;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>	Interface for floating object. </summary>
    public interface IFloatingObject
    {
        /// <summary>	Left of the floater on the workbook. Defined in points. 72 points to 1 inch (approx).	</summary>
        float Left
        {
            // Measured in points, at 72 points to the inch; 144 points is 2 inches.
            get;
            set;
        }

        /// <summary>	Top of floater on workbook. Defined in points 72 points to 1 inch (approx.	</summary>
        float Top
        {
            // Measured in points; a value of 72 places the object one inch from the top.
            get;
            set;
        }

        /// <summary>	Width of floater on workbook. Defined in points 72 points to 1 inch (approx.	</summary>
        float Width
        {
            // Measured in points; 216 points is 3 inches.
            get;
            set;
        }

        /// <summary>	Height of floater on workbook. Defined in points 72 points to 1 inch (approx.	</summary>
        float Height
        {
            // Measured in points; 36 points is half an inch.
            get;
            set;
        }

        /// <summary>	How does float float?, does it fixed it size? etc.	</summary>
        FloatingObjectPlacement Placement
        {
            // Decides whether the object moves, moves and resizes, or stays put as the cells
            // beneath it change.
            get;
            set;
        }

        /// <summary>
        /// Whether the object is printed with the sheet.
        /// </summary>
        bool PrintObject
        {
            get;
            set;
        }

        /// <summary>
        /// A rectangle locking the top-left to a sheet cell reference, alo defines the original width and height of the object
        /// to calculate the correct scaling through movement and resizing.
        /// </summary>
        Rectangle AssociatedRectangle
        {
            // The top-left corner is tied to a sheet cell. Width and height keep the original size
            // so scaling can be recalculated after moves and resizes.
            get;
            set;
        }

        /// <summary>
        /// If the floting object is hidden or not.
        /// </summary>
        bool Hidden
        {
            // Hides the object without removing it.
            get;
            set;
        }

        /// <summary>	Mapping to the shape name associated with a specific floatiing object. </summary>
        string AssociatedShapeName
        {
            // The name of the worksheet shape that backs this object. It must match the shape so
            // the two can be paired.
            get;
            set;
        }
    }
}
