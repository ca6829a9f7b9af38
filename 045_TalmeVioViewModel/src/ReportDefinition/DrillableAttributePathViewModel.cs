/*
 * Wraps a DrillableAttributePath for editing, exposing its attributes as view models in a
 * collection kept in step with the path's own list: a factory builds each view model and its
 * Attribute maps back to the model. It also tracks one selected attribute.
 */
using System.IO;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class DrillableAttributePathViewModel
        : ViewModelBase
    {
        public DrillableAttributePath Path { get; private set; }

        public SyncedSerialisableObservableCollection<DrillableAttribute, DrillableAttributeViewModel> Attributes { get; private set; }

        public DrillableAttributePathViewModel(ApplicationContext ctx, DrillableAttributePath path)
            : base(ctx)
        {
            Path = path;
            Attributes = new SyncedSerialisableObservableCollection<DrillableAttribute, DrillableAttributeViewModel>(
                Path.Attributes,
                attr => new DrillableAttributeViewModel(Context, attr),
                attrVm => attrVm.Attribute);
        }

#region SelectedAttribute
        private DrillableAttributeViewModel _selectedAttribute;

        public DrillableAttributeViewModel SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                if (value == SelectedAttribute)
                    return;

                _selectedAttribute = value;

                OnPropertyChanged(nameof(SelectedAttribute));
            }
        }

        #endregion  // SelectedAttribute

        /// <summary>
        /// Recomputed from the path on each read and never announced as changed. Example:
        /// attributes with unique names A and B give "Path length: 2, (A,B)".
        /// </summary>
        public string Caption => $"Path length: {Path.Attributes.Count}, ({StringExtensions.Join(Path.Attributes.Select(a => a.UniqueName), ",")})";

    }
}
