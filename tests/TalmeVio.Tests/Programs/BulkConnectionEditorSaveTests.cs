using System.IO;
using System.Linq;
using System.Xml;
using TalmeVio.BulkConnectionEditor;
using TalmeVio.BulkConnectionEditor.Model;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Programs {
  public class BulkConnectionEditorSaveTests {
    [Fact]
    public void HeadlessFromToRepointsTheCubeConnectionSavedInTheFile() {
      // As App.OnStartup does before any work.
      ServiceProvider.RegisterSingleton(TalmeVioLogger.Logger);
      ServiceProvider.RegisterSingleton((ITalmeVioLogger)TalmeVioLogger.Logger);
      var file = Path.GetTempFileName() + ".xlsx";
      try {
        // A workbook saved as the product stores one: the book XML across cells of its definitions sheet.
        var book = (SimpleWorkbook)new SimpleWorkbook().CreateNewWorkbook();
        book.Workbook.Worksheets.Add("@@TALMEVIODEFS@@");
        book.Connections.Add(new Connection(ConnectionType.AnalysisServices, "old", "Db", "Sales"));
        var sw = new StringWriter();
        using (var writer = XmlWriter.Create(sw, SerialisableObject.GetDefaultWriteSettings())) {
          writer.WriteStartElement("book");
          book.Connections.WriteXml(writer);
          writer.WriteEndElement();
        }
        book.StoreXmlInBook(sw.ToString());
        book.SaveAs(file);

        // The steps App.DoBulkEdit takes for /file: /from: /to:.
        Assert.True(CommandLineParser.ParseArguments(new[] { "/file:" + file, "/from:old||", "/to:new||" }, out var args));
        var helper = new MainWindowViewModel();
        Assert.True(helper.AddWorkbook(args.Files.Single(), out var ex), ex?.ToString());
        var pair = args.CubePairs.Single();
        foreach (var c in helper.DistinctConnections.Where(c => c.Server == pair.From.Server)) c.Server = pair.To.Server;
        helper.SaveWorkbooks();

        var reread = new MainWindowViewModel();
        Assert.True(reread.AddWorkbook(file, out ex), ex?.ToString());
        var connection = Assert.Single(reread.DistinctConnections);
        Assert.Equal(("new", "Db", "Sales"), (connection.Server, connection.Database, connection.Cube));
      } finally {
        File.Delete(file);
      }
    }
  }
}
