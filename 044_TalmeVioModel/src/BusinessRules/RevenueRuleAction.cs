/*
 * Applies revenue sign handling to business charts, keyed on the ExpectedRevenueSign parameter,
 * which is read on every call. Only the value "-" turns anything on: Swap then reports that paired
 * values trade places for four chart types, and the factories return nested calculators or
 * convertors that negate values. For any other value, null included, Swap is false and both
 * factories return null.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.BusinessRules {
    public class RevenueRuleAction : RuleActionBase, IValueRuleAction, ISwapPositiveNegativeRuleAction {
        public RevenueRuleAction() : base("revenueruleaction") {
        }

        public bool Swap(RuleManager ruleManager, Connection conn, BusinessChartPart.ChartTypes chartType) {
            var expectedSign = ruleManager.GetParameterValue(conn, "ExpectedRevenueSign") as string;
            // This is the reverse of the expense rule: swapping happens only when the sign is "-".
            if (expectedSign == "-") {
                switch (chartType) {
                    case BusinessChartPart.ChartTypes.WaterfallVariance:
                    case BusinessChartPart.ChartTypes.WaterfallCategoryComparison:
                    case BusinessChartPart.ChartTypes.ValueAndVarianceBar:
                    case BusinessChartPart.ChartTypes.ValueAndVarianceArrow:
                        // Only for two trend values (coming together as x,y pairs)
                        return true;
                }
            }
            return false;
        }

        #region IValueCalculatorFactory members
        IValueConvertor IValueCalculatorFactory.CreateConvertor(RuleManager ruleManager, Connection conn, BusinessChartPart.ChartTypes chartType, BusinessChartSeries.CalculationTypes calcType) {
            // The parameter is read anew on each call, so a change to it affects the next
            // convertor created.
            var expectedSign = ruleManager.GetParameterValue(conn, "ExpectedRevenueSign") as string;
            if (expectedSign != "-") {
                return null;
            }
            // WaterfallVariance gets a convertor whatever the calculation type; elsewhere only
            // Variance and VariancePercent do.
            if (chartType == BusinessChartPart.ChartTypes.WaterfallVariance) {
                // Only for waterfall default
                return new RevenueVarianceConvertor(expectedSign);
            }
            if (calcType == BusinessChartSeries.CalculationTypes.Variance || calcType == BusinessChartSeries.CalculationTypes.VariancePercent) {
                return new RevenueVarianceConvertor(expectedSign);
            }
            return null;
        }

        IValueCalculator IValueCalculatorFactory.CreateCalculator(RuleManager ruleManager, Connection conn, BusinessChartPart part, BusinessChartSeries series) {
            var expectedSign = ruleManager.GetParameterValue(conn, "ExpectedRevenueSign") as string;
            if (expectedSign != "-") {
                return null;
            }
            // Chart type wins over the series calculation; WaterfallVariance here uses the plain
            // VarianceCalculator, with no extra negation.
            switch (part.ChartType) {
                case BusinessChartPart.ChartTypes.Waterfall:
                case BusinessChartPart.ChartTypes.WaterfallCategoryComparison:
                    return new ValueCalculator(expectedSign);
                case BusinessChartPart.ChartTypes.WaterfallVariance:
                    return new VarianceCalculator(expectedSign);
            }
            switch (series.Calculation) {
                case BusinessChartSeries.CalculationTypes.Variance:
                    return new VarianceCalculator(expectedSign);
                case BusinessChartSeries.CalculationTypes.VariancePercent:
                    return new VariancePercentCalculator(expectedSign);
            }
            return null;
        }

        #endregion

        #region Calculators and Convertors
        abstract class RevenueCalculatorBase : IValueCalculator {
            /// <summary>
            /// The sign is captured when the factory runs, and the calculator keeps it for its
            /// lifetime.
            /// </summary>
            string _expectedSign;
            internal RevenueCalculatorBase(string expectedSign) {
                _expectedSign = expectedSign;
            }

            public abstract double? CalculateYValue(double?[] values, int pointIdx);

            protected double? GetSignedValue(double? d) {
                // The nested classes are private and built only after the "-" check, so in
                // practice this always negates.
                if (_expectedSign == "-") {
                    return -d;
                }
                return d;
            }
        }

        class ValueCalculator : RevenueCalculatorBase {
            internal ValueCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                return GetSignedValue(values[0]);
            }
        }

        class VarianceCalculator : RevenueCalculatorBase {
            internal VarianceCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                var val0 = GetSignedValue(values[0]);
                var val1 = GetSignedValue(values[1]);
                if (val0 == null && val1 == null) {
                    return null;
                }
                // Inputs are negated, subtracted, then negated again, so with both present the
                // result equals the raw difference: 100 and 80 become -100 and -80, giving -20,
                // then 20. A single null side counts as 0, and at least two values are needed.
                return GetSignedValue((val0 ?? 0) - (val1 ?? 0));
            }
        }

        class VariancePercentCalculator : RevenueCalculatorBase {
            internal VariancePercentCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                var val0 = GetSignedValue(values[0]);
                var val1 = GetSignedValue(values[1]);
                if (val0 == null && val1 == null) {
                    return null;
                }
                // A zero or missing base returns 0 rather than dividing. Example: 100 and 80 give
                // a flipped difference of 20 over |-100|, so 0.2.
                if ((val0 ?? 0) == 0) {
                    return 0;
                }
                return GetSignedValue((val0 ?? 0) - (val1 ?? 0)) / Math.Abs(val0.Value);
            }
        }

        abstract class RevenueConvertorBase : IValueConvertor {
            protected string _expectedSign;
            internal RevenueConvertorBase(string expectedSign) {
                _expectedSign = expectedSign;
            }

            public abstract double? ConvertYValue(double? value, int pointIdx);
        }

        class RevenueVarianceConvertor : RevenueConvertorBase {
            internal RevenueVarianceConvertor(string sign) : base(sign) {
            }

            protected double? GetSignedValue(double? d) {
                // Negates under "-", the only sign for which the factory creates this convertor.
                if (_expectedSign == "-") {
                    return -d;
                }
                return d;
            }

            public override double? ConvertYValue(double? value, int pointIdx) {
                return GetSignedValue(value);
            }
        }
        #endregion
    }
}
