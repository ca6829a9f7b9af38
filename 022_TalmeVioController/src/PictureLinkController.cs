/*
 * Handles a click on a picture link by outputting the link's parameters through an
 * OutputParameterController built from the stored data engine and workbook.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Core;

namespace TalmeVio.Controller
{
    public class PictureLinkController
    {
        private DataEngine _de;
        private Workbook _book;
        private PictureLink _link;

        public PictureLinkController(DataEngine de, Workbook book, PictureLink link)
        {
            _de = de;
            _book = book;
            _link = link;
        }

        /// <summary>
        /// Always returns true; the slicers that the output changed come back through
        /// slicersUpdated.
        /// </summary>
        public bool PictureClicked(out List<DimensionSlicer> slicersUpdated)
        {
            var opc = new OutputParameterController(_de, _book);
            opc.Output(_link.Parameters, out slicersUpdated);

            return true;
        }


    }
}
