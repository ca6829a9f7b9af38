using System.Collections.Generic;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;

namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// What a business rule does to the members its scope selects.
    /// </summary>
    public interface IRuleAction : ISerialisableObject
    {
    }

    /// <summary>
    /// An action that formats the selected members in the IBCS style.
    /// </summary>
    public interface IIbcsFormattingRuleAction : IRuleAction
    {
    }

    /// <summary>
    /// An action that gives the selected members' points a type (total, subtotal...) on some chart types.
    /// </summary>
    public interface IPointTypeRuleAction : IRuleAction
    {
        BusinessChart.PointTypes GetPointType(BusinessChartPart.ChartTypes chartType);
    }

    /// <summary>
    /// An action that may swap the positive and negative look of the selected members' values on a chart type.
    /// </summary>
    public interface ISwapPositiveNegativeRuleAction : IRuleAction
    {
        bool Swap(RuleManager ruleManager, Connection conn, BusinessChartPart.ChartTypes chartType);
    }

    /// <summary>
    /// A formatting action that applies only when the matched positions satisfy its predicate.
    /// </summary>
    public interface IPredicateFormattingRuleAction : IIbcsFormattingRuleAction
    {
        bool Apply(MemberInfoList allmembers, List<int> positions);
    }

    /// <summary>
    /// Makes the calculators and convertors that change chart values.
    /// </summary>
    public interface IValueCalculatorFactory
    {
        IValueConvertor CreateConvertor(RuleManager ruleManager, Connection conn, BusinessChartPart.ChartTypes chartType, BusinessChartSeries.CalculationTypes calcType);
        IValueCalculator CreateCalculator(RuleManager ruleManager, Connection conn, BusinessChartPart part, BusinessChartSeries series);
    }

    /// <summary>
    /// An action that changes values (e.g. their sign).
    /// </summary>
    public interface IValueRuleAction : IRuleAction, IValueCalculatorFactory
    {
    }

    /// <summary>
    /// Works out a point's Y value from the series' raw values.
    /// </summary>
    public interface IValueCalculator
    {
        double? CalculateYValue(double?[] values, int pointIdx);
    }

    /// <summary>
    /// Converts one point's Y value.
    /// </summary>
    public interface IValueConvertor
    {
        double? ConvertYValue(double? value, int pointIdx);
    }
}
