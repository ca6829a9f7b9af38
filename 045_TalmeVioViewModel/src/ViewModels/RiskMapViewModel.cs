/*
 * Edits a RiskMap. Sixteen boundary cells are kept as a flat list, with starting levels of 0, 1 or
 * 2 fixed in the constructor rather than read from the map. AcceptEdit writes the cells into the
 * map's two-dimensional Boundries array, stores the data source range and asks the map to
 * recalculate. Reverse swaps levels 0 and 2 across all cells.
 */
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Model.Charting;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace TalmeVio.ViewModel.ViewModels
{
    public class RiskMapViewModel : SerialisableObjectViewModelBase
    {
        private RiskMap _map;

        public RiskMapViewModel(ApplicationContext ctx, RiskMap map)
            : base(ctx)
        {
            EditingObject = _map = map;

            // The order matters: AcceptEdit reads these sixteen cells four at a time into
            // successive columns of the map's array.
            Boundries = new ObservableCollection<RiskMapBoundry>();
            Boundries.Add(new RiskMapBoundry(ctx, 1));
            Boundries.Add(new RiskMapBoundry(ctx, 1));
            Boundries.Add(new RiskMapBoundry(ctx, 0));
            Boundries.Add(new RiskMapBoundry(ctx, 0));
            Boundries.Add(new RiskMapBoundry(ctx, 2));
            Boundries.Add(new RiskMapBoundry(ctx, 1));
            Boundries.Add(new RiskMapBoundry(ctx, 1));
            Boundries.Add(new RiskMapBoundry(ctx, 0));
            Boundries.Add(new RiskMapBoundry(ctx, 2));
            Boundries.Add(new RiskMapBoundry(ctx, 2));
            Boundries.Add(new RiskMapBoundry(ctx, 1));
            Boundries.Add(new RiskMapBoundry(ctx, 1));
            Boundries.Add(new RiskMapBoundry(ctx, 2));
            Boundries.Add(new RiskMapBoundry(ctx, 2));
            Boundries.Add(new RiskMapBoundry(ctx, 2));
            Boundries.Add(new RiskMapBoundry(ctx, 1));

            Reverse = new RelayCommand(_ => OnReverse());

            DataSource = new RangeViewModel(ctx, false);
        }

        /// <summary>
        /// Cell n goes to [n % 4, n / 4]. Cell 4 lands at [0,1], and cell 15 lands at [3,3].
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();
            _map.DataSource = DataSource.Range;
            int i = 0, j = 0;
            foreach (var b in Boundries)
            {
                _map.Boundries[i++, j] = b.RiskLevel;
                if (i == 4)
                {
                    i = 0; ++j;
                }
            }

            // Runs only after every cell and the data source are written, so the recalculation
            // sees the complete grid.
            _map.CalculateBoundries();
        }

        /// <summary>
        /// Level 1 is left unchanged. Levels 0, 1, 2 become 2, 1, 0.
        /// </summary>
        private void OnReverse()
        {
            foreach (RiskMapBoundry boundry in Boundries)
            {
                switch (boundry.RiskLevel)
                {
                    case 0:
                        boundry.RiskLevel = 2;
                        break;
                    case 2:
                        boundry.RiskLevel = 0;
                        break;
                }
            }
        }

        public ICommand Reverse { get; set; }

        public ObservableCollection<RiskMapBoundry> Boundries { get; set; }

        public RangeViewModel DataSource { get; set; }
    }
}
