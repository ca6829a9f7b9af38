/*
 * Checks how the bulk editor's command line parser splits /file paths and the pipe-separated
 * server|database|cube /from and /to pairs. It also covers the relational /rfrom and /rto
 * connection strings and the /outputconnections flag, and checks that a /to without a /from is
 * refused with a message.
 */
using System.IO;
using TalmeVio.BulkConnectionEditor;
using Xunit;

namespace TalmeVio.Tests.Programs {
  public class BulkConnectionEditorTests {
    [Fact]
    public void HeadlessArgumentsGiveFilesAndCubeAndRelationalPairs() {
      var file = Path.GetTempFileName();
      try {
        Assert.True(CommandLineParser.ParseArguments(new[] {
          "/file:" + file, "/from:old||Sales", "/to:new|Db2|", "/rfrom:Host=a", "/rto:Host=b", "/outputconnections" }, out var result));
        Assert.Equal(new[] { file }, result.Files);
        var cube = Assert.Single(result.CubePairs);
        // Empty pipe segments come back as empty strings.
        Assert.Equal(("old", "", "Sales"), (cube.From.Server, cube.From.Database, cube.From.Cube));
        Assert.Equal(("new", "Db2", ""), (cube.To.Server, cube.To.Database, cube.To.Cube));
        Assert.Equal("Host=b", Assert.Single(result.RelationalPairs).To.ConnectionString);
        Assert.True(result.OutputConnections);

        Assert.False(CommandLineParser.ParseArguments(new[] { "/to:a|b|c" }, out result));
        Assert.Equal("Cube arguments must be used in /from - /to pairs.", result.ErrorMessage);
      } finally {
        File.Delete(file);
      }
    }
  }
}
