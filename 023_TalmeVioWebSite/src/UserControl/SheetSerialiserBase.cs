/*
 * Holds a workbook wrapper for a user control and resizes the floating web objects on its sheets.
 * ResetControlSizes collects the floating objects of every sheet that is not a repeater and
 * restores each one's bounding rectangle. It then redraws, through a ControlFactory, only the
 * objects whose width or height changed. Subclasses must supply DataEngine, which the factory is
 * built with.
 */
using System.Linq;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Controls = TalmeVio.Web.Site.UserControl;
using DataEngine = TalmeVio.Data.DataEngine;
using ModelExtensionMethods = TalmeVio.Web.Mvc.Model.ModelExtensionMethods;
using MvcWebBook = TalmeVio.Web.Mvc.Model.WebBook;
using MvcWebSheet = TalmeVio.Web.Mvc.Model.WebSheet;
using IFloatingWebObject = TalmeVio.Web.Mvc.Model.IFloatingWebObject;

namespace TalmeVio.Web.Site.UserControl
{
    public abstract class SheetSerialiserBase : System.Web.UI.UserControl
    {
        #region Fields and Properties

        /// <summary>
        /// Set only by the constructor; Book reads through it, so a null workbook makes Book throw.
        /// </summary>
        private MvcWorkbook _mvcBook = null;
        public abstract DataEngine DataEngine { get; set; }
        public MvcWorkbook MvcBook { get { return _mvcBook; } }
        public MvcWebBook Book { get { return _mvcBook.Book; } }


        #endregion Fields and Properties

        #region Methods


        public SheetSerialiserBase(MvcWorkbook mvcBook)
        {
            _mvcBook = mvcBook;
        }

        public void ResetControlSizes()
        {
            // Flattens sheets into their floating objects and skips repeater sheets; the query is
            // deferred and runs when the loop below enumerates it.
            var WebFObjects =
                from MvcWebSheet s in Book.Worksheets
                where !s.IsRepeater
                from IFloatingWebObject fo in s.FloatingWebObjects
                select fo;

            var factory = new ControlFactory(DataEngine, Book);

            foreach (var fo in WebFObjects)
            {
                // The size is captured before the restore so a change can be detected; e.g.
                // 200x100 restored to 200x120 is redrawn, while an unchanged object is left alone.
                var w = fo.Width;
                var h = fo.Height;
                ModelExtensionMethods.RestoreBoundingRectangle(fo);

                if (fo.Width != w || fo.Height != h)
                {
                    factory.Redraw(fo);
                }
            }
        }

        #endregion Methods
    }
}
