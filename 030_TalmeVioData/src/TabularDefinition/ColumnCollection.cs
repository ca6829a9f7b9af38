using TalmeVio.Extensions;
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.TabularDefinition
{
    /// <summary>
    /// A collection of table columns
    /// </summary>
    public class ColumnCollection : SerialisableAbstractObjectCollection<Column>
    {
        /// <summary>
        /// Initialise the column collection for the XML element 'columns'
        /// </summary>
        public ColumnCollection()
            : base("columns")
        {
        }

        protected override Column New(XmlReader reader)
        {
            // The same factory serves the collection's reader, so new column types need only a
            // case in CreateNewColumn.
            return CreateNewColumn(reader);
        }

        /// <summary>
        /// This method contains a mapping based on the elements name to instanstiate the derived objs
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static Column CreateNewColumn(XmlReader reader)
        {
            // Element names must match exactly what each subclass writes in WriteXml, for example
            // "calcmeasure" or "columnagg".
            switch (reader.Name)
            {
                case "tablecolumn":
                    return new TableColumn();
                case "measure":
                    return new Measure();
                case "metriccolumn":
                    return new MetricColumn();
                case "columnagg":
                    return new ColumnAggregation();
                case "calcmeasure":
                    return new CalculatedMeasure();
                case "calcmember":
                    return new CalculatedMember();
                case "levelcolumn":
                    return new LevelColumn();
                case "hiercolumn":
                    return new HierarchyColumn();
                case "kpipart":
                    return new KpiPart();
                default:
                    // An unknown element name fails the whole load rather than being skipped.
                    throw new NotImplementedException("'" + reader.Name + "' is not a recognised Column.");
            }
        }
    }
}
