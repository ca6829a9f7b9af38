/*
 * Renders a slicer list as one positioned div that holds a separate slicer serialiser for each
 * slicer in the list. Render builds the container only when interactive elements are wanted and
 * the list is visible. It styles the container from the list's background, border and alignment
 * settings. It sizes each slicer by the list's orientation and gives it an absolute index built
 * from the list index and its position. It then adds the container to this control's Controls and
 * calls base.Render. Each child copies WriteInteractiveElements when it is created, so the flag
 * must be set before Render runs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.SpreadsheetFunctions;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using DimensionSlicerList = TalmeVio.Web.Mvc.Model.DimensionSlicerList;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Serialiser for DimensionSlicerList which allows generic slicer events to be serialised
    /// as Xml.
    /// </summary>
    public class DimensionSlicerListSerialiser : FloatingObjectSerialiser
    {
        private WebSheet m_Sheet;
        private DimensionSlicerList m_SlicerList;
        private int m_SlicerListIndex;
        private bool m_WriteInteractiveElements;

        /// <summary>
        /// Indicate whether to write interactive content
        /// </summary>
        public bool WriteInteractiveElements
        {
            get { return m_WriteInteractiveElements; }
            set { m_WriteInteractiveElements = value; }
        }

        /// <summary>
        /// Constructor for DimensionSlicerListSerialiser
        /// </summary>
        /// <param name="Book"></param>
        /// <param name="Sheet"></param>
        /// <param name="Zoom"></param>
        /// <param name="SlicerList"></param>
        /// <param name="SlicerListIndex"></param>
        public DimensionSlicerListSerialiser(WebBook Book, WebSheet Sheet, int Zoom, DimensionSlicerList SlicerList, int SlicerListIndex) :
            base(Book, Zoom)
        {
            m_Sheet = Sheet;
            m_SlicerList = SlicerList;
            m_SlicerListIndex = SlicerListIndex;
        }

        /// <summary>
        /// Get the floating object, in this case the Slicer
        /// </summary>
        protected override IFloatingWebObject FloatingObject
        {
            get { return m_SlicerList; }
        }

        /// <summary>
        /// Get an absolute slicer index from a slicer index within a slicer list index
        /// </summary>
        /// <param name="ListIndex"></param>
        /// <param name="SlicerIndex"></param>
        /// <returns></returns>
        internal static int GetSlicerIndex(int ListIndex, int SlicerIndex)
        {
            // Packs a list index and a position into one number, e.g. list 2, slicer 3 gives
            // 2*1000000+3 = 2000003. Pairs stay distinct only while SlicerIndex is below
            // 1,000,000.
            return ((ListIndex * 1000000) + SlicerIndex);
        }

        /// <summary>
        /// Render the DimensionSlicerList to the supplied writer
        /// </summary>
        /// <param name="writer">Writer to render to</param>
        protected override void Render(HtmlTextWriter writer)
        {
            // When the list is hidden or not interactive, no container is added, but base.Render
            // is still called.
            if (WriteInteractiveElements && ( m_SlicerList).Visible)
            {
                var html = new HtmlGenericControl("div");
                html.Attributes["class"] = "xl3-dimslicelist";
                html.Attributes["dimensionslicerlistid"] = (m_SlicerListIndex).ToString();
                html.Attributes["guid"] = ( m_SlicerList).Guid.ToString();
                html.Attributes["flowdir"] = ( m_SlicerList).IsHorizontal ? "H" : "V";
                
                // A background is written only for a colour that is neither empty nor transparent,
                // so the default background shows through otherwise.
                if (m_SlicerList.Backcolour != System.Drawing.Color.Empty && !m_SlicerList.Backcolour.IsTransparent())
                    html.Style["background-color"] = System.Drawing.ColorTranslator.ToHtml( m_SlicerList.Backcolour);

                // The border needs a positive thickness and a visible colour. The width uses the
                // invariant culture so the decimal point stays a dot, e.g. 1.5 becomes "1.5pt" in
                // any locale.
                if (m_SlicerList.BorderThickness > 0 && m_SlicerList.BorderColour != System.Drawing.Color.Empty && !m_SlicerList.BorderColour.IsTransparent())
                {
                    html.Style["border-style"] = "solid";
                    html.Style["border-width"] = (m_SlicerList.BorderThickness).ToString(CultureInfo.InvariantCulture) + "pt";
                    html.Style["border-color"] = System.Drawing.ColorTranslator.ToHtml( m_SlicerList.BorderColour);
                }

                if ( m_SlicerList.IsHorizontal)
                {
                    // Left and any other alignment add no text-align and keep the browser default.
                    switch ( m_SlicerList.HorizontalAlignment)
                    {
                        case CellFormat.HorizontalAlignments.Center:
                            html.Style["text-align"] = "center";
                            break;
                        case CellFormat.HorizontalAlignments.Right:
                            html.Style["text-align"] = "right";
                            break;
                    }
                }
                else
                {
                    // A vertical list uses a flex column so that justify-content can push its
                    // slicers to the middle or the bottom. Top alignment keeps the default block
                    // flow.
                    if ( m_SlicerList.VerticalAlignment == CellFormat.VerticalAlignments.Center || m_SlicerList.VerticalAlignment == CellFormat.VerticalAlignments.Bottom)
                    {
                        html.Style["display"] = "flex";
                        html.Style["flex-direction"] = "column";
                        switch ( m_SlicerList.VerticalAlignment)
                        {
                            case CellFormat.VerticalAlignments.Center:
                                html.Style["justify-content"] = "center";
                                break;
                            case CellFormat.VerticalAlignments.Bottom:
                                html.Style["justify-content"] = "flex-end";
                                break;
                        }
                    }
                }

                for(int index = 0; index < m_SlicerList.Slicers.Count;++index)
                { 
                    var workbookSlicer = m_SlicerList.Slicers[index];
                    var slicer = (DimensionSlicer)workbookSlicer.Slicer;
                    // Each slicer model's size is overwritten before it is serialised. A
                    // horizontal list gives every slicer the list's height and its own horizontal
                    // width. A vertical list gives every slicer the list's width and its own
                    // vertical height.
                    if ( m_SlicerList.IsHorizontal)
                    {
                        slicer.Height = m_SlicerList.Height;
                        slicer.Width = workbookSlicer.WidthWhenHorizontal;
                    }
                    else
                    {
                        slicer.Width = m_SlicerList.Width;
                        slicer.Height = workbookSlicer.HeightWhenVertical;
                    }
                    // The child's index comes from GetSlicerIndex, so slicers in different lists
                    // never share an index while each list has fewer than 1,000,000 slicers.
                    DimensionSlicerSerialiser serialiser = new DimensionSlicerSerialiser(Book, m_Sheet, Zoom, slicer, DimensionSlicerListSerialiser.GetSlicerIndex(m_SlicerListIndex, index));
                    serialiser.WriteInteractiveElements = this.WriteInteractiveElements;
                    serialiser.EnableViewState = false;  // Creating a load of controls, but which we serialise to HTML so no need to hold serialisation state
                    html.Controls.Add(serialiser);
                }
                // The picker link is added after all slicers, so it comes last inside the
                // container.
                if (m_SlicerList.ShowSlicerPicker)
                {
                    html.Controls.Add(CreateSlicerPicker());
                }
                // Position attributes go on the container div, not on this control, so the whole
                // group is placed as one floating object.
                this.AddPositionAttributes(html);
                this.Controls.Add(html);
            }

            base.Render(writer);
        }

        private Control CreateSlicerPicker()
        {
            // The link text comes from the "PickSlicers" text resource, so it follows the resource
            // lookup instead of being fixed text.
            return new HtmlGenericControl("a")
            {
                Attributes =
                {
                    ["class"] = "xl3-dimslicelist-picker"
                },
                InnerText = TextResources.GetString("PickSlicers")
            };
        }

    }
}
