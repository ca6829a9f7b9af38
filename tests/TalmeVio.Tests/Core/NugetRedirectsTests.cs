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

      // A request newer than the shipped version gets no redirect, and name is left null.
      Assert.False(NugetRedirects.TryGetRedirect("Autofac, Version=9.0.0.0, Culture=neutral, PublicKeyToken=17863af14b0044da", out name));
      Assert.Null(name);
    }

    [Fact]
    public void AGoogleAuthRequestIsRedirectedToTheShippedVersion() {
      Assert.True(NugetRedirects.TryGetRedirect("Google.Apis.Auth, Version=1.20.0.0, Culture=neutral, PublicKeyToken=4b01fa6e34db77ab", out AssemblyName name));
      // Only major, minor and build are pinned; the revision is not checked.
      Assert.Equal((1, 36, 1), (name.Version.Major, name.Version.Minor, name.Version.Build));
    }
  }
}
