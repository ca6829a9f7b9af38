/*
 * Applies expense sign handling to business charts, driven by the ExpectedExpenseSign parameter,
 * which is read from the rule manager on every call. Swap says whether paired values should trade
 * places for certain chart types. The two factory methods pick a nested calculator or convertor
 * from the chart type and the series calculation. The calculators share GetSignedValue in
 * ExpenseCalculatorBase, which signs the raw values before any variance is computed.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.BusinessRules {
    public class ExpenseRuleAction: RuleActionBase, IValueRuleAction, ISwapPositiveNegativeRuleAction {
        public ExpenseRuleAction() : base("expenseruleaction") {
        }

        public bool Swap(RuleManager ruleManager, Connection conn, BusinessChartPart.ChartTypes chartType) {
            // A missing or non-string parameter becomes null, which is not "-", so swapping still
            // applies to the listed chart types.
            var expectedSign = ruleManager.GetParameterValue(conn, "ExpectedExpenseSign") as string;
            if (expectedSign != "-") {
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
        IValueConvertor IValueCalculatorFactory.CreateConvertor(RuleManager ruleManager, Connection conn, BusinessChartPart.ChartTypes chartType, BusinessChartSeries.CalculationTypes calcType)
        {
            var expectedSign = ruleManager.GetParameterValue(conn, "ExpectedExpenseSign") as string;
            // WaterfallVariance gets a convertor whatever the calculation type; other charts get
            // one only for Variance or VariancePercent, and null otherwise.
            if (chartType == BusinessChartPart.ChartTypes.WaterfallVariance)
            {
                // Only for waterfall default
                return new ExpenseVarianceConvertor(expectedSign);
            }
            else if (calcType == BusinessChartSeries.CalculationTypes.Variance || calcType == BusinessChartSeries.CalculationTypes.VariancePercent)
            {
                return new ExpenseVarianceConvertor(expectedSign);
            }
            return null;
        }
     
        IValueCalculator IValueCalculatorFactory.CreateCalculator(RuleManager ruleManager, Connection conn, BusinessChartPart part, BusinessChartSeries series)
        {
            var expectedSign = ruleManager.GetParameterValue(conn, "ExpectedExpenseSign") as string;
            // Chart type is checked before the series calculation, so on the three waterfall types
            // the series setting is ignored.
            switch (part.ChartType)
            {
                case BusinessChartPart.ChartTypes.Waterfall:
                case BusinessChartPart.ChartTypes.WaterfallCategoryComparison:
                    return new ValueCalculator(expectedSign);
                case BusinessChartPart.ChartTypes.WaterfallVariance:
                    return new WaterfallVarianceCalculator(expectedSign);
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
        /// <summary>
        /// The sign is captured when the factory runs, so a calculator keeps using it even if the
        /// parameter changes later.
        /// </summary>
        abstract class ExpenseCalculatorBase : IValueCalculator {
            string _expectedSign;
            internal ExpenseCalculatorBase(string expectedSign) {
                _expectedSign = expectedSign;
            }

            public abstract double? CalculateYValue(double?[] values, int pointIdx);

            protected double? GetSignedValue(double? d) {
                // With "-" values pass through and with "+" they are negated. With any other
                // value, null included, positives are negated and the rest are kept, so the result
                // is never positive: 5 becomes -5, -3 stays -3, null stays null.
                switch (_expectedSign) {
                    case "-":
                        return d;
                    case "+":
                        return -d;
                    default: {
                            if (d > 0) {
                                return -d;
                            }
                            return d;

                        }
                }
            }
        }

        class ValueCalculator : ExpenseCalculatorBase {
            internal ValueCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                return GetSignedValue(values[0]);
            }
        }

        class VarianceCalculator : ExpenseCalculatorBase {
            internal VarianceCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                var val0 = GetSignedValue(values[0]);
                var val1 = GetSignedValue(values[1]);
                // Needs at least two values. A single null side is treated as 0, and only two
                // nulls give null. Example with "+": 100 and 80 become -100 and -80, giving -20.
                if (val0 == null && val1 == null) {
                    return null;
                }
                return (val0??0) - (val1??0);
            }
        }

        class VariancePercentCalculator : ExpenseCalculatorBase {
            internal VariancePercentCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                var val0 = GetSignedValue(values[0]);
                var val1 = GetSignedValue(values[1]);
                if (val0 == null && val1 == null) {
                    return null;
                }
                // A zero or missing base returns 0 instead of dividing. Example with "+": 50 and
                // 40 become -50 and -40, so (-50 + 40) / 50 = -0.2.
                if ((val0 ?? 0) == 0) {
                    return 0;
                }
                return ((val0??0) - (val1??0)) / Math.Abs(val0.Value);
            }
        }

        class WaterfallVarianceCalculator : VarianceCalculator {
            internal WaterfallVarianceCalculator(string sign) : base(sign) {
            }

            public override double? CalculateYValue(double?[] values, int pointIdx) {
                var res = base.CalculateYValue(values, pointIdx);
                if (res == null) {
                    return null;
                }
                // Flips the ordinary variance, so -20 becomes 20; null passes through.
                return -(res.Value);
            }
        }

        abstract class ExpenseConvertorBase : IValueConvertor {
            protected string _expectedSign;
            internal ExpenseConvertorBase(string expectedSign) {
                _expectedSign = expectedSign;
            }

            public abstract double? ConvertYValue(double? value, int pointIdx);
        }

        class ExpenseVarianceConvertor : ExpenseConvertorBase {
            internal ExpenseVarianceConvertor(string sign) : base(sign) {
            }

            protected double? GetSignedValue(double? d) {
                // Only "+" negates here; unlike the calculators, any other sign, null included,
                // leaves the value unchanged.
                if (_expectedSign == "+") {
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
