/*
 * Simple integer size and rectangle records for chart JSON, with a conversion that lets a
 * System.Drawing.Rectangle be assigned directly.
 */
namespace TalmeVio.View.Charting.Json
{
    internal class Size
    {
        public int x;
        public int y;
    }

    internal class Rectangle
    {
        public int x;
        public int y;
        public int width;
        public int height;

        /// <summary>
        /// Copies the four values field by field; System.Drawing.Rectangle is a struct, so the
        /// source is never null.
        /// </summary>
        public static implicit operator Rectangle(System.Drawing.Rectangle rect)
        {
            return new Rectangle
            {
                x = rect.X,
                y = rect.Y,
                width = rect.Width,
                height = rect.Height,
            };
        }
    }
}
