using System.Reflection;
using TalmeVio.Reflection;
using Xunit;

namespace TalmeVio.Tests.Core {
  public class NugetRedirectsTests {
    [Fact]
    public void AnOlderRequestIsRedirectedToTheShippedVersionAndANewerOneIsNot() {
      Assert.True(NugetRedirects.TryGetRedirect("Autofac, Version=3.5.0.0, Culture=neutral, PublicKeyToken=17863af14b0044da", out AssemblyName name));
      Assert.Equal("Autofac", name.Name);
      Assert.Equal("4.4.0.0", name.Version.ToString());

      Assert.False(NugetRedirects.TryGetRedirect("Autofac, Version=9.0.0.0, Culture=neutral, PublicKeyToken=17863af14b0044da", out name));
      Assert.Null(name);
    }
  }
}
