/*
 * Declares a picker with Show flags for slicers, worksheets, grids, tables, query generators and
 * empty collections, an Init method and an untyped SelectedObject.
 */
namespace TalmeVio.ViewModel.Forms;

public interface IWorkbookDependenciesObjectPicker : IForm
{
	object SelectedObject { get; }

	bool ShowSlicers { get; set; }
	bool ShowWorksheets { get; set; }
	bool ShowGrids { get; set; }
	bool ShowTables { get; set; }
	bool ShowQueryGenerators { get; set; }
	bool ShowEmptyCollections { get; set; }

	void Init();
}
