using Xunit;

namespace TalmeVio.Tests.Core {
  public class NetTests {
    /// <summary>
    /// JSON error_description and nested errors[].message are extracted. HTML pages and stack
    /// traces give null, and plain text comes back trimmed.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"invalid_grant\",\"error_description\":\"Token expired\"}", "Token expired")]
    [InlineData("{\"errors\":[{\"detail\":{\"code\":7},\"message\":\"Name is required\"}]}", "Name is required")]
    [InlineData("<html><body>Server Error</body></html>", null)]
    [InlineData("System.InvalidOperationException: boom\r\n   at Sales.Load()", null)]
    [InlineData("  Service unavailable ", "Service unavailable")]
    public void AnErrorAnswerGivesItsMessageButNeverAPageOrAStackTrace(string content, string expected) {
      Assert.Equal(expected, Net.ExtractErrorMessage(content));
    }

    [Fact]
    public void SecretsInAnAddressAreMaskedForTheLogsAndARelativeAddressStaysRelative() {
      // Secrets are masked both in the query and after the fragment marker, while non-secret pairs
      // such as state and token_type stay readable.
      var absolute = Net.SanitizeUriForLogs("https://127.0.0.1/auth?code=abc123&state=xyz#access_token=t0k3n&token_type=bearer");
      Assert.DoesNotContain("abc123", absolute);
      Assert.DoesNotContain("t0k3n", absolute);
      Assert.Contains("state=xyz", absolute);
      Assert.Contains("token_type=bearer", absolute);

      // A relative address is kept relative and does not come back as absolute.
      var relative = Net.SanitizeUriForLogs("/login-actions/authenticate?Password=hunter2&user=ann");
      Assert.StartsWith("/login-actions/authenticate?", relative);
      Assert.DoesNotContain("hunter2", relative);
      Assert.Contains("user=ann", relative);

      // An address with nothing to mask comes back exactly as given.
      Assert.Equal("https://127.0.0.1/report?id=5", Net.SanitizeUriForLogs("https://127.0.0.1/report?id=5"));
    }
  }
}
