/*
 * Declares a data container for a Map with refresh, editing, view-style updates, a copy event,
 * place-code writing to a path, and an async query that returns a LatLng, an integer and a map
 * type.
 */
using System;
using System.Threading.Tasks;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IMap : IDataContainer
	{
		void SetObjects(Workbook workbook, Worksheet worksheet, Model.Map map);
		bool IsDashboardItem { get; set; }
		bool HideDesignItems { get; set; }
		Model.Map Map { get; }

		event EventHandler<System.EventArgs> MapCopy;

		void RefreshMap();
		void ShowEditForm();
		void WritePlaceCodes(string path, Model.Range selectionRange);
		Task<System.Tuple<Model.Map.LatLng, int, Model.Map.MapTypes>> GetCurrentMapState();
		void UpdateViewStyle(Model.Map map);
	}
}
