using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The publish commands of the ribbon and the XL3Publish*/XL3PropertiesSelectedItem macros.
	/// </summary>
	public partial class Core
	{
		internal void Publish()
		{
			PublishWorkbook(null, false);
		}

		internal void PublishTemplate()
		{
			PublishWorkbook(null, true);
		}

		/// <summary>Publishes the active workbook with the extensions' own XML (keyed by extension Guid); null for none.</summary>
		internal void PublishWithExtensions(Dictionary<Guid, XmlDocument> extensions)
		{
			PublishWorkbook(extensions, false);
		}

		/// <summary>Opens the publisher on the active workbook; without publishing rights the command returns silently.</summary>
		private void PublishWorkbook(Dictionary<Guid, XmlDocument> extensions, bool publishTemplate)
		{
			if (!this.WorkbookSet.LicenseCheck.CanPublish || WorkbookSet.GetWorkbook() == null)
				return;

			FormExtensions.ShowDialog<IReportPublisher, IVueReportPublisher>(UseVueUI, f => f.Configure(extensions, publishTemplate));
		}

		/// <summary>Opens the properties of the grid, table or query generator under the active cell (grids first, as DesignSelectedObject).</summary>
		internal void PropertiesSelectedObject()
		{
			var activeCell = WorkbookSet.ActiveCell;
			if (activeCell == null)
				return;

			if (WorkbookSet.GetGrid(activeCell) != null)
				GridProperties();
			else if (WorkbookSet.GetTable(activeCell) != null)
				TableProperties();
			else if (activeCell.Worksheet.TryGetQueryGenerator(activeCell.Location, out QueryGenerator queryGen))
				EditQueryGeneratorProperties(queryGen);
		}
	}
}
