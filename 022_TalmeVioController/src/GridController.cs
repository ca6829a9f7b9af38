/*
 * Declares the grid controller contract, which converts a published grid for insert, restores a
 * grid after loading and signals added connections, plus a refresh-kind enum.
 */
using System;
using Model = TalmeVio.Model;
using Data = TalmeVio.Data;
using Source = TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Controller
{
    public enum SqlAreaRefreshType
    {
        None,
        Rerun,
        Redraw
    }

    public interface IGridController
    {

        Model.PublishedFiles.PublishedGrid ConvertFavouriteForInsert(Model.PublishedFiles.PublishedGrid oFav);

        void RestoreGridAfterLoading(Model.Grid newgrid, Model.Grid existinggrid);

        event EventHandler<EventArgs<Data.Connection>> ConnectionAdded;

    }

}
