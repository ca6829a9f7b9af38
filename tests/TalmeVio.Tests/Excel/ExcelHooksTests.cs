/*
 * Starts the add-in as Excel does at startup, with no licence file present. A WinForms timer plays
 * the user by reading and closing every visible form, so the test can check both that no ribbon is
 * offered and that some message named the missing licence file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.Extensibility;
using TalmeVio.Excel.Addin;
using Xunit;
using ExcelApplication = Microsoft.Office.Interop.Excel.ApplicationClass;

namespace TalmeVio.Tests.Excel
{
	public class ExcelHooksTests
	{
		[Fact]
		public void WithoutALicenceFileTheAddInSaysSoAndOffersNoRibbon()
		{
			// Plays the user: each message box the add-in opens is read (as UI automation reads it) and closed.
			var shown = new List<string>();
			// A modal message box runs its own message loop, so the ticks still arrive while
			// OnConnection waits on one; the timer looks every 100 ms.
			using (var user = new Timer { Interval = 100 })
			{
				user.Tick += (s, e) =>
				{
					foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
					{
						// The form's non-public UIAMessage is read by reflection when it has one;
						// otherwise its title text is kept.
						shown.Add(box.GetType().GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string ?? box.Text);
						box.Close();
					}
				};
				user.Start();

				var excel = new ExcelApplication();
				excel.Workbooks.Add();
				ExcelDnaUtil.Application = excel;
				var addin = new ExcelHooks();
				Array custom = new object[0];
				// The startup connect mode is the call Excel makes when it loads the add-in; the
				// custom array is empty and passed by ref as the interface requires.
				addin.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, null, ref custom);

				// An empty string for the workbook ribbon means no ribbon XML is offered.
				Assert.Equal("", addin.GetCustomUI("Microsoft.Excel.Workbook"));
			}
			Assert.Contains(shown, text => text.Contains("defaultLicense.license"));
		}
	}
}
