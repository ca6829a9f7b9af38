/*
 * Rebuilds the given dimension collection so it first holds the measure dimension, then one filter
 * dimension per named hierarchy in the cube slice. The measure selection is either a single custom
 * measure named by its unique name, or whatever the member picker yields from the query.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
	public partial class SetFunctionVueController : VueController
	{
		private void SetSlice(
			TalmeVio.Data.ReportDefinition.DimensionCollection slice,
			System.Collections.Generic.Dictionary<string, string> query,
			dynamic measureSel,
			dynamic cubeSliceDef)
		{
			TalmeVio.Data.ReportDefinition.Dimension dimension = dhl.DataEngine.InitDimension(this.Connection, this.MeasureHierarchy.UniqueName);
			this.Picker.SetDimension(dimension, null);
			// Clearing after the picker receives the dimension means it ends with only the one
			// selection added below.
			dimension.MemberSelections.Clear();
			// A null flag counts as not custom, and the cast runs only when the flag is set.
			if (measureSel.isCustomMeasure != null
				&& (bool)measureSel.isCustomMeasure)
			{
				TalmeVio.Data.ReportDefinition.ListSelectionItem listSelectionItem = new TalmeVio.Data.ReportDefinition.ListSelectionItem();
				listSelectionItem.Items.Add((string)measureSel.uniqueName);
				dimension.MemberSelections.Add(new TalmeVio.Data.ReportDefinition.MemberSelection(
					listSelectionItem,
					TalmeVio.Data.ReportDefinition.MemberSelectionType.Member,
					0));
			}
			else
			{
				this.SetMemberPickerSelection(this.Picker, query, measureSel);
				dimension.MemberSelections.Add(Picker.GetMemberSelection());
			}
			slice.Clear();
			slice.Add(dimension);

			// The view model is built while the slice holds only the measure dimension.
			TalmeVio.ViewModel.ViewModels.ReportDefinition.CubeSliceViewModel cubeSliceViewModel = this.GetCubeSliceViewModel(slice);
			this.SetCubeSlice(cubeSliceViewModel, this.Connection, query, cubeSliceDef);

			foreach (TalmeVio.ViewModel.ViewModels.ReportDefinition.HierarchySliceViewModel item in cubeSliceViewModel)
			{
				// Entries without a hierarchy name are skipped and add no filter dimension.
				if (!string.IsNullOrEmpty(item.Hierarchy))
				{
					TalmeVio.Data.ReportDefinition.Dimension filterDimension = dhl.DataEngine.InitDimension(this.Connection, item.Hierarchy);
					filterDimension.MemberSelections.Add(item.MemberPicker.GetMemberSelection());
					slice.Add(filterDimension);
				}
			}
		}
	}
}
