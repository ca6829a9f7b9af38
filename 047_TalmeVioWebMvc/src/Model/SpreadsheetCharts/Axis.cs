/*
 * Exposes a SpreadsheetGear chart axis through the shared TalmeVio axis model. Each property reads
 * or writes the wrapped IAxis directly, so nothing is cached here and a change applies at once to
 * the workbook chart. Only Crosses needs translating, done by the two private Convert overloads,
 * which the compiler picks by argument type.
 */
using System;
using bc = SpreadsheetGear.Charts;
using TalmeVio.Model.SpreadsheetCharts;

namespace TalmeVio.Web.Mvc.Model.SpreadsheetCharts
{
    public class Axis : TalmeVio.Model.SpreadsheetCharts.Axis
    {
        private bc.IAxis _axis;
        /// <summary>
        /// The axis is stored without a null check; a null argument surfaces as a
        /// NullReferenceException on the first property access.
        /// </summary>
        public Axis(bc.IAxis axis)
        {
            _axis = axis;
        }

        /// <summary>
        /// Same pass-through pattern as every property below except Crosses: no conversion, range
        /// check or rounding.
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
        /// Reading and writing go through Convert in opposite directions; for example, setting
        /// Maximum stores bc.AxisCrosses.Maximum, and reading it back yields Maximum again.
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

        /// <summary>
        /// Maps Custom, Maximum and Minimum by name; everything else, including Automatic and any
        /// value outside the enum, becomes Automatic.
        /// </summary>
        private SpreadsheetGear.Charts.AxisCrosses Convert(TalmeVio.Model.SpreadsheetCharts.Axis.CrossesTypes crosses)
        {
            switch (crosses)
            {
                case CrossesTypes.Custom:
                    return bc.AxisCrosses.Custom;
                case CrossesTypes.Maximum:
                    return bc.AxisCrosses.Maximum;
                case CrossesTypes.Minimum:
                    return bc.AxisCrosses.Minimum;
                default:
                    return bc.AxisCrosses.Automatic;
            }
        }

        /// <summary>
        /// Reverse of the overload above with the same fallback: any SpreadsheetGear value not
        /// listed, Automatic included, reads as CrossesTypes.Automatic, so a read never fails.
        /// </summary>
        private CrossesTypes Convert(SpreadsheetGear.Charts.AxisCrosses crosses)
        {
            switch (crosses)
            {
                case SpreadsheetGear.Charts.AxisCrosses.Custom:
                    return CrossesTypes.Custom;
                case SpreadsheetGear.Charts.AxisCrosses.Maximum:
                    return CrossesTypes.Maximum;
                case SpreadsheetGear.Charts.AxisCrosses.Minimum:
                    return CrossesTypes.Minimum;
                default:
                    return CrossesTypes.Automatic;
            }
        }
    }
}
