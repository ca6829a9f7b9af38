/*
 * Feeds hand-written XMLA mddataset answers to QueryReader and records each handler callback as a
 * line of text, so a test can compare the whole call sequence. The answers carry axis metadata,
 * members and cells as XML; cells as binary records split over two Data elements; and an error
 * cell followed by a formatted value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Xml.Serialization;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class XmlaCellsetReaderTests {
    // Writes down what the reader hands on, one line a call.
    private class Recorder : QueryReaderHandler {
      /// <summary>
      /// Lines are appended in the order the reader calls, and the tests assert that order exactly.
      /// </summary>
      public readonly List<string> Calls = new List<string>();
      /// <summary>
      /// All three flags are true so the reader reports axis info, members and cell data.
      /// </summary>
      public override bool ReadAxesInfo => true;
      public override bool ReadAxes => true;
      public override bool ReadCellData => true;
      /// <summary>
      /// A null property list is written as "-", which keeps "none" apart from an empty join.
      /// </summary>
      public override void OnAxesInfo(int axis, string un, List<string> props) => Calls.Add($"info {axis} {un} {(props == null ? "-" : string.Join(",", props))}");
      public override void OnAxes(int axis, int dim, string un, string caption, string level, int lnum, MemberDisplayInfo di, PropertyCollection props) =>
        Calls.Add($"member {axis}/{dim} {un} {caption} {lnum} {di} {(props == null ? "-" : string.Join(",", props.Select(p => p.Key + "=" + p.Value)))}");
      public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats) => Calls.Add("format " + defaultFormat);
      public override void OnCell(int i, double? value, string fmt, OrderedDictionary<string, string> props) => Calls.Add($"cell {i} {value} {(props == null ? "-" : string.Join(",", props.Select(p => p.Key + "=" + p.Value)))}");
      public override void OnCell(int i, string text, OrderedDictionary<string, string> props) => Calls.Add($"text {i} {text}");
      public override void OnCell(int i, long error, string description, OrderedDictionary<string, string> props) => Calls.Add($"error {i} {error} {description}");
    }

    /// <summary>
    /// The body is wrapped in this element so it sits in the mddataset namespace and the xsi:type
    /// attributes resolve.
    /// </summary>
    private const string Root = "<root xmlns=\"urn:schemas-microsoft-com:xml-analysis:mddataset\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">";

    private static Recorder Read(string body) {
      var handler = new Recorder();
      // ReadAll drives the handler through the whole answer before the recorder is returned.
      using (var reader = XmlReader.Create(new StringReader(Root + body + "</root>"), SerialisableObject.GetDefaultReadSettings()))
        new QueryReader(System.Globalization.CultureInfo.InvariantCulture, reader, new Connection(), new ConnectionAliasCollection()) { Handler = handler }.ReadAll();
      return handler;
    }

    [Fact]
    public void AnMdDataSetAnswerGivesItsHierarchiesMembersAndCells() {
      var calls = Read(@"
<OlapInfo>
  <AxesInfo>
    <AxisInfo name=""Axis0""><HierarchyInfo name=""[Measures]""><UName name=""[Measures].[MEMBER_UNIQUE_NAME]""/><Caption name=""[Measures].[MEMBER_CAPTION]""/></HierarchyInfo></AxisInfo>
    <AxisInfo name=""Axis1""><HierarchyInfo name=""[Region].[Region]""><UName name=""[Region].[Region].[MEMBER_UNIQUE_NAME]""/><LNum name=""[Region].[Region].[LEVEL_NUMBER]""/><DisplayInfo name=""[Region].[Region].[DISPLAY_INFO]""/><PARENT_UNIQUE_NAME name=""[Region].[Region].[PARENT_UNIQUE_NAME]""/></HierarchyInfo></AxisInfo>
    <AxisInfo name=""SlicerAxis""><HierarchyInfo name=""[Date].[Year]""/></AxisInfo>
  </AxesInfo>
  <CellInfo><Value name=""VALUE""/><FmtValue name=""FORMATTED_VALUE""/><FormatString name=""FORMAT_STRING""><Default>#,##0.00</Default></FormatString></CellInfo>
</OlapInfo>
<Axes>
  <Axis name=""Axis0""><Tuples><Tuple><Member Hierarchy=""[Measures]""><UName>[Measures].[Amount]</UName><Caption>Amount</Caption><LNum>0</LNum><DisplayInfo>0</DisplayInfo></Member></Tuple></Tuples></Axis>
  <Axis name=""Axis1""><Tuples>
    <Tuple><Member Hierarchy=""[Region].[Region]""><UName>[Region].[Region].&amp;[N]</UName><Caption>North</Caption><LNum>1</LNum><DisplayInfo>65539</DisplayInfo><PARENT_UNIQUE_NAME xsi:type=""xsd:string"">[Region].[Region].[All]</PARENT_UNIQUE_NAME></Member></Tuple>
    <Tuple><Member Hierarchy=""[Region].[Region]""><UName>[Region].[Region].&amp;[S]</UName><Caption>South</Caption><LNum>1</LNum><DisplayInfo>131072</DisplayInfo><PARENT_UNIQUE_NAME xsi:type=""xsd:string"">[Region].[Region].[All]</PARENT_UNIQUE_NAME></Member></Tuple>
  </Tuples></Axis>
</Axes>
<CellData>
  <Cell CellOrdinal=""0""><Value xsi:type=""xsd:double"">10.5</Value><FmtValue>10.50</FmtValue></Cell>
  <Cell CellOrdinal=""1""><Value><Error><ErrorCode>3238658121</ErrorCode><Description>Division by zero</Description></Error></Value></Cell>
  <Cell CellOrdinal=""2""><Value>n/a</Value></Cell>
</CellData>").Calls;

      // Only axes 0 and 1 give info lines, not the slicer. Region's one extra property is
      // PARENT_UNIQUE_NAME, while UName, LNum and DisplayInfo arrive as arguments, and DisplayInfo
      // numbers print as MemberDisplayInfo flag names. The format line falls after the members and
      // before the first cell; cell 0 carries FORMATTED_VALUE, cell 1's error keeps its unsigned
      // code, and cell 2's untyped text goes to the text callback.
      Assert.Equal(new[] {
        "info 0 [Measures] -",
        "info 1 [Region].[Region] [Region].[Region].[PARENT_UNIQUE_NAME]",
        "member 0/0 [Measures].[Amount] Amount 0 None -",
        "member 1/0 [Region].[Region].&[N] North 1 HasChildren, IsDrilled [Region].[Region].[PARENT_UNIQUE_NAME]=[Region].[Region].[All]",
        "member 1/0 [Region].[Region].&[S] South 1 ParentSameAsPrev [Region].[Region].[PARENT_UNIQUE_NAME]=[Region].[Region].[All]",
        "format #,##0.00",
        "cell 0 10.5 FORMATTED_VALUE=10.50",
        "error 1 3238658121 Division by zero",
        "text 2 n/a",
      }, calls);
    }

    [Fact]
    public void ABinaryCellSetIsReadRecordByRecordAcrossItsDataSegments() {
      // Nine bytes a cell: the OLE DB type, then the value; cell 1 starts in the first segment and ends in the second.
      byte[] Cell(byte type, byte[] value) => new[] { type }.Concat(value).Concat(new byte[8 - value.Length]).ToArray();
      // Four records make 36 bytes: a double 10.5, an int 7, a type-1 record with no value and a
      // long 123450.
      var bytes = Cell(5, System.BitConverter.GetBytes(10.5)).Concat(Cell(3, System.BitConverter.GetBytes(7)))
        .Concat(Cell(1, new byte[0])).Concat(Cell(6, System.BitConverter.GetBytes(123450L))).ToArray();
      // Splitting at 13 cuts the second record, which spans bytes 9 to 17: its type byte and three
      // value bytes sit in the first segment, so the reader has to carry a partial record over.
      var calls = Read("<OlapInfo><AxesInfo></AxesInfo><CellInfo><Value name=\"VALUE\"/></CellInfo></OlapInfo><Axes/><CellData><CellSet>" +
        $"<Data>{System.Convert.ToBase64String(bytes, 0, 13)}</Data><Data>{System.Convert.ToBase64String(bytes, 13, 23)}</Data></CellSet></CellData>").Calls;

      // The type-1 record yields no call, so ordinal 2 is missing, and the long 123450 arrives as
      // 12.345.
      Assert.Equal(new[] { "cell 0 10.5 -", "cell 1 7 -", "cell 3 12.345 -" }, calls);
    }

    [Fact]
    public void AnErrorCellKeepsItsErrorWhenACellPropertyFollowsIt() {
      var calls = Read(@"<OlapInfo><AxesInfo></AxesInfo><CellInfo><Value name=""VALUE""/><FmtValue name=""FORMATTED_VALUE""/></CellInfo></OlapInfo><Axes/>
<CellData><Cell CellOrdinal=""0""><Value><Error><ErrorCode>3238658121</ErrorCode><Description>Division by zero</Description></Error></Value><FmtValue>#DIV/0!</FmtValue></Cell></CellData>").Calls;

      // Only the error call appears; the FmtValue after the error neither replaces it nor adds a
      // second call.
      Assert.Equal(new[] { "error 0 3238658121 Division by zero" }, calls);
    }
  }
}
