/*
 * Decides, from the results of a query, whether its cells may be written back. OnBegin sets the
 * result to valid, and the axis and cell callbacks can then change it. An axis member is
 * acceptable only if it has children. A cell is rejected if it has a calculation evaluation list.
 * When the provider supports CELL_UPDATEABLE, a cell is also rejected unless its UPDATEABLE value
 * parses to an updatable code. IsValid holds the outcome.
 */
using System;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using static TalmeVio.Data.Properties;
using TalmeVio.Model;
using Connection = TalmeVio.Data.Connection;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// AdomdHandler to perform lockdown check for cell writeback.
    /// </summary>
    internal class WritebackCheckHandler : QueryReaderHandler
    {
        private bool SupportsCellUpdateable;
        private bool m_IsValid;

        public WritebackCheckHandler(DataEngine de, Connection conn)
        {
            // Whether the provider supports CELL_UPDATEABLE is looked up once, at construction,
            // and decides for every cell whether the updateable check runs.
            SupportsCellUpdateable = de.GetProviderSupportsProp(conn, "CELL_UPDATEABLE");
        }

        public bool IsValid { get { return m_IsValid; } }

        private void CheckMember(MemberDisplayInfo DisplayInfo)
        {
                CheckMemberChildren(DisplayInfo);
        }

        private void CheckCell(OrderedDictionary<string, string> Properties)
        {
            CheckCellCalculation(Properties);

            if (SupportsCellUpdateable)
            {
                CheckCellUpdateable(Properties);
            }
        }

        private void CheckMemberChildren(MemberDisplayInfo DisplayInfo)
        {
            // If is children
            m_IsValid = MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.HasChildren);
        }

        private void CheckCellCalculation(OrderedDictionary<string, string> Properties)
        {
            string evalList;
            // A missing key leaves evalList null, which counts as no evaluation list.
            Properties.TryGetValue("CELL_EVALUATION_LIST", out evalList);
            if (!string.IsNullOrEmpty(evalList))
            {
                m_IsValid = false;
            }
        }

        private void CheckCellUpdateable(OrderedDictionary<string, string> Properties)
        {
            string writable;
            Properties.TryGetValue("UPDATEABLE", out writable);
            // A missing or empty UPDATEABLE property rejects the cell.
            if (string.IsNullOrEmpty(writable))
            {
                m_IsValid = false;
                return;
            }

            Int32 Updateable;

            // A value that is not an integer also rejects the cell.
            if (!Int32.TryParse(writable, out Updateable))
            {
                m_IsValid = false;
                return;
            }

            if (!CellProperties.UpdateableValues.Updatable(Updateable))
            {
                m_IsValid = false;
            }
        }
        /// <summary>
        /// Resetting here lets one handler be reused for several queries.
        /// </summary>
        public override void OnBegin()
        {
            m_IsValid = true;
        }
        /// <summary>
        /// Returning true for both asks for axis and cell callbacks to be delivered.
        /// </summary>
        public override System.Boolean ReadAxes
        {
            get { return true; }
        }
        public override System.Boolean ReadCellData
        {
            get { return true; }
        }
        public override void OnAxes(System.Int32 Axis, System.Int32 DimensionIndex, System.String UniqueName,
                                    System.String Caption, System.String LevelName, System.Int32 LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            CheckMember(DisplayInfo);
        }

        /// <summary>
        /// All three cell overloads run the same check, whatever kind of value the cell holds,
        /// including errors.
        /// </summary>
        public override void OnCell(System.Int32 CellIndex, System.Nullable<System.Double> Value, System.String FormatString, OrderedDictionary<string, string> Properties)
        {
            CheckCell(Properties);
        }

        public override void OnCell(System.Int32 CellIndex, System.String Text, OrderedDictionary<string, string> Properties)
        {
            CheckCell(Properties);
        }

        public override void OnCell(System.Int32 CellIndex, long ErrorNumber,
                                    System.String ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            CheckCell(Properties);
        }
    }
}
