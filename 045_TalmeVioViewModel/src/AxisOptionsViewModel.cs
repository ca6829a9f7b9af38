/*
 * Presents the options of one report axis for binding, reading and writing each value through the
 * base class's GetValue and SetValue and raising extra change notifications where one property is
 * derived from another. FeedHierarchyResults is a yes/no view over SetCombinationMode, and
 * HasMaximumSize is a yes/no view over the nullable MaximumSize value, so each pair stays in step
 * through shared storage.
 */
using System;
using TalmeVio.Core;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// View Model for axis options
    /// </summary>
    public class AxisOptionsViewModel : TalmeVio.ViewModel.BaseClasses.ObjectPropertiesBaseViewModel
    {

        //-----------------------------------------------------------------------
        // Constructor

        public AxisOptionsViewModel(ApplicationContext ctx, Axis axis) : base(ctx, axis)
        {

        }

        //-----------------------------------------------------------------------
        // Properties

        /// <summary>
        /// Cast to Axis
        /// </summary>
        private Axis Axis { get { return (Axis)_instance; } }

        /// <summary>
        /// True if the set combination mode is FeedHierarchyResults
        /// </summary>
        public bool FeedHierarchyResults
        {
            // Reads true only for the Cross mode, so any other stored mode shows as false; writing
            // false always stores Standalone.
            get { return SetCombinationMode == AxisSetCombinationModes.Cross; }
            set { SetCombinationMode = value ? AxisSetCombinationModes.Cross : AxisSetCombinationModes.Standalone; }
        }


        public AxisSetCombinationModes SetCombinationMode {
            get { return this.GetValue<AxisSetCombinationModes>(); }
            set
            {
                // The derived flag is announced only when SetValue reports the mode was stored, so
                // its binding refreshes with the mode.
                if (SetValue(value))
                {
                    OnPropertyChanged("FeedHierarchyResults");
                }
            }
        }

        public bool NonEmpty
        {
            get { return this.GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool ForceNonEmptyCrossjoin
        {
            get { return this.GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool CrossjoinOuterDimensionsFirst {
            get { return this.GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool ExcludeCalcMembers
        {
            get { return this.GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// True if the Maximum Result Size option is available.
        /// For SQL Server it is valid on Row axis only
        /// </summary>
        public bool CanHaveMaximumSize
        {
            get
            {
                var report = Axis.Closest<Report>();
                // A missing report or connection makes the null-conditional chain yield null,
                // which is not AnalysisServices, so the result is false; otherwise both the
                // connection type and the Rows axis must match.
                return report?.Connection?.Type == Data.ConnectionType.AnalysisServices && Axis.ID == Axes.Rows;
            }
        }

        public bool HasMaximumSize
        {
            get { return this.GetValue<int?>("MaximumSize").HasValue; }
            set
            {
                // Turning the option on stores a starting limit of 1000, and turning it off stores
                // null, which clears the limit.
                SetValue(value ? 1000 : (int?)null, "MaximumSize");
                OnPropertyChanged("HasMaximumSize");
                OnPropertyChanged("MaximumSize");
            }
        }

        public int MaximumSize
        {
            // An unset (null) limit reads as 0.
            get { return this.GetValue<int?>() ?? 0; }
            set
            {
                // Any assigned number, even 0, is stored as non-null, so HasMaximumSize reads true
                // afterwards.
                SetValue((int?)value);
                OnPropertyChanged("MaximumSize");
            }
        }

    }
}
