/*
 * Writes an InstalledExtensions.xml into a fresh Extensions folder that names this test assembly
 * by its full name. It then creates an ExtensionController over the install folder and checks the
 * plug-in's start and end calls, its menu items and the debug count. SamplePlugIn records each
 * lifecycle call in a static list, so the test clears that list before creating the controller and
 * reads it after each stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalmeVio.Excel.Extensions;
using TalmeVio.Extensions;
using TalmeVio.Extensions.UI;
using Xunit;

namespace TalmeVio.Tests.Excel
{
	public class ExtensionControllerTests
	{
		[Fact]
		public void PlugInListedInTheExtensionsFolderIsStartedAndOffersItsMenuItems()
		{
			var install = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			// The add-in looks in "<install>\Extensions" for InstalledExtensions.xml.
			var extensions = install + @"\Extensions";
			Directory.CreateDirectory(extensions);
			File.WriteAllText(Path.Combine(extensions, "InstalledExtensions.xml"),
				"<config><extensions><extension source=\"AssemblyFullName\" location=\"" + typeof(SamplePlugIn).Assembly.FullName + "\"/></extensions></config>");
			try
			{
				SamplePlugIn.Calls.Clear();
				// Construction alone must produce ApplicationStart; disposing the controller at
				// the end of the using block adds ApplicationEnd.
				using (var controller = new ExtensionController(install))
				{
					Assert.Equal(new[] { "ApplicationStart" }, SamplePlugIn.Calls);
					Assert.Equal(new[] { "samplePlugInItem" }, controller.MenuItems.Select(m => m.Name));
					Assert.Contains("1 extensions loaded", controller.GetDebugInfo());
				}
				Assert.Equal(new[] { "ApplicationStart", "ApplicationEnd" }, SamplePlugIn.Calls);
			}
			finally
			{
				// Runs even when an assertion fails, so the extension folder is not left behind.
				Directory.Delete(extensions, true);
			}
		}
	}

	[ExtensionFactory]
	public class SamplePlugIn : IExtensionFactory, IUIExtension
	{
		/// <summary>
		/// The list is static, so it is shared by every test that creates this plug-in, and each of
		/// those tests clears it first.
		/// </summary>
		public static readonly List<string> Calls = new List<string>();

		public void ApplicationStart() { Calls.Add("ApplicationStart"); }
		public void ApplicationEnd() { Calls.Add("ApplicationEnd"); }
		public void ExceptionThrown(ExceptionThrownEventArgs e) { }
		public IWorkbookExtension CreateWorkbookExtension() { return null; }
		/// <summary>
		/// Returns itself, so the controller reads its menu items from this same object.
		/// </summary>
		public IUIExtension CreateUIExtension() { return this; }
		public string GetDebugInfo() { return "sample plug-in"; }
		public IEnumerable<Button> GetToolbarButtons() { return null; }
		/// <summary>
		/// Gives one menu item named samplePlugInItem, the only name the test expects.
		/// </summary>
		public IEnumerable<MenuItem> GetMenuItems() { return new[] { new MenuItem("Data", "samplePlugInItem", "Sample") }; }
	}
}
