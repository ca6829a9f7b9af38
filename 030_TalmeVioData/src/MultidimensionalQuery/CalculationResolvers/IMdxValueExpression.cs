/*
 * Typed and untyped views of an expression's value; because T is covariant, a string-valued
 * expression can be used where an object-valued one is expected.
 */
namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    public interface IMdxValueExpression<out T> : IMdxValueExpression
    {
        T GetValue();
    }
    
    public interface IMdxValueExpression
    {
        object GetBoxedValue();
    }
}
