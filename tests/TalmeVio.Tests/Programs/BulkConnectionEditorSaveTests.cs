/*
 * Runs a workbook end to end through the bulk connection editor's view model. It saves a workbook
 * whose definitions sheet holds cube and relational connection XML, then repoints the cube server
 * as a /from /to pair would. It assigns an edited properties dictionary, saves, and rereads the
 * file to check that the server, database, cube and Timeout persisted. Finally it checks that
 * removing the workbook empties both distinct connection lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TalmeVio.BulkConnectionEditor;
using TalmeVio.BulkConnectionEditor.Model;
using TalmeVio.Data;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Programs {
  public class BulkConnectionEditorSaveTests {
    [Fact]
    public void HeadlessFromToRepointsTheCubeConnectionSavedInTheFile() {
      // As App.OnStartup does before any work.
      ServiceProvider.RegisterSingleton(TalmeVioLogger.Logger);
      ServiceProvider.RegisterSingleton((ITalmeVioLogger)TalmeVioLogger.Logger);
      // The workbook is saved under the temporary name plus .xlsx, and that is the path deleted in
      // finally.
      var file = Path.GetTempFileName() + ".xlsx";
      try {
        // A workbook saved as the product stores one: the book XML across cells of its definitions sheet.
        var book = (SimpleWorkbook)new SimpleWorkbook().CreateNewWorkbook();
        book.Workbook.Worksheets.Add("@@TALMEVIODEFS@@");
        book.Connections.Add(new Connection(ConnectionType.AnalysisServices, "old", "Db", "Sales"));
        book.RelationalConnections.Add(new RelationalConnection(RelationalConnectionType.SQLServer, "sqlhost", "Db", false));
        var sw = new StringWriter();
        // Both collections are written inside one book element, so StoreXmlInBook receives a
        // single root element.
        using (var writer = XmlWriter.Create(sw, SerialisableObject.GetDefaultWriteSettings())) {
          writer.WriteStartElement("book");
          book.Connections.WriteXml(writer);
          book.RelationalConnections.WriteXml(writer);
          writer.WriteEndElement();
        }
        book.StoreXmlInBook(sw.ToString());
        book.SaveAs(file);

        // The steps App.DoBulkEdit takes for /file: /from: /to:.
        Assert.True(CommandLineParser.ParseArguments(new[] { "/file:" + file, "/from:old||", "/to:new||" }, out var args));
        var helper = new MainWindowViewModel();
        Assert.True(helper.AddWorkbook(args.Files.Single(), out var ex), ex?.ToString());
        var pair = args.CubePairs.Single();
        // Only the server changes, so the reread still expects Db and Sales.
        foreach (var c in helper.DistinctConnections.Where(c => c.Server == pair.From.Server)) c.Server = pair.To.Server;
        // The properties grid reads the group's properties, then assigns an edited dictionary.
        var group = helper.DistinctConnections.Single();
        Assert.NotNull(group.ConnectionProperties);
        // A whole new dictionary is assigned rather than the returned one being edited, and the
        // reread checks that its Timeout entry was saved.
        group.ConnectionProperties = new SyncedDictionaryCollection<string, string>(new Dictionary<string, string> { { "Timeout", "30" } });
        helper.SaveWorkbooks();

        var reread = new MainWindowViewModel();
        Assert.True(reread.AddWorkbook(file, out ex), ex?.ToString());
        // A single distinct connection after reloading shows that the old server was not kept
        // beside the new one.
        var connection = Assert.Single(reread.DistinctConnections);
        Assert.Equal(("new", "Db", "Sales"), (connection.Server, connection.Database, connection.Cube));
        Assert.Equal("30", connection.ConnectionProperties.Single(p => p.Key == "Timeout").Value);

        // Removing the workbook takes its relational connections out of the list too.
        Assert.Single(reread.DistinctRelationalConnections);
        // The command gets a copied list of all loaded workbooks.
        reread.RemoveWorkbooks.Execute(reread.Workbooks.ToList());
        Assert.Empty(reread.DistinctConnections);
        Assert.Empty(reread.DistinctRelationalConnections);
      } finally {
        File.Delete(file);
      }
    }
  }
}
