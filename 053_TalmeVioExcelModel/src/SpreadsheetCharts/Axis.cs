/*
 * Adapts an Excel chart axis to the model's abstract Axis by passing scale, tick-unit and crossing
 * settings straight to the interop object. Each numeric setting has a matching IsAuto flag for
 * Excel's automatic choice. The crossing mode is translated between the model's CrossesTypes and
 * Excel's XlAxisCrosses by two private Convert overloads, chosen by argument type.
 */
using Excel_Axis = Microsoft.Office.Interop.Excel.Axis;

namespace TalmeVio.Excel.Model.SpreadsheetCharts
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class Axis : Model.SpreadsheetCharts.Axis
    {
        private Excel_Axis _axis;

        public Axis(Excel_Axis axis)
        {
            _axis = axis;
        }

        #region IAxis Members

        /// <summary>
        /// Spacing between major tick marks in axis value units, e.g. 10 on a 0 to 50 axis gives
        /// marks at 0, 10, 20, 30, 40 and 50.
        /// </summary>
        public override double MajorUnit
        {
            get
            {
                return _axis.MajorUnit;
            }
            set
            {
                _axis.MajorUnit = value;
            }
        }

        /// <summary>
        /// Each IsAuto flag reports whether Excel picks the matching value itself instead of using
        /// the stored number.
        /// </summary>
        public override bool MajorUnitIsAuto
        {
            get
            {
                return _axis.MajorUnitIsAuto;
            }
            set
            {
                _axis.MajorUnitIsAuto = value;
            }
        }

        /// <summary>
        /// MaximumScale and MinimumScale bound the plotted range, e.g. 0 and 100 limit the axis to
        /// that interval.
        /// </summary>
        public override double MaximumScale
        {
            get
            {
                return _axis.MaximumScale;
            }
            set
            {
                _axis.MaximumScale = value;
            }
        }

        public override bool MaximumScaleIsAuto
        {
            get
            {
                return _axis.MaximumScaleIsAuto;
            }
            set
            {
                _axis.MaximumScaleIsAuto = value;
            }
        }

        public override double MinimumScale
        {
            get
            {
                return _axis.MinimumScale;
            }
            set
            {
                _axis.MinimumScale = value;
            }
        }

        public override bool MinimumScaleIsAuto
        {
            get
            {
                return _axis.MinimumScaleIsAuto;
            }
            set
            {
                _axis.MinimumScaleIsAuto = value;
            }
        }

        public override double MinorUnit
        {
            get
            {
                return _axis.MinorUnit;
            }
            set
            {
                _axis.MinorUnit = value;
            }
        }

        public override bool MinorUnitIsAuto
        {
            get
            {
                return _axis.MinorUnitIsAuto;
            }
            set
            {
                _axis.MinorUnitIsAuto = value;
            }
        }

        /// <summary>
        /// Both the read and the write go through Convert, so any Excel value outside the four
        /// known modes reads back as Automatic.
        /// </summary>
        public override CrossesTypes Crosses
        {
            get
            {
                return Convert(_axis.Crosses);
            }
            set
            {
                _axis.Crosses = Convert(value);
            }
        }

        /// <summary>
        /// The value on this axis at which the other axis crosses it, which applies when Crosses is
        /// Custom.
        /// </summary>
        public override double CrossesAt
        {
            get
            {
                return _axis.CrossesAt;
            }
            set
            {
                _axis.CrossesAt = value;
            }
        }

        #endregion

        /// <summary>
        /// Maps the model mode to Excel's; Automatic and any unlisted value both give
        /// xlAxisCrossesAutomatic.
        /// </summary>
        private Excel.XlAxisCrosses Convert(CrossesTypes crosses)
        {
            switch(crosses)
            {
                case CrossesTypes.Maximum:
                    return Excel.XlAxisCrosses.xlAxisCrossesMaximum;
                case CrossesTypes.Minimum:
                    return Excel.XlAxisCrosses.xlAxisCrossesMinimum;
                case CrossesTypes.Custom:
                    return Excel.XlAxisCrosses.xlAxisCrossesCustom;
                case CrossesTypes.Automatic:
                default:
                    return Excel.XlAxisCrosses.xlAxisCrossesAutomatic;
            }
        }

        /// <summary>
        /// Inverse of the other overload, e.g. xlAxisCrossesMinimum gives Minimum; unknown Excel
        /// values fall back to Automatic, so the four listed modes survive a round trip unchanged.
        /// </summary>
        private CrossesTypes Convert(Excel.XlAxisCrosses crosses)
        {
            switch(crosses)
            {
                case Excel.XlAxisCrosses.xlAxisCrossesMaximum:
                    return CrossesTypes.Maximum;
                case Excel.XlAxisCrosses.xlAxisCrossesMinimum:
                    return CrossesTypes.Minimum;
                case Excel.XlAxisCrosses.xlAxisCrossesCustom:
                    return CrossesTypes.Custom;
                case Excel.XlAxisCrosses.xlAxisCrossesAutomatic:
                default:
                    return CrossesTypes.Automatic;
            }
        }
    }
}
