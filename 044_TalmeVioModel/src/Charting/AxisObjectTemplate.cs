/*
 * Holds the interval settings shared by axis objects and converts them to and from XML attributes.
 * The settings are an enabled flag, an interval and an interval offset, each with a date-time
 * interval type. A derived class calls WriteAxisObjectAttributes while its own start element is
 * open. It calls ReadAxisObjectAttributes once for each attribute as it walks the reader over
 * them. Numbers use the invariant culture and enum values are written as integer codes, so the
 * output reads back the same under any locale.
 */
using System;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
    public abstract class AxisObjectTemplate : SerialisableObject
    {
        #region Constructor

        protected AxisObjectTemplate()
        {
            // A new object starts disabled, with NaN in both numeric values and Auto for both
            // types. These values remain for any attribute that a later read does not find.
            Enabled = false;
            Interval = double.NaN;
            IntervalType = DateTimeIntervalType.Auto;
            IntervalOffset = double.NaN;
            IntervalOffsetType = DateTimeIntervalType.Auto;
        }

        #endregion

        #region Properties

        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the interval between values of the axis object.
        /// </summary>
        public double Interval { get; set; }

        /// <summary>
        /// Gets or sets the interval type of the <see cref="Interval"/>
        /// </summary>
        public DateTimeIntervalType IntervalType { get; set; }

        /// <summary>
        /// Gets or sets the interval offset.
        /// </summary>
        public double IntervalOffset { get; set; }

        /// <summary>
        /// Gets or sets the interval offset type.
        /// </summary>
        public DateTimeIntervalType IntervalOffsetType { get; set; }

        #endregion

        /// <summary>
        /// Call this while a start element is open on the writer, because attributes attach to the
        /// current element. All five attributes are written every time.
        /// </summary>
        protected void WriteAxisObjectAttributes(XmlWriter writer)
        {
            writer.WriteAttributeString("enabled", BoolToString(Enabled));
            writer.WriteAttributeString("interval", Interval.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("intervaltype", ((int)IntervalType).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("intervaloffset", IntervalOffset.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("intervaloffsettype", ((int)IntervalOffsetType).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Handles only the attribute the reader is on. Other names fall to the default case, so
        /// callers can pass every attribute through here. Integers are cast to the enum without
        /// checking for a defined member.
        /// </summary>
        protected void ReadAxisObjectAttributes(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "enabled":
                    Enabled = IsTrue(reader.Value);
                    break;
                case "interval":
                    Interval = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                    break;
                case "intervaltype":
                    IntervalType = (DateTimeIntervalType)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
                    break;
                case "intervaloffset":
                    IntervalOffset = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                    break;
                case "intervaloffsettype":
                    IntervalOffsetType = (DateTimeIntervalType)Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture);
                    break;
                default:
                    break;
            }
        }
    }
}
