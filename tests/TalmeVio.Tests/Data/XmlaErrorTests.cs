/*
 * Feeds XMLA error answers to QueryReader and checks what it throws: a cancellation wraps a
 * DataException, other errors throw one directly, carrying the signed code, the element where the
 * error stood and a provider-prefixed message.
 */
using System;
using System.IO;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class XmlaErrorTests {
    /// <summary>
    /// It opts in to cell data only and overrides no callback, since each case is expected to
    /// throw.
    /// </summary>
    private class CellsOnly : QueryReaderHandler {
      public override bool ReadCellData => true;
    }

    // XMLA codes come unsigned: 3239837706 is the server's "operation cancelled" (-1055129590 as an int).
    [Theory]
    [InlineData("<Exception/><Messages><Error ErrorCode=\"3239837706\" Description=\"The operation was cancelled.\"/></Messages>", true, -1055129590, "The operation was cancelled.", "root")]
    [InlineData("<Exception/><Messages><Error ErrorCode=\"3238658121\" Description=\"Query (1, 8) Parser error.\"/></Messages>", false, -1056309175, "Query (1, 8) Parser error.", "root")]
    [InlineData("<OlapInfo><AxesInfo/><CellInfo></CellInfo></OlapInfo><Axes/><CellData><Exception/></CellData>", false, 0, "Found an Exception with no matching Error.", "CellData")]
    public void AnErrorAnswerThrowsACancelOrADataExceptionNamingTheProviderAndWhereItStood(string body, bool cancelled, int code, string description, string element) {
      var xml = "<root xmlns=\"urn:schemas-microsoft-com:xml-analysis:mddataset\">" + body + "</root>";
      var conn = new Connection(ConnectionType.AnalysisServices, "127.0.0.1", "Sales", "Budget");
      Exception thrown;
      using (var reader = XmlReader.Create(new StringReader(xml), SerialisableObject.GetDefaultReadSettings()))
        thrown = Record.Exception(() => new QueryReader(System.Globalization.CultureInfo.InvariantCulture, reader, conn, new ConnectionAliasCollection()) { Handler = new CellsOnly() }.ReadAll());

      Assert.IsType(cancelled ? typeof(QueryCancelledException) : typeof(DataException), thrown);
      var error = Assert.IsType<DataException>(cancelled ? thrown.InnerException : thrown);
      Assert.Equal((code, element), (error.ErrorCode, error.XmlaEmlementName));
      // The message is the provider message for "AnalysisServices", a newline, then the error
      // description.
      Assert.Equal(DataProviderException.GetDataProviderMessage("AnalysisServices") + Environment.NewLine + description, error.Message);
    }
  }
}
