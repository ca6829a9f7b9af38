/*
 * Defines the kinds of analysis test and the shared way each one is saved. The base WriteXml and
 * ReadXml handle the element and walk its attributes, and each subclass supplies only its element
 * name and how it writes and reads its own attributes. Create maps a saved element name back to a
 * new instance, which is how AnalysisSettings rebuilds its tests. Doubles go through the invariant
 * culture with the "R" format, so a saved value reads back identically whatever the machine's
 * regional settings.
 */
using System;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Analysis
{
    public enum CorrelationTypes
    {
        Pearson
    }

    public enum AverageTypes
    {
        Mean,
        Median,
        SD
    }

    public enum DeviationTypes
    {
        Symmetrical,
        ZScore,
        MedianAbsoluteDeviation
    }

    /// <summary>
    /// One statistical test run by an analysis. Each kind is saved as its own element (its
    /// XmlName) with its settings as attributes.
    /// </summary>
    public abstract class AnalysisTest : SerialisableObject
    {
        /// <summary>
        /// Must match this class's case in Create; otherwise tests of this kind are written but
        /// skipped when read back.
        /// </summary>
        protected abstract string XmlName { get; }

        protected virtual void WriteAttributes(XmlWriter writer) { }

        /// <summary>
        /// Called once per attribute with the raw text. Names the override does not know are
        /// ignored, so kinds without settings need no override.
        /// </summary>
        protected virtual void ReadAttribute(string name, string value) { }

        /// <summary>
        /// Creates the test saved under the given element name, or null for an unknown name.
        /// </summary>
        public static AnalysisTest Create(string xmlName)
        {
            // Each call returns a new instance holding its constructor defaults; ReadXml then
            // overwrites only the attributes that are present.
            switch (xmlName)
            {
                case "correlationtest": return new CorrelationTest();
                case "outliertest": return new OutlierTest();
                case "histogramtest": return new HistogramTest();
                case "forecasttest": return new ForecastTest();
                case "summarytest": return new SummaryTest();
                default: return null;
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(XmlName);
            WriteAttributes(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on this test's start tag; another element name throws.
            if (reader.LocalName != XmlName) throw new Exception("Unexpected Node");
            // Read before the attribute walk, since IsEmptyElement is false on an attribute node.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                ReadAttribute(reader.Name, reader.Value);
            reader.Read();
            if (isEmpty) return;
            while (reader.NodeType != XmlNodeType.EndElement) reader.Skip();
            reader.Read();
        }

        /// <summary>
        /// For example, 0.999 is written as "0.999" even under a culture whose decimal separator is
        /// a comma.
        /// </summary>
        protected static string ToXml(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that is not an invariant-culture number throws a FormatException.
        /// </summary>
        protected static double DoubleFromXml(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    }

    public class CorrelationTest : AnalysisTest
    {
        public CorrelationTest()
        {
            // Default kept when a saved test has no "exactmatch" attribute.
            ExactMatchThreshold = 0.999;
        }

        protected override string XmlName => "correlationtest";

        public CorrelationTypes Type { get; set; }

        /// <summary>
        /// Correlations at or above this absolute value are taken as the same figures twice.
        /// </summary>
        public double ExactMatchThreshold { get; set; }

        protected override void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("type", Type.ToString());
            writer.WriteAttributeString("exactmatch", ToXml(ExactMatchThreshold));
        }

        protected override void ReadAttribute(string name, string value)
        {
            switch (name)
            {
                case "type": Type = value.ParseEnum<CorrelationTypes>(); break;
                case "exactmatch": ExactMatchThreshold = DoubleFromXml(value); break;
            }
        }
    }

    public class OutlierTest : AnalysisTest
    {
        public OutlierTest()
        {
            Threshold = 3.0;
            // By default outliers on both sides of the average are flagged.
            FlagLowItems = FlagHighItems = true;
            MinimumRowsRequired = 1;
        }

        protected override string XmlName => "outliertest";

        public AverageTypes AverageType { get; set; }
        public DeviationTypes DeviationType { get; set; }

        /// <summary>
        /// How many deviations from the average a value must lie to be an outlier.
        /// </summary>
        public double Threshold { get; set; }
        public bool FlagLowItems { get; set; }
        public bool FlagHighItems { get; set; }
        public int MinimumRowsRequired { get; set; }

        protected override void WriteAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("average", AverageType.ToString());
            writer.WriteAttributeString("deviation", DeviationType.ToString());
            writer.WriteAttributeString("threshold", ToXml(Threshold));
            writer.WriteAttributeString("flaglow", BoolToString(FlagLowItems));
            writer.WriteAttributeString("flaghigh", BoolToString(FlagHighItems));
            // Written in the invariant culture to match the int.Parse in ReadAttribute; bad text
            // there throws.
            writer.WriteAttributeString("minrows", MinimumRowsRequired.ToString(CultureInfo.InvariantCulture));
        }

        protected override void ReadAttribute(string name, string value)
        {
            switch (name)
            {
                case "average": AverageType = value.ParseEnum<AverageTypes>(); break;
                case "deviation": DeviationType = value.ParseEnum<DeviationTypes>(); break;
                case "threshold": Threshold = DoubleFromXml(value); break;
                case "flaglow": FlagLowItems = IsTrue(value); break;
                case "flaghigh": FlagHighItems = IsTrue(value); break;
                case "minrows": MinimumRowsRequired = int.Parse(value, CultureInfo.InvariantCulture); break;
            }
        }
    }

    /// <summary>
    /// Has no settings of its own, so it is saved as a bare "histogramtest" element with no
    /// attributes; the same holds for the forecast and summary tests.
    /// </summary>
    public class HistogramTest : AnalysisTest
    {
        protected override string XmlName => "histogramtest";
    }

    public class ForecastTest : AnalysisTest
    {
        protected override string XmlName => "forecasttest";
    }

    public class SummaryTest : AnalysisTest
    {
        protected override string XmlName => "summarytest";
    }
}
