using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using SpreadsheetGear;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.UserControl.DashboardControls;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>An html renderer for Workbook/Worksheet's and Range's</summary>
    public abstract class RangeSerialiserBase : FloatingObjectSerialiser
    {
        /// <summary>
        /// Shared base for range renderers, holding the viewport, sheet name, cell padding and view
        /// state given at construction plus the capability flags copied between renderers.
        /// </summary>
        protected SuppressibleDiv m_Div;
        protected internal readonly WebViewport m_Viewport;
        protected readonly string m_ViewportSheetName;
        protected readonly Padding m_CssCellPadding;
        protected readonly SpreadsheetViewState m_ssvState;

        #region Construction

        public RangeSerialiserBase(
            WebBook book, int zoom, SpreadsheetViewState ssvState,
            Padding cssCellPadding, WebViewport viewport, string viewportSheetName)
            : base(book, zoom)
        {
            m_Div = new SuppressibleDiv();
            m_Viewport = viewport;
            m_ViewportSheetName = viewportSheetName;
            m_ssvState = ssvState;
            m_CssCellPadding = cssCellPadding;
            // ParentViewPorts stays null when no viewport is given, so callers must handle a null
            // list.
            if (m_Viewport != null)
            {
                ParentViewPorts = new List<WebViewport>();
                ParentViewPorts.Add(m_Viewport);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The range to display/save
        /// </summary>
        public IRange Range { get; set; }

        /// <summary>
        /// Starts with only the owning viewport; the setter is private, so other classes can read
        /// the list and add to it but not replace it.
        /// </summary>
        internal List<WebViewport> ParentViewPorts { get; private set; }
        #region Capabilities
        /// <summary>
        /// Can the renderer freeze panes?
        /// </summary>
        public bool CanFreezePanes { get; set; }

        /// <summary>
        /// Can the renderer dispaly groupings?
        /// </summary>
        public bool CanDisplayGroupings { get; set; }

        /// <summary>
        /// Can the renderer dispaly headings?
        /// </summary>
        public bool CanDisplayHeadings { get; set; }

        /// <summary>
        /// Is the range rendered as a camera object?
        /// </summary>
        public bool IsCameraObject { get; set; }

        /// <summary>
        /// Are we rendering all objects?
        /// </summary>
        public bool RenderAllFloatingObjects { get; set; }

        /// <summary>
        /// Base for URLs
        /// </summary>
        public virtual string BaseUrl { get; set; }

        /// <summary>
        /// Mode to render in
        /// </summary>
        public Browser.RenderModes RenderMode { get; set; }

        /// <summary>
        /// Should the html representation include the hover states/collapsible headings
        /// </summary>
        public virtual bool WriteInteractiveElements { get; set; }

        /// <summary>
        /// Option to not display the container div, eg if embedded in another spreadhseet
        /// </summary>
        public bool SupressContainerDiv { get; set; }

        /// <summary>
        /// Determines whether labels can contain raw HTML colons.
        /// </summary>
        public virtual bool AllowHtmlColon { get; set; }
        #endregion
        #endregion

        #region Public Methods.

        /// <summary>
        /// Copies only the capability and mode flags. Range, viewport, padding and view state stay
        /// with each instance, so a target keeps its own data source.
        /// </summary>
        public static void CopySettings(RangeSerialiserBase from, RangeSerialiserBase to)
        {
            to.CanFreezePanes = from.CanFreezePanes;
            to.CanDisplayGroupings = from.CanDisplayGroupings;
            to.CanDisplayHeadings = from.CanDisplayHeadings;
            to.IsCameraObject = from.IsCameraObject;
            to.BaseUrl = from.BaseUrl;
            to.RenderMode = from.RenderMode;
            to.WriteInteractiveElements = from.WriteInteractiveElements;
            to.RenderAllFloatingObjects = from.RenderAllFloatingObjects;
            to.SupressContainerDiv = from.SupressContainerDiv;
            to.AllowHtmlColon = from.AllowHtmlColon;
        }
        #endregion
    }
}
