/*
 * Presents a WebSheet's images and charts as one sequence of shapes, images first. The sequence is
 * read lazily from the sheet on each enumeration, so it follows the sheet's current lists.
 * NoChartObjects is a chart-object collection that always yields nothing and is shared through its
 * static Instance.
 */
using System.Collections;
using System.Collections.Generic;
using SpreadsheetGear.Shapes;
using TalmeVio.Model.Shapes;
using IShape = TalmeVio.Model.Shapes.IShape;

namespace TalmeVio.Web.Mvc.Model.Shapes
{
    internal class NoChartObjects : IChartObjectCollection
    {
        public IEnumerator<IChartObject> GetEnumerator()
        {
            yield break;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal static NoChartObjects Instance = new NoChartObjects();
    }

    public class ShapeCollection : IShapeCollection
	{
		private WebSheet _sheet;

		internal ShapeCollection(WebSheet sheet)
		{
			_sheet = sheet;
		}

		public IEnumerator<IShape> GetEnumerator()
		{
			foreach (WebImage img in _sheet.Images)
				yield return img;

			foreach (WebChart chart in _sheet.Charts)
				yield return chart;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

}
