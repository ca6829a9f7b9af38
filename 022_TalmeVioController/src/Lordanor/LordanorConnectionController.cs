/*
 * Moves a workbook's Lordanor-derived connections to a new tenant and builds Analysis Services
 * database names from tenant and model. Tag connections become plain Lordanor connections, and
 * member and hierarchy names in each report are rewritten through a tag accessor. Lordanor
 * connections take the tenant as their database. Analysis Services connections that record a
 * Lordanor origin get a new server from the data engine. Lordanor and converted connections
 * already on the new tenant are left alone.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.Lordanor.TagAccessor;
using TalmeVio.Data.ReportDefinition;
using Model = TalmeVio.Model;

namespace TalmeVio.Controller.Lordanor
{
    /// <summary>
    /// Moves a workbook's Lordanor connections to another tenant and derives Analysis Services names
    /// from them.
    /// </summary>
    public class LordanorConnectionController
    {
        private DataEngine _de;
        private Model.Workbook _book;

        public LordanorConnectionController(DataEngine de, Model.Workbook book)
        {
            _de = de;
            _book = book;
        }

        public string GetAzureSsasDatabaseName(Connection conn)
        {
            if (conn.Type != ConnectionType.Lordanor)
                throw new InvalidOperationException("Not a Lordanor connection");

            return GetAzureSsasDatabaseName(conn.Database.Value, conn.Cube.Value);
        }

        /// <summary>
        /// Spaces in either part become underscores: tenant "My Tenant" and model "Sales" give
        /// "My_Tenant_Sales".
        /// </summary>
        public string GetAzureSsasDatabaseName(string tenant, string model)
        {
            // Hack, the display name is mapped through to AS catalog names
            return (tenant + "_" + model).Replace(' ', '_');
        }

        public void UpdateTenant(string newTenant)
        {
            foreach (Connection conn in _book.Connections)
                UpdateTenant(newTenant, conn);
        }

        public void UpdateTenant(string newTenant, Connection conn)
        {
            bool ShouldUpdateTenant(string oldTenant) => newTenant != oldTenant;

            // Tag connections are turned into Lordanor connections here. The Lordanor branch below
            // then sees a tenant that is already equal and leaves it.
            if (conn.Type == ConnectionType.LordanorTag)
                RemapLordanorTagConnection(newTenant, conn);

            // For a Lordanor connection the database field holds the tenant, which is why the
            // check compares against Database.Value.
            if (conn.Type == ConnectionType.Lordanor &&
                ShouldUpdateTenant(conn.Database.Value))
            {
                conn.Database = new StringVariable(newTenant);
            }
            else if (conn.Type.IsAnalysisServices() &&
                     conn.Properties.TryGetValue("XL3_FROM_LORDANOR_TENANT", out string oldTenant) &&
                     ShouldUpdateTenant(oldTenant))
            {
                // Is from Lordanor but has already been converted to an Analysis Services connection
                // so the new server name has to be looked up again.
                string lordanorWebApiUrl = conn.Properties["XL3_FROM_LORDANOR_WEB_API_URL"];
                string lordanorModel = conn.Properties["XL3_FROM_LORDANOR_MODEL"];

                Connection lordanorConn = new Connection(ConnectionType.Lordanor, lordanorWebApiUrl, newTenant, lordanorModel);
                // A temporary Lordanor connection with the stored web API URL, the new tenant and
                // the stored model supplies the SSAS_CS catalog property as the new server. It
                // also supplies the new database name.
                string newServer = _de.GetCatalogProps(lordanorConn)["SSAS_CS"];
                string newDatabase = GetAzureSsasDatabaseName(lordanorConn);

                conn.Server = new StringVariable(newServer);
                conn.Database = new StringVariable(newDatabase);
                // Storing the new tenant makes a repeat call with the same tenant skip this
                // branch.
                conn.Properties["XL3_FROM_LORDANOR_TENANT"] = newTenant;
            }
        }

        private void RemapLordanorTagConnection(string newTenant, Connection conn)
        {
            // The tenant is set before the copy, so the copy keeps the LordanorTag type but
            // carries the new tenant. The type change after the copy reaches only the live
            // connection.
            conn.Database = new StringVariable(newTenant);

            Connection fakeConn = new Connection();

            // first copy current values
            fakeConn.CopyFrom(conn);

            // set type to lordanor
            conn.Type = ConnectionType.Lordanor;

            foreach (Report rep in _book.ReportObjects)
            {
                // Each report is walked with an accessor taken from the tag copy, rewriting its
                // member selections and dimensions.
                LordanorTagIterator iter = new LordanorTagIterator(_de, rep, fakeConn);

                iter.FindObjects(ReportObjectIterator.ObjectTypes.SelectionItem | ReportObjectIterator.ObjectTypes.Dimension, true);
            }
        }

        /// <summary>
        /// Walks one report and replaces tag-based unique names with those the tag accessor
        /// resolves against the report's connection.
        /// </summary>
        class LordanorTagIterator : ReportObjectIterator
        {
            private TagDataAccessor _tagAccessor;

            public LordanorTagIterator(DataEngine de, Report rep, Connection tagConn) : base(rep)
            {
                _tagAccessor = de.GetAccessor(tagConn) as TagDataAccessor;
            }

            protected override void OnMemberSelection(MemberSelection sel)
            {
                // Only Member items are resolved, using the unique name of the selection's
                // dimension. Other items go to the base handling unchanged.
                if (sel.Item is Member m)
                {
                    m.UniqueName = _tagAccessor.ResolveMember(_report.Connection, sel.Item.MemberSelection.MemberSelections.Dimension.UniqueName, m.UniqueName);
                }

                base.OnMemberSelection(sel);
            }

            protected override void OnDimension(Dimension dim)
            {
                dim.UniqueName = _tagAccessor.ResolveHierarchy(_report.Connection, dim.UniqueName);

                base.OnDimension(dim);
                // After the dimension itself, its member sets are passed to the base class's
                // selection-item walk.
                OnMemberSets(dim.MemberSets);
            }

            private void OnMemberSets(MemberSetCollection sets)
            {
                base.GetSelectionItems(sets);
            }
        }
    }
}
