/*
 * Saves a table as a favourite or sends it to publishing. AddFavorite asks for a name, with a web
 * option when allowed. OK stores the favourite in user settings, replacing an existing one after
 * confirmation. Retry opens the publish form instead. Both paths build the object with
 * CreatePublishedTableFile. It clones the table with the set's data engine and workbook, updates
 * the query connection, attaches that connection's session calculations, and stamps the name, time
 * and Windows user. WorkbookSet must be set before AddFavorite is used.
 */
using System.Security.Principal;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
    /// <summary>
    /// Toolstrip for Table Control
    /// </summary>
    public class TableToolStrip : BaseToolStrip
    {
        /// <summary>
        /// Supplies the workbook, data engine and user settings for every operation here; it is
        /// assigned from outside this class.
        /// </summary>
        internal WorkbookSet WorkbookSet { get;set;}

        /// <summary>
        /// Creates an TalmeVio Published File object from a grid in memory
        /// </summary>
        PublishedTable CreatePublishedTableFile(TalmeVio.Model.Table oTbl, string strName)
        {
            PublishedTable oPubTable = new PublishedTable();

            TalmeVio.Excel.Model.Workbook book = WorkbookSet.GetWorkbook();

            oPubTable.Table = oTbl.Clone(WorkbookSet.DataEngine, book);

            // Runs before Connection is read below, so the calculations lookup uses the connection
            // as updated.
            book.UpdateConnection(oPubTable.Table.Query);

            // Without a connection, Calculations keeps whatever PublishedTable starts with.
            if (oPubTable.Table.Query.Connection != null)
            {
                oPubTable.Calculations = WorkbookSet.GetWorkbook().SessionCalculations[oPubTable.Table.Query.Connection];
            }

            oPubTable.PublicationInfo = new PublishInfo();
            oPubTable.PublicationInfo.Name = strName;
            // Local time and the current Windows account name record who published and when.
            oPubTable.PublicationInfo.DatePublished = System.DateTime.Now;
            oPubTable.PublicationInfo.PublishedBy = WindowsIdentity.GetCurrent().Name;

            return oPubTable;
        }

        /// <summary>
        /// Opens a form to set the name for the query and creates a favourite
        /// </summary>
        /// <param name="tbl">Table to save</param>
        /// <param name="allowweb">True if saving to the server is allowed</param>
        internal void AddFavorite(TalmeVio.Model.Table tbl, bool allowweb)
        {
            DialogResult result;
            string favName;

            if (allowweb)
            {
                using (PromptTextWithWebOption frmPrompt = new PromptTextWithWebOption(TextResources.GetString("AddFavoriteReport")))
                {
                    result = frmPrompt.ShowDialog();
                    // The name is read after ShowDialog returns and before the using block
                    // disposes the form.
                    favName = frmPrompt.Result;
                }
            }
            else
            {
                using (PromptText frmPrompt = new PromptText(TextResources.GetString("AddFavoriteReport")))
                {
                    result = frmPrompt.ShowDialog();
                    favName = frmPrompt.Result;
                }
            }

            switch (result)
            {
                case DialogResult.OK:
                {
                    // A null or empty name saves nothing and shows no message.
                    if (!string.IsNullOrEmpty(favName))
                    {
                        PublishedTable pubtbl = CreatePublishedTableFile(tbl, favName);

                        // Cancel keeps the old favourite untouched. OK deletes it by query and
                        // name, then adds the new one.
                        if (WorkbookSet.UserSettings.FavouriteExists(pubtbl))
                        {
                            if (MessageBox.Show(TextResources.GetString("publishGridOverwrite"), TextResources.GetString("TalmeVio"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                            {
                                return;
                            }
                            WorkbookSet.UserSettings.DeleteFavourite(pubtbl.Table.Query, pubtbl.PublicationInfo.Name);
                        }
                        
                        WorkbookSet.UserSettings.AddFavourite(pubtbl);

                    }
                }
                break;

                case DialogResult.Retry:
                {
                    // Any result other than OK or Retry does nothing. Retry passes the named table
                    // to the publish form, shown modally and disposed on close.
                    using (PublishFile frmPublish = new PublishFile(WorkbookSet, CreatePublishedTableFile(tbl, favName)))
                    {
                        frmPublish.ShowDialog();
                    }
                }
                break;
            }

        }
    }

}
