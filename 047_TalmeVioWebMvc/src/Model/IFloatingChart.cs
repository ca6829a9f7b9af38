/*
 * IFloatingWebObject adds a settable ZIndex and a bounding rectangle to IFloatingObject.
 * IFloatingChart builds on it with a settable render type, a read-only Control, and methods to
 * update or reset a point-to-pixel ratio.
 */
using System.Drawing;
using System.Web.UI;
using System.Web.UI.DataVisualization.Charting;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{



    public interface IFloatingChart : IFloatingWebObject, IFloatingObject
    {

        void UpdatePointToPixelRatio(double newRatio);
        void ResetPointToPixelRatio();

        RenderType RenderType
        {
            get;
            set;
        }
        Control Control
        {
            get;
        }
    }

    public interface IFloatingWebObject : IFloatingObject
    {
        int ZIndex
        {
            get;
            set;
        }
        RectangleF BoundingRectangle
        {
            get;
            set;
        }
    }


}
