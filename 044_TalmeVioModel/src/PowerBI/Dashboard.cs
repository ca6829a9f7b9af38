/*
 * Defines a dashboard display object and a collection of them. The dashboard adds its identifier,
 * display name and read-only flag to the attributes that DisplayObject writes and reads, by
 * overriding the hooks the base calls from WriteXml and ReadXml. DashboardCollection serialises a
 * list of dashboards under a fixed wrapping element name.
 */
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PowerBI
{
    public class Dashboard : DisplayObject
    {
        public Dashboard() : base() { }

        public string DashboardID { get; set; }

        public string DisplayName { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>Returns the XmlElementName of the derived object</summary>
        protected override string XmlElementName => "powerbibashboard";

        protected override void WriteAttributes(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("dashboardid", this.DashboardID);
            writer.WriteAttributeString("displayname", this.DisplayName);
            writer.WriteAttributeString("isreadonly", SerialisableObject.BoolToString(this.IsReadOnly));
        }

        /// <summary>
        /// DisplayObject.ReadXml calls this once for each attribute it does not handle itself.
        /// Names other than these three are ignored, so extra attributes do not stop the object
        /// from loading.
        /// </summary>
        protected override void ReadAttribute(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "dashboardid":
                    this.DashboardID = reader.Value;
                    break;
                case "displayname":
                    this.DisplayName = reader.Value;
                    break;
                case "isreadonly":
                    this.IsReadOnly = IsTrue(reader.Value);
                    break;
                default:
                    // unrecognised attribute
                    break;
            }

        }
    }

    public class DashboardCollection : SerialisableObjectCollection<Dashboard>
    {
        public DashboardCollection()
            : base("powerbidashboards")
        {
            // Empty
        }
    }
}
