/*
 * Maps a requested assembly identity onto a fixed replacement version from an in-code table, much
 * like binding redirects in a configuration file, and flags resource and serialiser requests that
 * a resolve handler should skip. TryGetRedirect parses the requested display name and picks the
 * first table row whose name, public key token and version range fit. It then rebuilds a display
 * name from that row's target version. The private helpers turn the requested key token into
 * lowercase hex for comparison and format the replacement name. The table is static and only read
 * here, so the methods share no changing state and need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Diagnostics;

namespace TalmeVio.Reflection {
  /// <summary>
  /// Static helpers with no instance state; the redirect table below is built once, during type
  /// initialization.
  /// </summary>
  public static class NugetRedirects {
    /// <summary>
    /// One row of the redirect table: a requested simple name with exact token text, an inclusive
    /// version range, and the version to use instead. DebuggerDisplay shows only the name, so rows
    /// that share a name, such as the two Npgsql and two office rows, look alike in the debugger.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    class RedirectInfo {
      /// <summary>
      /// Simple name, compared with exact case against the parsed request.
      /// </summary>
      public string Name;
      /// <summary>
      /// Token as hex text, compared character for character with the lowercase form built by
      /// GetPublicKeyToken.
      /// </summary>
      public string PublicKeyToken;
      public Version MinVersion;
      public Version MaxVersion;
      public Version NewVersion;
    }

    /// <summary>
    /// Order matters because TryGetRedirect takes the first row that matches, so rows sharing a
    /// name, such as the two office rows with different ranges, are tried top to bottom. A row's
    /// token must be written in lowercase hex to match, since it is compared exactly with the value
    /// GetPublicKeyToken produces.
    /// </summary>
    static List<RedirectInfo> redirects = new List<RedirectInfo>() {
      new RedirectInfo { Name="ActiveQueryBuilder.Core", PublicKeyToken="3cbcbcc9bf57ecde", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("3.5.32.1149"), NewVersion=new Version("3.5.32.1149") },
      new RedirectInfo { Name="Autofac", PublicKeyToken="17863af14b0044da", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.4.0.0"), NewVersion=new Version("4.4.0.0") },
      new RedirectInfo { Name="Azure.Core", PublicKeyToken="92742159e12e44c8", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.38.0.0"), NewVersion=new Version("1.38.0.0") },
      new RedirectInfo { Name="Google.Apis", PublicKeyToken="4b01fa6e34db77ab", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.36.1"), NewVersion=new Version("1.36.1") },
      new RedirectInfo { Name="Google.Apis.Auth", PublicKeyToken="4b01fa6e34db77ab", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.36.1"), NewVersion=new Version("1.36.1") },
      new RedirectInfo { Name="Google.Apis.Auth.PlatformServices", PublicKeyToken="4b01fa6e34db77ab", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.10.0.25333"), NewVersion=new Version("1.10.0.25333") },
      new RedirectInfo { Name="Google.Apis.Bigquery.v2", PublicKeyToken="4b01fa6e34db77ab", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.36.1.1431"), NewVersion=new Version("1.36.1.1431") },
      new RedirectInfo { Name="Google.Apis.Core", PublicKeyToken="4b01fa6e34db77ab", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.36.1"), NewVersion=new Version("1.36.1") },
      new RedirectInfo { Name="Google.Apis.PlatformServices", PublicKeyToken="4b01fa6e34db77ab", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.9.3.19381"), NewVersion=new Version("1.9.3.19381") },
      new RedirectInfo { Name="Microsoft.ApplicationInsights", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("2.23.0.29"), NewVersion=new Version("2.23.0.29") },
      new RedirectInfo { Name="Microsoft.Bcl.AsyncInterfaces", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("8.0.0.0"), NewVersion=new Version("8.0.0.0") },
      new RedirectInfo { Name="Microsoft.Bcl.HashCode", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.0.0.0"), NewVersion=new Version("1.0.0.0") },
      new RedirectInfo { Name="Microsoft.Data.Edm", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("5.8.4"), NewVersion=new Version("5.8.4") },
      new RedirectInfo { Name="Microsoft.Data.OData", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("5.8.4"), NewVersion=new Version("5.8.4") },
      new RedirectInfo { Name="Microsoft.Data.SqlClient", PublicKeyToken="23ec7fc2d6eaa4a5", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("2.0.20168.4"), NewVersion=new Version("2.0.20168.4") },
      new RedirectInfo { Name="Microsoft.Extensions.Configuration.Abstractions", PublicKeyToken="adb9793829ddae60", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.0.0.0"), NewVersion=new Version("6.0.0.0") },
      new RedirectInfo { Name="Microsoft.Extensions.Logging", PublicKeyToken="adb9793829ddae60", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.1.1.0"), NewVersion=new Version("1.1.1.0") },
      new RedirectInfo { Name="Microsoft.Extensions.Logging.Abstractions", PublicKeyToken="adb9793829ddae60", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.1.1.0"), NewVersion=new Version("1.1.1.0") },
      new RedirectInfo { Name="Microsoft.Extensions.Primitives", PublicKeyToken="adb9793829ddae60", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("7.0.0.0"), NewVersion=new Version("7.0.0.0") },
      new RedirectInfo { Name="Microsoft.IdentityModel.Abstractions", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.35.1.0"), NewVersion=new Version("6.35.1.0") },
      new RedirectInfo { Name="Microsoft.Identity.Client", PublicKeyToken="0a613f4dd989e8ae", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.65.0.0"), NewVersion=new Version("4.65.0.0") },
      new RedirectInfo { Name="Microsoft.Identity.Client.Extensions.Msal", PublicKeyToken="0a613f4dd989e8ae", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.61.3.0"), NewVersion=new Version("4.61.3.0") },
      new RedirectInfo { Name="Microsoft.IdentityModel.Tokens", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.35.0.0"), NewVersion=new Version("6.35.0.0") },
      new RedirectInfo { Name="Microsoft.IdentityModel.Logging", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.35.0.0"), NewVersion=new Version("6.35.0.0") },
      new RedirectInfo { Name="Microsoft.IdentityModel.Protocols", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.35.0.0"), NewVersion=new Version("6.35.0.0") },
      new RedirectInfo { Name="Microsoft.IdentityModel.Protocols.OpenIdConnect", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.35.0.0"), NewVersion=new Version("6.35.0.0") },
      new RedirectInfo { Name="Microsoft.OData.Core", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("7.0.0.0"), NewVersion=new Version("6.15.0.0") },
      new RedirectInfo { Name="Microsoft.OData.Edm", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("7.0.0.0"), NewVersion=new Version("6.15.0.0") },
      new RedirectInfo { Name="Microsoft.Office.Interop.Excel", PublicKeyToken="71E9BCE111E9429C", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("15.0.0.0"), NewVersion=new Version("15.0.0.0") },
      new RedirectInfo { Name="Microsoft.Practices.ServiceLocation", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.3.0.0"), NewVersion=new Version("1.3.0.0") },
      new RedirectInfo { Name="Microsoft.Spatial", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("7.0.0.0"), NewVersion=new Version("6.15.0.0") },
      new RedirectInfo { Name="Newtonsoft.Json", PublicKeyToken="30ad4fe6b2a6aeed", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("13.0.0.0"), NewVersion=new Version("13.0.0.0") },
      new RedirectInfo { Name="Npgsql", PublicKeyToken="5d8b90d52f46fda7", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.0.11.0"), NewVersion=new Version("6.0.11.0") },
      new RedirectInfo { Name="Npgsql", PublicKeyToken="5D8B90D52F46FDA7", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.0.11.0"), NewVersion=new Version("6.0.11.0") },
      new RedirectInfo { Name="office", PublicKeyToken="71E9BCE111E9429C", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("15.0.0.0"), NewVersion=new Version("15.0.0.0") },
      new RedirectInfo { Name="office", PublicKeyToken="71e9bce111e9429c", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("12.0.0.0"), NewVersion=new Version("12.0.0.0") },
      new RedirectInfo { Name="System.Buffers", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.0.3"), NewVersion=new Version("4.0.3") },
      new RedirectInfo { Name="System.Collections.Immutable", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.0.0.0"), NewVersion=new Version("6.0.0.0") },
      new RedirectInfo { Name="System.Diagnostics.DiagnosticSource", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("7.0.0.0"), NewVersion=new Version("7.0.0.0") },
      new RedirectInfo { Name="System.Memory", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.0.1.2"), NewVersion=new Version("4.0.1.2") },
      new RedirectInfo { Name="System.IdentityModel.Tokens.Jwt", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.35.0.0"), NewVersion=new Version("6.35.0.0") },
      new RedirectInfo { Name="System.Net.Http", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.3.1"), NewVersion=new Version("4.3.1") },
      new RedirectInfo { Name="System.Net.Http.Extensions", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("2.2.29.0"), NewVersion=new Version("2.2.29.0") },
      new RedirectInfo { Name="System.Net.Http.Primitives", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.2.29.0"), NewVersion=new Version("4.2.29.0") },
      new RedirectInfo { Name="System.Numerics.Vectors", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.1.4.0"), NewVersion=new Version("4.1.4.0") },
      new RedirectInfo { Name="System.Reflection.Metadata", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.4.2"), NewVersion=new Version("1.4.2") },
      new RedirectInfo { Name="System.Runtime", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.3.0"), NewVersion=new Version("4.3.0") },
      new RedirectInfo { Name="System.Runtime.InteropServices.RuntimeInformation", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.0.2.0"), NewVersion=new Version("4.0.2.0") },
      new RedirectInfo { Name="System.Runtime.CompilerServices.Unsafe", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("6.0.0.0"), NewVersion=new Version("6.0.0.0") },
      new RedirectInfo { Name="System.Security.Cryptography.Algorithms", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.3.1.0"), NewVersion=new Version("4.3.1.0") },
      new RedirectInfo { Name="System.Security.Cryptography.Encoding", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.0.1.0"), NewVersion=new Version("4.0.1.0") },
      new RedirectInfo { Name="System.Security.Cryptography.Primitives", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.0.1.0"), NewVersion=new Version("4.0.1.0") },
      new RedirectInfo { Name="System.Security.Cryptography.ProtectedData", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("5.0.0.0"), NewVersion=new Version("5.0.0.0") },
      new RedirectInfo { Name="System.Security.Cryptography.X509Certificates", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.1.1.0"), NewVersion=new Version("4.1.1.0") },
      new RedirectInfo { Name="System.Spatial", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("5.8.4"), NewVersion=new Version("5.8.4") },
      new RedirectInfo { Name="System.Text.Encodings.Web", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("8.0.0.0"), NewVersion=new Version("8.0.0.0") },
      new RedirectInfo { Name="System.Text.Json", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("8.0.0.5"), NewVersion=new Version("8.0.0.5") },
      new RedirectInfo { Name="System.Threading.Channels", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("7.0.0"), NewVersion=new Version("7.0.0") },
      new RedirectInfo { Name="System.Threading.Tasks", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.3.0"), NewVersion=new Version("4.3.0") },
      new RedirectInfo { Name="System.Threading.Tasks.Extensions", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.5.4"), NewVersion=new Version("4.2.0.1") },
      new RedirectInfo { Name="System.ValueTuple", PublicKeyToken="cc7b13ffcd2ddd51", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.0.3.0"), NewVersion=new Version("4.0.3.0") },
      new RedirectInfo { Name="System.Windows.Interactivity", PublicKeyToken="31bf3856ad364e35", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.5.0.0"), NewVersion=new Version("4.5.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.SqlClrProvider", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("17.100.0.0"), NewVersion=new Version("17.100.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.Dmf.Common", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("17.100.0.0"), NewVersion=new Version("17.100.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.ServiceBrokerEnum", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("17.100.0.0"), NewVersion=new Version("17.100.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.RegSvrEnum", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("17.100.0.0"), NewVersion=new Version("17.100.0.0") },
      new RedirectInfo { Name="Azure.Identity", PublicKeyToken="92742159e12e44c8", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("1.11.4.0"), NewVersion=new Version("1.11.4.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.ConnectionInfo", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("13.0.0.0"), NewVersion=new Version("13.0.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.Smo", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("13.0.0.0"), NewVersion=new Version("13.0.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.Management.Sdk.Sfc", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("13.0.0.0"), NewVersion=new Version("13.0.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.SqlEnum", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("13.0.0.0"), NewVersion=new Version("13.0.0.0") },
      new RedirectInfo { Name="Microsoft.SqlServer.SmoExtended", PublicKeyToken="89845dcd8080cc91", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("13.0.0.0"), NewVersion=new Version("13.0.0.0") },
      new RedirectInfo { Name="System.IO.FileSystem.AccessControl", PublicKeyToken="b03f5f7f11d50a3a", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("5.0.0.0"), NewVersion=new Version("5.0.0.0") },
      new RedirectInfo { Name="Azure.Security.KeyVault.Certificates", PublicKeyToken="92742159e12e44c8", MinVersion=new Version("0.0.0.0"), MaxVersion=new Version("4.6.0.0"), NewVersion=new Version("4.6.0.0") },
      
    };

    /// <summary>
    /// Simple-name endings of requests the resolve handler must leave unanswered: satellite
    /// resources and generated serialiser assemblies, whose absence the runtime handles itself.
    /// </summary>
    static string[] ignored = { ".resources", ".XmlSerializers" };

    /// <summary>
    /// True when the requested assembly is one the resolve handler should not try to load.
    /// </summary>
    public static bool IgnoreAssemblyResolution(ResolveEventArgs args) {
      // Only the simple name is tested, so the version, culture and token in the request don't
      // affect the outcome.
      var name = new AssemblyName(args.Name).Name;
      // A suffix test ignoring case: MyApp.resources and MyApp.XMLSERIALIZERS both count, but a
      // name with .resources in the middle does not.
      return ignored.Any(i => name.EndsWith(i, StringComparison.OrdinalIgnoreCase));
    }

    public static bool TryGetRedirect(string assmName, out AssemblyName redirectName) {
      var assm = new AssemblyName(assmName);

      // Name equality is ordinal and case-sensitive, and the requested culture is not checked at
      // all, although the rebuilt name always says neutral.
      var match = redirects.FirstOrDefault(r => {
        return assm.Name == r.Name && GetPublicKeyToken(assm) == r.PublicKeyToken
          && assm.Version >= r.MinVersion && assm.Version <= r.MaxVersion
          ;
      });
      // The replacement text is parsed back into an AssemblyName so its FullName can be compared
      // below and the caller gets a parsed object rather than a string.
      redirectName = match == null ? null : new AssemblyName(GetAssemblyName(match));

      // Check for no redirect - just the same version, so don't return it
      if(match != null && assmName == redirectName.FullName)
        redirectName = null;

      return redirectName != null;
    }

    /// <summary>
    /// Token of the requested name in the lowercase hex form used for the comparison in
    /// TryGetRedirect.
    /// </summary>
    private static string GetPublicKeyToken(AssemblyName assmName) {
      return GetPublicKeyToken(assmName.GetPublicKeyToken());
    }

    /// <summary>
    /// A name without a token gives null bytes, turned into an empty string so the equality in
    /// TryGetRedirect compares two strings and cannot match any row's non-empty token; an empty
    /// array gives the same result because the loop never runs.
    /// </summary>
    static private string GetPublicKeyToken(byte[] bytes) {
      if(bytes == null)
        return "";
      var builder = new StringBuilder();
      // Each byte becomes two lowercase hex digits, so eight bytes give sixteen characters, and
      // byte 0x0A becomes 0a with its leading zero kept.
      foreach(var b in bytes)
        builder.Append(b.ToString("x2"));

      return builder.ToString();
    }

    static string GetAssemblyName(RedirectInfo redirect) {
      return $"{redirect.Name}, Version={redirect.NewVersion.ToString()}, Culture=neutral, PublicKeyToken={redirect.PublicKeyToken}";
    }
  }
}
