using System;
using System.IO;
using TalmeVio.Excel.Licensing;
using Xunit;

namespace TalmeVio.Tests.Excel
{
	public class LicenseCheckTests
	{
		[Fact]
		public void WithoutItsProtectedStringTableTheAddInLicenceIsRefused()
		{
			var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			var licence = Path.Combine(dir, "license.license");

			// The licence type validates itself once per AppDomain; with the string table absent that
			// validation fails, so no licence object can be made at all.
			var ex = Assert.Throws<TypeInitializationException>(() => new LicenseCheck(licence, licence, "1.0"));
			var inner = (Exception)ex;
			while (inner.InnerException != null)
				inner = inner.InnerException;
			Assert.IsType<NotSupportedException>(inner);
			Assert.False(File.Exists(licence));
		}
	}
}
