/*
 * Renders one dashboard item, enlarged, inside a zoom dialog. During PreRender it finds the open
 * workbook by TabID, builds a dashboard serialiser at 100 percent zoom for the sheet at
 * SheetIndex, and resizes the item to fit the dialog when it is a floating object. It then redraws
 * the item, adds its rendered control and records the calling workbook's div. Any exception is
 * logged and written to the response.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.UserControl.DashboardControls;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using Path = TalmeVio.Web.Path;
using Newtonsoft.Json;
using ScriptSerialiser = TalmeVio.Web.Site.UserControl.DashboardControls.ScriptSerialiser;

namespace SolreNix.UserControl.Dialogs
{
	public class DashboardItemZoomDialog : TalmeVio.Web.Site.WebControls.Dialog
	{
		private static readonly Margin DialogMargin = new Margin(30, 20, 80, 20);

		protected HtmlGenericControl itemContainer;
		protected HtmlInputHidden ctrlType;
		protected HtmlInputHidden ctrlInitScript;

		public Guid TabID { get; set; }
		public int SheetIndex { get; set; }
		public Guid ItemID { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public string CallingWorkbookDivId { get; set; }

		protected void Page_PreRender(object sender, EventArgs e) {
			try {

				MvcWorkbook wb;
				if (!OpenWorkbooks.TryGetValue(TabID, out wb))
					throw new Exception("Session exired.");

				var serialiser = new DashboardSerialiser(wb) { Sheet = wb.Book.WebSheets[SheetIndex], BaseUrl = Path.AppDir, Zoom = 100 };
				serialiser.DataEngine = DataEngine;
				var item = serialiser.Sheet.Dashboard.Items[ItemID];
				var o = item.ContainedObject;
				var floatObj = o as IFloatingObject;
				if (floatObj != null) {
					// The size is the dialog pixels minus the margin, converted to points; for
					// example, 760 px left at a ratio of 1.25 gives 608.
					floatObj.Width = (Width - DialogMargin.Width) / wb.Book.WindowInfo.PointToPixelRatio;
					floatObj.Height = (Height - DialogMargin.Height) / wb.Book.WindowInfo.PointToPixelRatio;
					// The client reads the item's type name from ctrlType; the field stays empty
					// for items that are not floating objects.
					ctrlType.Value = (floatObj as object)?.GetType().Name;
				}
				serialiser.Redraw(o);
				var control = serialiser.CreateSerialiser(item);
				itemContainer.Controls.Add(control);
				itemContainer.Attributes["callerDivId"] = CallingWorkbookDivId;

				WriteControlScript(wb, floatObj);
			} catch (Exception ex) {
				ExceptionHandler.LogAndWriteError(ex, Response);
			}
		}
		
		private void WriteControlScript(MvcWorkbook book, IFloatingObject dashFloatObj) {
			var spreadsheetViewState = new SpreadsheetViewState();
			var scriptSerialiser = new ScriptSerialiser(book, spreadsheetViewState);
			List<object> initScript = null;
			
			// Only an object whose exact type is SmallMultipleChart gets an init script, because
			// the check compares types and so excludes subclasses.
			if (dashFloatObj!=null && dashFloatObj.GetType() == typeof (TalmeVio.Web.Mvc.Model.SmallMultipleChart)) {
				initScript = scriptSerialiser.WriteSmallMultipleInit((TalmeVio.Web.Mvc.Model.SmallMultipleChart)dashFloatObj);
			}
			
			// Clearing the field otherwise means no stale script is left from an earlier item.
			if (initScript != null) { ctrlInitScript.Value = JsonConvert.SerializeObject(initScript); }
			else { ctrlInitScript.Value = string.Empty; }			
		}
	}
}
