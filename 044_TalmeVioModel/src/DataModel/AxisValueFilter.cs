/*
 * Holds the settings of a client filter (row and column axes, a tuple with its position, a
 * comparison operator and up to two double values) and round-trips them through an "axisvalfilt"
 * XML element. WriteXml writes the element and passes each interface's group of fields to the base
 * class. ReadXml walks the child elements. It reads the axes as integers, fills the existing Tuple
 * in place and picks up variables by their names.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
  public class AxisValueFilter : ClientSetBase,IAxisClientSet, ITupleLookupClientSet, IClientFilter
  {

    public Data.ReportDefinition.Axes Axis { get; set; }
    public Data.ReportDefinition.Axes TupleAxis { get; set; }
    public Data.ReportDefinition.Tuple Tuple { get; private set; }

    public IVariable<int> TuplePosition { get; set; }
    public IVariable<ComparisonOperators> Operator { get; set; }
    public IVariable<double> Value { get; set; }
    public IVariable<double> Value2 { get; set; }

    /// <summary>
    /// Defaults are Rows for Axis, Columns for TupleAxis, GreaterThan for Operator and 0 for Value;
    /// TuplePosition and Value2 stay null until they are set or read.
    /// </summary>
    public AxisValueFilter()
    {
      Axis = Data.ReportDefinition.Axes.Rows;
      TupleAxis = Data.ReportDefinition.Axes.Columns;
      
      Tuple = new Data.ReportDefinition.Tuple();

      Operator = new ComparisonOperatorVariable(ComparisonOperators.GreaterThan);
      Value = new DoubleVariable(0);
    }

    public override void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("axisvalfilt");
      writer.WriteAttributeString("tuplestyle", "object");

      // Each cast selects the WriteXmlElements overload for one interface, so the axis,
      // tuple-lookup and filter fields are written in that order.
      WriteXmlElements(writer, (IAxisClientSet)this);
      WriteXmlElements(writer, (ITupleLookupClientSet)this);
      WriteXmlElements(writer, (IClientFilter)this);

      writer.WriteEndElement();
    }

    public override void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "axisvalfilt")
        throw new Exception("Unexpected Node");

      // This is read before the attribute loop because, once the reader sits on an attribute,
      // IsEmptyElement no longer describes the element.
      bool isEmptyElement = reader.IsEmptyElement;

      // A missing tuplestyle attribute means "list", while WriteXml always writes "object"; the
      // style is passed on to ReadTuple.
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

      // The loop only ends at the closing axisvalfilt tag, so every branch must move the reader
      // forward or the loop never finishes.
      while (true)
      {
        switch (reader.LocalName)
        {
          case "axisvalfilt":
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

          default:
            // Elements that are not variables, and variables with other names, are dropped. A
            // known name with the wrong value type sets the property to null through the as-cast.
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
