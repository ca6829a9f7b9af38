/*
 * For one worksheet, copies each freestyle report's data-area rectangle into the report's
 * DataRectangle, leaving other embedded objects and reports without a data area unchanged.
 */
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;

namespace TalmeVio.Controller
{
	public class EmbeddedObjectController
	{
		public Workbook Workbook
		{
			get;
			private set;
		}

		public EmbeddedObjectController(Workbook workbook)
		{
			Workbook = workbook;
		}

		public void UpdateObjectAreas(Worksheet worksheet)
		{
			foreach (IEmbeddedObject embeddedObject in worksheet.EmbeddedObjects)
			{
				if (embeddedObject is FreestyleReport report && report.DataArea != null)
				{
					report.DataRectangle = report.DataArea.Area;
				}
			}
		}
	}
}
