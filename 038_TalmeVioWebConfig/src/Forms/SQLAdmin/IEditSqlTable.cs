/*
 * Contract for a table editor that tracks, saves or discards edits and signals them.
 */
using System;

namespace TalmeVio.Web.Config.Forms.SQLAdmin
{
    public interface IEditSqlTable
    {
        bool HasChanges();

        void SaveChanges();

        void CancelChanges();

        string GetTableName();

        event EventHandler DataEdited;

        void AppActivated();
    }
}
