/*
 * Option keywords for MDX functions, written in upper case like the MDX keywords. IMdxFunctions
 * uses StrToFlags in StrToValue and StrToMember, CountFlags in Count, SetOperatorFlags in Union,
 * Intersect and Except, and DescendantsFlags in Descendants.
 */
namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    public enum StringCompareMethods
    {
        BINARY,
        TEXT
    }

    public enum StrToFlags
    {
        CONSTRAINED,
        UNCONSTRAINED
    }

    public enum CountFlags
    {
        INCLUDEEMPTY,
        EXCLUDEEMPTY
    }

    public enum OrderFlags
    {
        ASC, BASC, DESC, BDESC
    }

    public enum SetOperatorFlags
    {
        DISTINCT, ALL
    }

    public enum DescendantsFlags
    {
        MISSING, SELF, AFTER, BEFORE, BEFORE_AND_AFTER, SELF_AND_AFTER, SELF_AND_BEFORE, SELF_BEFORE_AFTER, LEAVES
    }

}
