using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Data.PivotDefinition;
#if maui
using Drag = TalmeVio.ViewModel.PivotDefinition.DragDropParams;
#else
using Drag = System.Windows.DragEventArgs;
#endif

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class DimensionViewModel: SerialisableObjectViewModelBase
    {
        public DimensionViewModel()
        :base()
        {
        }

        public DimensionViewModel(ApplicationContext ctx, CubeViewModel cub, Dimension dim)
        :base(ctx)
        {
            Cube = cub;
            Dimension = dim;

            DeleteDimension = new RelayCommand(_ => Cube.DeleteDimension(this));
        }

        public ICommand DeleteDimension { get; private set; }

        public CubeViewModel Cube { get; private set; }

        internal DatabaseViewModel? Database{ get { return Cube.Database; } }

        Dimension? _dim;
        public Dimension? Dimension { get { return _dim; } set { if (Dimension != value) { _dim = value; EditingObject = Dimension; OnPropertyChanged(null); } } }

        public string? UniqueName { get { return Dimension?.UniqueName; } set { if (Dimension != null && UniqueName != value) { Dimension.UniqueName = value; OnPropertyChanged("UniqueName"); } } }
        public string? Caption { get { return Dimension?.Caption; } set { if (Dimension != null && Caption != value) { Dimension.Caption = value; OnPropertyChanged("Caption"); } } }
        public string? CaptionAndHierarchyCaption
        {
            get
            {
                // The caption of a dimension with a single hierarchy is the same as the caption of the single hierarchy
                return Caption;
            }

            set
            {
                if (Dimension != null && Caption != value)
                {
                    Caption = value;

                    // If there is a single hierarchy, update its caption to be the same
                    if (Hierarchies != null && Hierarchies.Any ())
                    {
                        // Grab the first and only hierarchy, and update the caption
                        var hierarchy = Hierarchies.FirstOrDefault ();
                        hierarchy.Caption = value;
                    }
                    OnPropertyChanged("CaptionAndHierarchyCaption");
                }
            }
        }

        ObservableCollectionEx<HierarchyViewModel>? _hiers;
        public ObservableCollectionEx<HierarchyViewModel>? Hierarchies { get { return _hiers; } set { if (Hierarchies != value) { _hiers = value; OnPropertyChanged("Hierarchies"); } } }

        HierarchyViewModel? _selectedHierarchy;
        public HierarchyViewModel? SelectedHierarchy { get { return _selectedHierarchy; } set { if (SelectedHierarchy != value) { _selectedHierarchy = value; OnPropertyChanged("SelectedHierarchy"); } } }
    }
}
