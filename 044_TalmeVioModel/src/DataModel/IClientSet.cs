using TalmeVio.Xml.Serialization;
using MDX = TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.DataModel
{
    /// <summary>
    /// A sort, rank or filter applied on the client to a query's result.
    /// </summary>
    public interface IClientSet : ISerialisableObject
    {
    }

    /// <summary>
    /// A client set applied to all members along one axis.
    /// </summary>
    public interface IAxisClientSet : IClientSet
    {
        MDX.Axes Axis { get; }
    }

    /// <summary>
    /// A client set applied to the children under each parent of one level.
    /// </summary>
    public interface IChildrenUnderParentClientSet : IClientSet
    {
        string Level { get; }
    }

    /// <summary>
    /// A client set that looks up its values along a tuple on the other axis.
    /// </summary>
    public interface ITupleLookupClientSet : IClientSet
    {
        MDX.Axes TupleAxis { get; }
        MDX.Tuple Tuple { get; }
        IVariable<int> TuplePosition { get; }
    }

    /// <summary>
    /// A client set that sorts.
    /// </summary>
    public interface IClientSorting : IClientSet
    {
        IVariable<SortingDirection> Direction { get; set; }
    }

    /// <summary>
    /// A client set that keeps the top or bottom Count items.
    /// </summary>
    public interface IClientRanking : IClientSet
    {
        IVariable<bool> IsTop { get; }
        IVariable<int> Count { get; }
        MDX.Ranking.RankByTypes RankBy { get; }
    }

    /// <summary>
    /// A client set that keeps the items whose value passes a comparison.
    /// </summary>
    public interface IClientFilter : IClientSet
    {
        IVariable<ComparisonOperators> Operator { get; }
        IVariable<double> Value { get; }
        IVariable<double> Value2 { get; }
    }
}
