/*
 * Copies the test assembly into the Extensions folder as Sample.dll and lists two RelativeFile
 * entries, the first with no location. The controller must skip the faulty first entry, load the
 * second and start SamplePlugIn exactly once.
 */
using System;
using System.IO;
using TalmeVio.Excel.Extensions;
using Xunit;

namespace TalmeVio.Tests.Excel
{
	public class ExtensionLoadingErrorTests
	{
		[Fact]
		public void AFaultyEntryInTheExtensionsListIsSkippedAndTheNextIsLoadedFromItsRelativeFile()
		{
			var install = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			var extensions = install + @"\Extensions";
			Directory.CreateDirectory(extensions);
			// Sample.dll is a copy of the assembly holding SamplePlugIn, so the second entry leads
			// to that plug-in.
			File.Copy(typeof(SamplePlugIn).Assembly.Location, Path.Combine(extensions, "Sample.dll"));
			File.WriteAllText(Path.Combine(extensions, "InstalledExtensions.xml"),
				"<config><extensions><extension source=\"RelativeFile\"/><extension source=\"RelativeFile\" location=\"Sample.dll\"/></extensions></config>");
			try
			{
				SamplePlugIn.Calls.Clear();
				using (var controller = new ExtensionController(install))
				{
					Assert.Equal(new[] { "ApplicationStart" }, SamplePlugIn.Calls);
					// A count of 1 shows that the entry without a location was not loaded.
					Assert.Contains("1 extensions loaded", controller.GetDebugInfo());
				}
			}
			finally
			{
				Directory.Delete(extensions, true);
			}
		}
	}
}
