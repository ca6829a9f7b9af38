using System.Collections.Generic;
using System.IO;
using TalmeVio.Data.CsvClient;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class CsvClientTests {
    [Fact]
    public void ASelectReadsTheFileThroughItsSchemaWithDistinctRowsAndLiterals() {
      // A fresh folder per run keeps schema.ini and the data file apart from other runs.
      var dir = Path.Combine(Path.GetTempPath(), "csvclient-" + System.Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      var data = Path.Combine(dir, "sales.csv");
      var schema = Path.Combine(dir, "schema.ini");
      File.WriteAllText(data, "North,10.5\nSouth,3\nNorth,10.5\n");
      // There is no header row, so column names and types come only from schema.ini.
      File.WriteAllText(schema, "ColNameHeader=False\nFormat=CSVDelimited\nCol1=Region Text\nCol2=Amount Double\n");

      var rows = new List<string>();
      using (var conn = new CsvConnection($"Data Source={data};Schema Path={schema}")) {
        conn.Open();
        var cmd = conn.CreateCommand();
        // The table name "sales" comes from the file name. DISTINCT folds the repeated North row,
        // and the inner select, alias and literal are all exercised.
        cmd.CommandText = "SELECT DISTINCT Region, Amount AS Total, 'x' AS Tag FROM (SELECT Region, Amount FROM sales) s";
        using (var reader = cmd.ExecuteReader()) {
          Assert.Equal("Total", reader.GetName(1));
          while (reader.Read())
            rows.Add($"{reader.GetString(0)}|{reader.GetDouble(1)}|{reader.GetValue(2)}");
        }
      }
      // Two rows remain out of three, and Amount is read back as a double (10.5).
      Assert.Equal(new[] { "North|10.5|x", "South|3|x" }, rows);
    }
  }
}
