/*
 * Loads the repository schema resource into the database model and checks its four tables in
 * order, the XL3System seed value and an identity first column. It then checks that a table
 * written back as XML keeps its row data.
 */
using System.Linq;
using System.Text;
using System.Xml;
using TalmeVio.Repository.Admin.DB;
using Xunit;

namespace TalmeVio.Tests.Repository {
  public class DatabaseStructureTests {
    [Fact]
    public void TheRepositorySchemaResourceReadsIntoTheDatabaseModelWithItsSystemRow() {
      var db = new XL3Database("Repo");
      db.Xml = XL3Database.DatabaseXML;

      Assert.Equal(new[] { "XL3System", "XL3AccessRights", "X3_CubeComments", "XL3Users" }, db.Tables.Select(t => t.Name));
      var system = db.Tables.First(t => t.Name == "XL3System");
      Assert.Equal("-1", system.Data.Rows[0]["nScheduleUserID"]);
      Assert.True(db.Tables.First(t => t.Name == "X3_CubeComments").Columns.First().Identity);
    }

    [Fact]
    public void ATableReadFromTheSchemaResourceWritesBackWithItsRows() {
      var db = new XL3Database("Repo");
      db.Xml = XL3Database.DatabaseXML;
      var system = db.Tables.First(t => t.Name == "XL3System");

      var sb = new StringBuilder();
      // Fragment conformance allows a single table element to be written with no enclosing
      // document.
      using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
        system.WriteXml(writer);

      Assert.Contains("<nScheduleUserID>-1</nScheduleUserID>", sb.ToString());
    }
  }
}
