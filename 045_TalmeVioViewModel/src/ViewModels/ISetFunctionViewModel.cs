/*
 * Contract for a view model wrapping a set combinator, exposing its identity, combination mode and
 * flags for its place among siblings, with delete, edit and drop hooks and children synced with
 * set functions.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels
{
    public interface ISetFunctionViewModel
    {
        string Name { get; }
        string Caption { get; }
        ISetCombinator Model { get; }
        Guid Guid { get; }
        SetFunctionCombinationModes CombinationMode { get; set; }
        bool IsOnlyChild { get; }
        bool CanCombine { get; }
        bool IsLastItem { get; }
        bool IsFirstItem { get; }

        void OnDelete();
        void AfterEdit();
        /// <summary>
        /// Receives the dropped object and which of the nine edge or corner positions it landed on.
        /// </summary>
        void OnDroppedOn(object o, EdgeDropLocationType location);

        IEnumerable<SetFunctionViewModel> AllChildren { get; }
        SyncedObservableCollection<SetFunction, SetFunctionViewModel> Children { get; }
    }
}
