/*
 * Turns spreadsheet links and book connections into plain dictionaries and expando objects shaped
 * for client script. WriteLinkJS describes one cell's link action. GetConnectionStrings builds one
 * entry per book connection, pairing its serialised form with flags from the data engine and the
 * book's breakout definitions.
 */
using System.Collections.Generic;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Site;
using System.Drawing;
using System.Xml.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using System.Linq;
using System.Web.Configuration;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Core;
using System.Dynamic;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Core;
using System.Resources;
using TalmeVio.Resources;
using TalmeVio.Repository;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public partial class ScriptSerialiser : ScriptSerialiserBase
    {
        private object WriteLinkJS(Point cell, Link link)
        {
            // A confirmation message takes precedence over the link type, so an edit-value link
            // that also carries a message yields only the message payload.
            if (!link.ConfirmMessage.IsNullOrEmpty())
            {
                return new Dictionary<string, object>
                        {
                            { "x", cell.X },
                            { "y", cell.Y },
                            { "message", link.ConfirmMessage }
                        };
            }
            else if (link.LinkType == LinkType.AddWebDisplayEditValue)
            {
                // The active web sheet's current cell value becomes the old value. The first of
                // the link's values becomes the new one, or null when Values is null or empty.
                var oldVal = Book.ActiveWebSheet.Cells[cell].Value;
                var newVal = link.Values?.FirstOrDefault();

                return new Dictionary<string, object>
                {
                    { "x", cell.X },
                    { "y", cell.Y },
                    { "oldVal", oldVal },
                    { "newVal", newVal }
                };
            }
            // Links with neither a message nor the edit-value type produce null.
            return null;
        }

        public object GetConnectionStrings()
        {
            var connectionStr = new List<dynamic>();
            foreach(var connection in Book.Connections)
            {
                dynamic connObj = new ExpandoObject();
                connObj.props = new ExpandoObject();
                connObj.props.Id = connection.Id;
                connObj.SerialisedConnStr = connection.Serialise();
                connObj.props.DrillthroughEnabled = IsDrillthroughEnabled(connection);
                connObj.props.CanWritebackText = DatabaseCapabilities.Enabled(DataEngine, connection, DatabaseCapabilities.Capabilities.Writeback);
                connObj.props.IsQuickBreakoutDefined = Book.FormulaBreakoutDefinitions.ContainsKey(connection);
                connectionStr.Add(connObj);
            }

            return connectionStr;
        }
    }
}
