/*
 * List item holding a risk level and a colour derived from it, raising change events for both when
 * the level changes.
 */
using System.ComponentModel;
using System.Drawing;

namespace TalmeVio.ViewModel.ViewModels
{
    public class RiskMapBoundry : ListItemViewModelBase, INotifyPropertyChanged
    {
        private int _riskLevel;

        public RiskMapBoundry(ApplicationContext ctx, int riskLevel)
            : base(ctx, null, null)
        {
            RiskLevel = riskLevel;
        }

        public int RiskLevel
        {
            get { return _riskLevel; }
            set
            {
                if (RiskLevel != value)
                {
                    _riskLevel = value;
                    OnPropertyChanged("RiskLevel");
                    // Colour derives from the level, so both are raised together.
                    OnPropertyChanged("Colour");
                }
            }
        }

        public Color Colour
        {
            get 
            {
                // Levels 0, 1 and 2 map to red, yellow and green. Any other value, such as -1 or
                // 3, gives Transparent.
                switch (_riskLevel)
                {
                    case 0: return Color.Red;
                    case 1: return Color.Yellow;
                    case 2: return Color.Green;
                    default: return Color.Transparent;
                }
            }
        }
    }
}
