/*
 * Holds window display options; setting Dpi recomputes PointToPixelRatio as Dpi / 72, which
 * PointToPixel multiplies by and PixelToPoint divides by. The constructor's 96 dpi gives a ratio
 * of about 1.333, so 12 points become 16 pixels.
 */
namespace TalmeVio.Web.Mvc.Model
{
    public class WindowInfo
    {
        public WindowInfo()
        {
            Dpi = 96;
        }

        /// <summary>
        /// NoIndicator has the implicit value 0, between -1 and 1.
        /// </summary>
        public enum CommentDisplayMode
        {
            NoIndicator,
            CommentIndicatorOnly = -1,
            CommentAndIndicator = 1
        }

        private int m_Dpi;
        public int Dpi
        {
            get
            {
                return m_Dpi;
            }
            set
            {
                m_Dpi = value;
                // A Dpi of 0 makes the ratio 0, and PixelToPoint then returns infinity or NaN.
                PointToPixelRatio = Dpi / 72.0f;
            }
        }

        public int? MicrochartRenderDpi { get; set; }

        public float PointToPixelRatio { get; private set; }

        public float PointToPixel(float num)
        {
            return num * PointToPixelRatio;
        }

        public float PixelToPoint(float num)
        {
            return num / PointToPixelRatio;
        }

        public bool DisplayToolbar { get; set; }
        public CommentDisplayMode DisplayCommentIndicator { get; set; }


        /// <summary>
        /// Web only. Frames to target.
        /// </summary>
        public string Target { get; set; }
        public bool CloseCopiesWhenOpened { get; set; }        
    }
}
