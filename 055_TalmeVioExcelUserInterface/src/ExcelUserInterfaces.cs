using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using EXCEL = Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Excel's own prompts and dialogs as the add-in uses them: the range picker (Excel's range input box), the Format
	/// Cells dialogs, the status bar, and showing or hiding the controls embedded in a sheet.
	/// </summary>
	public static class ExcelUserInterfaces
	{
		private const int InputBoxTypeRange = 8;

		public static Range ShowRangePickerPrompt(WorkbookSet workbookSet, string address, bool singleCell, bool selectOnSheet)
		{
			return ShowRangePickerPrompt(workbookSet, address, null, null, singleCell, selectOnSheet);
		}

		/// <summary>
		/// Asks the user to pick a range on a sheet, starting from address; null when cancelled. A single-cell picker
		/// returns the top-left cell of what was picked; selectOnSheet selects the picked range afterwards.
		/// </summary>
		public static Range ShowRangePickerPrompt(WorkbookSet workbookSet, string address = null, string title = null, string helpText = null, bool singleCell = false, bool selectOnSheet = true)
		{
			dynamic app = workbookSet.Application;
			object picked = app.InputBox(helpText ?? "", title ?? "", address ?? "", Type.Missing, Type.Missing, Type.Missing, Type.Missing, InputBoxTypeRange);
			if (!(picked is EXCEL.Range xlRange))
				return null;
			if (singleCell)
				xlRange = (EXCEL.Range)((dynamic)xlRange).Cells[1, 1];
			if (selectOnSheet)
				((dynamic)xlRange).Select();
			return workbookSet.GetRange(xlRange);
		}

		public static Range ShowRangePickerPromptWhileHidingForms(Form parentForm, WorkbookSet workbookSet, string address, bool singleCell, bool selectOnSheet)
		{
			return ShowRangePickerPromptWhileHidingForms(parentForm, workbookSet, address, null, null, singleCell, selectOnSheet, null, false);
		}

		/// <summary>
		/// The range picker with the add-in's open forms hidden (all but permanentlyVisibleForms) so the sheet can be
		/// reached; they are shown again afterwards. autoPickAllData widens a single picked cell to the data region
		/// around it.
		/// </summary>
		public static Range ShowRangePickerPromptWhileHidingForms(Form parentForm, WorkbookSet workbookSet, string address, string title, string helpText,
			bool singleCell, bool selectOnSheet, Form[] permanentlyVisibleForms, bool autoPickAllData)
		{
			var hidden = System.Windows.Forms.Application.OpenForms.Cast<Form>()
				.Where(f => f.Visible && (permanentlyVisibleForms == null || !permanentlyVisibleForms.Contains(f)))
				.ToList();
			if (parentForm != null && parentForm.Visible && !hidden.Contains(parentForm))
				hidden.Add(parentForm);
			hidden.ForEach(f => f.Hide());
			try
			{
				Range range = ShowRangePickerPrompt(workbookSet, address, title, helpText, singleCell, selectOnSheet);
				if (range != null && autoPickAllData && !singleCell && range.ExcelRange.Count == 1)
					range = workbookSet.GetRange((EXCEL.Range)((dynamic)range.ExcelRange).CurrentRegion);
				return range;
			}
			finally
			{
				hidden.ForEach(f => f.Show());
			}
		}

		/// <summary>Excel's Format Cells (number) dialog on the selection; false when cancelled.</summary>
		public static bool ShowFormatCellDialog(WorkbookSet workbookSet)
		{
			return ShowDialog(workbookSet, EXCEL.XlBuiltInDialog.xlDialogFormatNumber);
		}

		/// <summary>Excel's conditional formatting dialog on the selection; false when cancelled.</summary>
		public static bool ShowConditionalFormatCellDialog(WorkbookSet workbookSet)
		{
			const int xlDialogConditionalFormatting = 583;
			return ShowDialog(workbookSet, (EXCEL.XlBuiltInDialog)xlDialogConditionalFormatting);
		}

		private static bool ShowDialog(WorkbookSet workbookSet, EXCEL.XlBuiltInDialog dialog)
		{
			using (ExcelSafeLocale.BeginSafeLocale())
			{
				dynamic app = workbookSet.Application;
				return (bool)app.Dialogs[dialog].Show();
			}
		}

		public static void SetStatusBarText(WorkbookSet workbookSet, string text)
		{
			workbookSet.Application.StatusBar = text;
		}

		/// <summary>Gives the status bar back to Excel.</summary>
		public static void ClearStatusBar(WorkbookSet workbookSet)
		{
			workbookSet.Application.StatusBar = false;
		}

		/// <summary>Shows or hides every add-in control embedded in the sheet (hiding keeps their shapes).</summary>
		public static void SetUserControlsVisibility(WorkbookSet workbookSet, Worksheet sheet, bool visible)
		{
			foreach (IExcelUserControl control in sheet.GetOleObjects<IExcelUserControl>())
			{
				if (visible)
					control.ShowControl();
				else
					control.HideControl(false);
			}
		}
	}
}
