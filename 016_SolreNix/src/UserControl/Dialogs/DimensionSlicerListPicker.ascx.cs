/*
 * Lists the slicers of one dimension slicer list as checkboxes during PreRender.
 */
using System;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;
using TalmeVio.Web.Site;
using System.Web.UI.WebControls;
using TalmeVio.View.DimensionSlice;

namespace SolreNix.UserControl.Dialogs
{
	public class DimensionSlicerListPicker : TalmeVio.Web.Site.WebControls.Dialog
	{
		protected HtmlGenericControl slicers;

		public Guid TabID { get; set; }
		public Guid SlicerListID { get; set; }

		protected void Page_PreRender(object sender, EventArgs e) {
			MvcWorkbook wb;
			if (!OpenWorkbooks.TryGetValue(TabID, out wb))
				throw new Exception("Session exired.");

			var slicerList = wb.Book.FindDimensionSlicerList(SlicerListID);
			// Each box's idx attribute holds the slicer's position in the list, its text comes
			// from the slice builder's title, and it starts checked when the slicer is visible.
			for (int i = 0; i < slicerList.Slicers.Count; i++) {
				var slicer = slicerList.Slicers[i].Slicer;
				var sliceBuilder = new DimensionSliceBuilder(slicer, DataEngine, wb.Book);

				var slicercb = new CheckBox();
				slicercb.Attributes["idx"] = i.ToString();
				slicercb.Attributes["class"] = "label";
				slicercb.Style["display"] = "block";
				slicercb.Style["margin"] = "3px";
				slicercb.Text = sliceBuilder.GetTitle();
				slicercb.Checked = slicer.Visible;
				slicers.Controls.Add(slicercb);
			}
		}
	}
}
