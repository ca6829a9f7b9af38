/*
 * Holds the settings of a client ranking (two axes, a tuple with its position, a top or bottom
 * flag, a count and a rank-by type) and round-trips them through an "axisvalrank" XML element. The
 * writer hands each interface's fields to the base class in turn. The reader loops over the child
 * elements until the closing tag. RankBy is stored as a plain integer element, while IsTop, Count
 * and TuplePosition arrive as named variables.
 */
using System;
using System.Xml;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
  public class AxisValueRanking : ClientSetBase, IAxisClientSet, ITupleLookupClientSet, IClientRanking
  {

    public Data.ReportDefinition.Axes Axis { get; set; }
    public Data.ReportDefinition.Axes TupleAxis { get; set; }
    public Data.ReportDefinition.Tuple Tuple { get; private set; }

    public IVariable<int> TuplePosition { get; set; }
    public IVariable<bool> IsTop { get; set; }
    public IVariable<int> Count { get; set; }
    public Ranking.RankByTypes RankBy { get; set; }


    /// <summary>
    /// Defaults are Rows for Axis, Columns for TupleAxis, top ranking, a count of 10 and ranking by
    /// Count; TuplePosition stays null.
    /// </summary>
    public AxisValueRanking()
    {
      Axis = Data.ReportDefinition.Axes.Rows;
      TupleAxis = Data.ReportDefinition.Axes.Columns;

      Tuple = new Data.ReportDefinition.Tuple();

      IsTop = new BoolVariable(true);
      Count = new IntVariable(10);
      RankBy = Ranking.RankByTypes.Count;
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("axisvalrank");
      writer.WriteAttributeString("tuplestyle","object");

      // Each cast picks the overload for one interface, so the axis, tuple-lookup and ranking
      // fields are written in that order.
      WriteXmlElements(writer, (IAxisClientSet)this);
      WriteXmlElements(writer, (ITupleLookupClientSet)this);
      WriteXmlElements(writer, (IClientRanking)this);

      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "axisvalrank")
        throw new Exception("Unexpected Node");

      // This is captured before the reader moves onto the attributes, because there IsEmptyElement
      // no longer refers to the element.
      bool isEmptyElement = reader.IsEmptyElement;

      // Without a tuplestyle attribute the tuple is read as "list"; WriteXml always writes
      // "object".
      string tupleStyle = "list";
      while (reader.MoveToNextAttribute())
      {
        if (reader.Name == "tuplestyle")
          tupleStyle = reader.Value;
      }
      if (isEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();
      // The loop leaves only at the closing axisvalrank tag, so every case has to advance the
      // reader.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "axisvalrank":
            reader.Read();
            return;

          case "axis":
            Axis = (Data.ReportDefinition.Axes)reader.ReadElementContentAsInt();
            break;

          case "tupleaxis":
            TupleAxis = (Data.ReportDefinition.Axes)reader.ReadElementContentAsInt();
            break;

          case "tuple":
            ReadTuple(reader, ReadUnknownElement, tupleStyle, Tuple);
            break;

          case "rankBy":
            // This is the only field read as a bare integer cast to the enum rather than as a
            // variable.
            RankBy = (Ranking.RankByTypes)reader.ReadElementContentAsInt();
            break;

          default:
            // Unrecognised variable names and non-variable elements are skipped. A known name with
            // a mismatched type leaves the property null because of the as-cast.
            if (ReadUnknownElement(reader) is IVariable variable)
            {
              switch (variable.Name)
              {
                case "tuplepos":
                  TuplePosition = variable as IVariable<int>;
                  break;
                case "istop":
                  IsTop = variable as IVariable<bool>;
                  break;
                case "count":
                  Count = variable as IVariable<int>;
                  break;
              }
            }
            break;
        }
      }
    }
  }
}
