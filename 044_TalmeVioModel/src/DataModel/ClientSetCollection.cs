/*
 * Holds a report's client sets under a clientsorts element and picks the concrete class for each
 * child from its element name, so that the class's ReadXml can then parse the child.
 */
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model.DataModel
{
    public class ClientSetCollection : SerialisableAbstractObjectCollection<IClientSet>
    {
        public ClientSetCollection()
            : base("clientsorts")
        {
        }

        protected override IClientSet New(XmlReader reader)
        {
            // Each name matches the element that the chosen class writes and checks for in
            // ReadXml; for example, axisvalrank creates an AxisValueRanking.
            switch (reader.LocalName)
            {
                case "cupsort":
                    return new ChildrenUnderParentSorting();

                case "cupvalsort":
                    return new ChildrenUnderParentValueSorting();

                case "cupvalrank":
                    return new ChildrenUnderParentValueRanking();

                case "cupvalfilt":
                    return new ChildrenUnderParentValueFilter();

                case "axisvalsort":
                    return new AxisValueSorting();

                case "axisvalrank":
                    return new AxisValueRanking();

                case "axisvalfilt":
                    return new AxisValueFilter();
            }
            // An unrecognised element name stops loading with a NotImplementedException that names
            // the element.
            throw new System.NotImplementedException("Unknown element " + reader.LocalName);
        }
    }
}
