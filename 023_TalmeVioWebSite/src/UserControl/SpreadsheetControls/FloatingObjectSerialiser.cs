/*
 * Turns a floating object's position and size, held in points, into CSS pixel styles. Location and
 * Size multiply by the book's PointToPixelRatio and then add offsets that subclasses may override.
 * The default left and top offset is 0 for the "virtual" viewport serialiser type and 1 otherwise,
 * and Firefox gets one more pixel. Subclasses provide FloatingObject, whose Width, Height and
 * ZIndex feed the styles. Book must be set before Location, Size or the ToPixels helpers are read,
 * and the Firefox check needs a live Context.
 */
using System.Drawing;
using System.Web.UI;
using TalmeVio.Model;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Immutable value that pairs an ID, a position and the formula text; all three are set only
    /// through the constructor.
    /// </summary>
    public struct EditableFormula
    {
        readonly int m_ID;
        readonly Point m_Pos;
        readonly string m_Formula;

        public int ID { get => m_ID; }
        public Point Pos { get => m_Pos; }
        public string Formula { get => m_Formula; }

        public EditableFormula(int ID, Point Pos, string Formula)
        {
            m_ID = ID;
            m_Pos = Pos;
            m_Formula = Formula;
        }
    }

    public abstract class FloatingObjectSerialiser : WebControls.UserControl
    {
        public FloatingObjectSerialiser(WebBook Book, int Zoom)
            : base()
        {
            m_Book = Book;
            m_Zoom = Zoom;
        }

        protected override string GetApplicationUrl()
        {
            return Path.GetApplicationUrl(Context.Request);
        }

        /// <summary>
        /// Held in points; Location scales it to pixels.
        /// </summary>
        private PointF m_RelativePosition = new PointF();
        public PointF RelativePosition
        {
            get { return m_RelativePosition; }
            set { m_RelativePosition = value; }
        }

        private WebBook m_Book = null;
        public WebBook Book
        {
            get { return m_Book; }
            set { m_Book = value; }
        }
        private int m_Zoom = 0;
        public int Zoom
        {
            get { return m_Zoom; }
            set { m_Zoom = value; }
        }
        private bool m_InteractiveControlsVisible = true;
        public bool InteractionControlsVisible
        {
            get { return m_InteractiveControlsVisible; }
            set { m_InteractiveControlsVisible = value; }
        }

        /// <summary>
        /// When false, AddPositionAttributes writes only width, height and z-index and leaves
        /// placement to the surrounding layout.
        /// </summary>
        public bool WriteTopLeft { get; set; } = true;

        /// <summary>
        /// Dispatches on the runtime type; a control that is neither an HtmlControl nor a
        /// WebControl gets no position styles.
        /// </summary>
        protected void AddPositionAttributes(System.Web.UI.Control ctrl)
        {
            if (ctrl is System.Web.UI.HtmlControls.HtmlControl htmlCtrl)
                AddPositionAttributes(htmlCtrl);
            else if (ctrl is System.Web.UI.WebControls.WebControl webCtrl)
                AddPositionAttributes(webCtrl);
        }

        protected void AddPositionAttributes(System.Web.UI.WebControls.WebControl ctrl)
        {
            AddPositionAttributes(ctrl.Attributes, ctrl.Style);
        }

        protected void AddPositionAttributes(System.Web.UI.HtmlControls.HtmlControl ctrl)
        {
            AddPositionAttributes(ctrl.Attributes, ctrl.Style);
        }

        protected abstract IFloatingWebObject FloatingObject
        {
            get;
        }

        /// <summary>
        /// Every value is rounded to whole pixels by the "0" format. Example: RelativePosition
        /// (10,20), ratio 1.3333, virtual serialiser, not Firefox gives left 13px and top 27px.
        /// z-index is written only when it is non-zero.
        /// </summary>
        protected virtual void AddPositionAttributes(AttributeCollection attrs, CssStyleCollection style)
        {
            if (WriteTopLeft)
            {
                style["position"] = "absolute";
                PointF pt = Location;
                style["left"] = pt.X.ToString("0") + "px";
                style["top"] = pt.Y.ToString("0") + "px";
            }
            SizeF size = Size;
            style["width"] = size.Width.ToString("0") + "px";
            style["height"] = size.Height.ToString("0") + "px";
            if (FloatingObject.ZIndex != 0)
                style["z-index"] = FloatingObject.ZIndex.ToString();
        }

        /// <summary>
        /// Example: X of 30 points at ratio 1.25, with a non-virtual serialiser (+1) on Firefox
        /// (+1), gives 37.5 + 2 = 39.5 pixels before rounding.
        /// </summary>
        public PointF Location
        {
            get
            {
                int left = LeftAdjustment;
                int top = TopAdjustment;
                FixAdjustmentsByBrowser(ref left, ref top);

                return new PointF(RelativePosition.X * Book.WindowInfo.PointToPixelRatio + left,
                   RelativePosition.Y * Book.WindowInfo.PointToPixelRatio + top
                );
            }
        }

        /// <summary>
        /// Width and height get only the overridable deltas, with no browser correction, unlike
        /// Location.
        /// </summary>
        public SizeF Size
        {
            get
            {
                int WidthDelta = WidthAdjustment;
                int HeightDelta = HeightAdjustment;

                return new SizeF(
                   ((TalmeVio.Model.IFloatingObject)FloatingObject).Width * Book.WindowInfo.PointToPixelRatio + WidthDelta
                   , ((TalmeVio.Model.IFloatingObject)FloatingObject).Height * Book.WindowInfo.PointToPixelRatio + HeightDelta
                );
            }
        }

        /// <summary>
        /// Firefox moves both offsets by one pixel; every other browser leaves them unchanged.
        /// </summary>
        protected void FixAdjustmentsByBrowser(ref int left, ref int top)
        {
            if (Browser.IsFirefox(Context.Request.Browser))
            {
                left++;
                top++;
            }
        }

        protected double ToPixels(int i)
        {
            return ToPixels((double)i);
        }

        protected double ToPixels(double d)
        {
            return d * Book.WindowInfo.PointToPixelRatio;
        }

        protected string ToPx(int i)
        {
            return ToPx((double)i);
        }

        /// <summary>
        /// Example: 12 points at a ratio of 1.5 gives "18px".
        /// </summary>
        protected string ToPx(double d)
        {
            return ToPixels(d).ToString("0") + "px";
        }

        /// <summary>
        /// The shared default for both LeftAdjustment and TopAdjustment.
        /// </summary>
        private int GetAdjustmentForSerialiserType()
        {
            if (ViewportPaneSerialiser.GetSerialiserType(Book) == "virtual")
                return 0;
            else
                return 1;

        }

        public virtual int LeftAdjustment
        {
            get
            {
                return GetAdjustmentForSerialiserType();
            }
        }

        public virtual int TopAdjustment
        {
            get
            {
                return GetAdjustmentForSerialiserType();
            }
        }

        /// <summary>
        /// Width adjustment in pixels (negative is smaller)
        /// </summary>
        public virtual int WidthAdjustment { get { return 0; } }

        /// <summary>
        /// Height adjustment in pixels (negative is smaller)
        /// </summary>
        public virtual int HeightAdjustment { get { return 0; } }
    }
}
