/*
 * Checks that the integer range picker clamps a typed number to its Maximum when the field is
 * validated. The private txtAddress is looked up on the base ExcelRangePicker, where it is
 * declared, and the non-public OnValidating handler is invoked by reflection.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using Xunit;

namespace TalmeVio.Tests.Excel {
  public class ExcelRangeIntPickerTests {
    [Fact]
    public void ANumberTypedAboveTheMaximumIsTakenAsTheMaximum() {
      const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
      using (var picker = new ExcelRangeIntPicker { Minimum = 0, Maximum = 10 }) {
        picker.Value = new IntVariable(3);
        ((TextBox)typeof(ExcelRangePicker).GetField("txtAddress", flags).GetValue(picker)).Text = "50";

        // As the user leaves the field after typing 50.
        typeof(ExcelRangeIntPicker).GetMethod("OnValidating", flags).Invoke(picker, new object[] { new CancelEventArgs() });

        // 50 lies above Maximum 10, so Value becomes 10 rather than 50 or the earlier 3.
        Assert.Equal(10, picker.Value.Value);
      }
    }
  }
}
