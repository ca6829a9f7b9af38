/*
 * Holds the settings of a client filter keyed by a level name rather than an axis, plus a tuple
 * lookup, a comparison operator and up to two double values. The settings round-trip through a
 * "cupvalfilt" XML element. WriteXml writes the level group, the tuple-lookup group and the filter
 * group through the base class. ReadXml reads Level as text, TupleAxis as an integer and the tuple
 * in place, and takes the remaining settings from named variables.
 */
using System;
using System.Xml;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
  public class ChildrenUnderParentValueFilter : ClientSetBase, IChildrenUnderParentClientSet, ITupleLookupClientSet, IClientFilter
  {

    public string Level { get; set; }
    public Data.ReportDefinition.Axes TupleAxis { get; set; }
    public Data.ReportDefinition.Tuple Tuple { get; private set; }

    public IVariable<int> TuplePosition { get; set; }
    public IVariable<ComparisonOperators> Operator { get; set; }
    public IVariable<double> Value { get; set; }
    public IVariable<double> Value2 { get; set; }

    /// <summary>
    /// Level has no default and stays null until it is set or read. TupleAxis starts as Columns,
    /// Operator as GreaterThan and Value as 0.
    /// </summary>
    public ChildrenUnderParentValueFilter()
    {
      TupleAxis = Data.ReportDefinition.Axes.Columns;
      Tuple = new Data.ReportDefinition.Tuple();

      Operator = new ComparisonOperatorVariable(ComparisonOperators.GreaterThan);
      Value = new DoubleVariable(0);
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("cupvalfilt");
      writer.WriteAttributeString("tuplestyle", "object");

      // The casts choose the WriteXmlElements overload, fixing the output order: level fields,
      // tuple lookup, then filter.
      WriteXmlElements(writer, (IChildrenUnderParentClientSet)this);
      WriteXmlElements(writer, (ITupleLookupClientSet)this);
      WriteXmlElements(writer, (IClientFilter)this);

      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "cupvalfilt")
        throw new Exception("Unexpected Node");

      // This is saved before the attribute loop, since IsEmptyElement reports false once the
      // reader is on an attribute.
      bool isEmptyElement = reader.IsEmptyElement;

      // "list" is used when the attribute is absent; this class itself always writes "object".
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
      // The loop only returns on the closing cupvalfilt tag, so each branch must consume what it
      // reads.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "cupvalfilt":
            reader.Read();
            return;

          case "level":
            Level = reader.ReadElementContentAsString();
            break;

          case "tupleaxis":
            TupleAxis = (Data.ReportDefinition.Axes)reader.ReadElementContentAsInt();
            break;

          case "tuple":
            ReadTuple(reader, ReadUnknownElement, tupleStyle, Tuple);
            break;

          default:
            // A variable is kept only when its Name is one of the four below. A type that does not
            // match sets the property to null through the as-cast.
            if (ReadUnknownElement(reader) is IVariable variable)
            {
              switch (variable.Name)
              {
                case "tuplepos":
                  TuplePosition = variable as IVariable<int>;
                  break;
                case "op":
                  Operator = variable as IVariable<ComparisonOperators>;
                  break;
                case "value":
                  Value = variable as IVariable<double>;
                  break;
                case "value2":
                  Value2 = variable as IVariable<double>;
                  break;
              }
            }
            break;
        }
      }
    }
  }
}
