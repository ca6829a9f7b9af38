using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using static TalmeVio.Data.AnalysisServices.SpreadInstruction;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Edits a spread instruction for writing a value back to a cell of a cube: the spreading
    /// method, its value(s) and, when the cell lies in a grid (a cellset context), the direction to
    /// spread along the grid.
    /// </summary>
    public class WritebackSpreadViewModel : ViewModelBase
    {
        private SpreadingMethods _method = SpreadingMethods.ProportionalSpread;
        private SpreadingDirections _direction = SpreadingDirections.None;
        private double _value, _value2;
        private string _referenceCube;
        private bool _refreshNumbersOnly = true;

        public WritebackSpreadViewModel(ApplicationContext ctx, Connection conn, IEnumerable<string> slice, bool hasCellsetContext) : base(ctx)
        {
            Connection = conn;
            Slice = slice?.ToList() ?? new List<string>();
            HasCellsetContext = hasCellsetContext;
            Methods = System.Enum.GetValues(typeof(SpreadingMethods)).Cast<SpreadingMethods>().ToList();
        }

        public Connection Connection { get; private set; }

        /// <summary>
        /// The members of the cell written to.
        /// </summary>
        public List<string> Slice { get; private set; }

        /// <summary>
        /// True when the cell lies in a grid, so a direction may be given.
        /// </summary>
        public bool HasCellsetContext { get; private set; }

        public List<SpreadingMethods> Methods { get; private set; }

        public SpreadingMethods Method
        {
            get { return _method; }
            set { if (_method != value) { _method = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsRelative)); OnPropertyChanged(nameof(HasValue)); } }
        }

        public SpreadingDirections Direction
        {
            get { return _direction; }
            set { if (_direction != value) { _direction = value; OnPropertyChanged(); } }
        }

        public double Value
        {
            get { return _value; }
            set { if (_value != value) { _value = value; OnPropertyChanged(); } }
        }

        public double Value2
        {
            get { return _value2; }
            set { if (_value2 != value) { _value2 = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Relative methods spread in proportion to the same cell of a reference cube.
        /// </summary>
        public bool IsRelative => Method == SpreadingMethods.RelativeProportionalSpread || Method == SpreadingMethods.RelativePercentAdjustment;

        /// <summary>
        /// Clearing and holds take no value.
        /// </summary>
        public bool HasValue => Method != SpreadingMethods.Clear && !Method.IsHold();

        public string ReferenceCube
        {
            get { return _referenceCube; }
            set { if (_referenceCube != value) { _referenceCube = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// After writing, only the numbers are refreshed rather than the whole workbook.
        /// </summary>
        public bool RefreshNumbersOnly
        {
            get { return _refreshNumbersOnly; }
            set { if (_refreshNumbersOnly != value) { _refreshNumbersOnly = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// The instruction as edited.
        /// </summary>
        public SpreadInstruction Spread => new SpreadInstruction {
            Method = Method,
            Direction = HasCellsetContext ? Direction : SpreadingDirections.None,
            Value = Value,
            Value2 = Value2,
            Relative = IsRelative,
            ReferenceCube = IsRelative ? ReferenceCube : null
        };
    }
}
