/*
 * Redraws floating objects by type, giving small multiple charts and treemaps to their own
 * builders once the book's rendering check allows it. Any other object, and any object that is not
 * an IGuidObject, is ignored.
 */
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View
{
    public class FloatingObjectRenderer
    {
        private TalmeVio.Data.DataEngine _de;
        private WebBook _book;

        public FloatingObjectRenderer(TalmeVio.Data.DataEngine de, WebBook book)
        {
            _de = de;
            _book = book;
        }

        public void Redraw(IFloatingObject obj)
        {
            if (obj is TalmeVio.IGuidObject) Redraw((TalmeVio.IGuidObject)obj);
        }

        public void Redraw(TalmeVio.IGuidObject obj)
        {
            if (obj is Model.SmallMultipleChart) Redraw((Model.SmallMultipleChart)obj);
            else if (obj is Model.Treemap) Redraw((Model.Treemap)obj);
        }

        private void Redraw(Model.SmallMultipleChart smc)
        {
            if (_book.SmallMultipleChartRequiresRendering(smc))
            {
                return;
            }

            var scBuilder = new TalmeVio.View.SmallMultipleCharts.SmallMultipleChartBuilder(_book, smc);
            scBuilder.Redraw(_de);
        }

        private void Redraw(Model.Treemap tree)
        {
            if (_book.TreemapRequiresRendering(tree))
            {
                return;
            }

            var tmBuilder = new TalmeVio.View.Treemaps.TreemapBuilder(_book, tree);
            // The treemap layout is worked out from the numeric columns and rectangles stored on
            // the treemap, using the book window's point-to-pixel ratio.
            tmBuilder.CalculateLayout(tree.NumericColumns, tree.Rectangles, _book.WindowInfo.PointToPixelRatio);
        }
    }
}
