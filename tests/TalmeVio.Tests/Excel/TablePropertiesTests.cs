/*
 * Checks that the table properties dialog's Save Defaults handler copies the table's report
 * settings, here VisualTotals, into the workbook set's table defaults. The workbook set is made
 * without running a constructor and is given only UserSettings. The non-public click handler is
 * invoked by reflection.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using Xunit;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Tests.Excel {
  public class TablePropertiesTests {
    [Fact]
    public void SaveDefaultsKeepsTheTablesReportSettings() {
      // The dialog reads only the user settings of the workbook set.
      var wbs = (WorkbookSet)FormatterServices.GetUninitializedObject(typeof(WorkbookSet));
      typeof(WorkbookSet).GetProperty("UserSettings").SetValue(wbs, new UserSettings());
      // VisualTotals true is the value that has to reach the defaults.
      var table = new Table { Report = new Report { VisualTotals = true } };
      using (var form = new TableProperties(wbs, null, table)) {
        // As the Save Defaults button does.
        typeof(TableProperties).GetMethod("btnSaveDefaults_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
      }
      Assert.True(wbs.UserSettings.TableDefaults.Report.VisualTotals);
    }
  }
}
