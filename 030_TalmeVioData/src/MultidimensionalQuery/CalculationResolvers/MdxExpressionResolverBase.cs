using System;
using System.Collections.Generic;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    /// <summary>
    /// Base class for classes to resolve calculation expressions with MDX based calculation functions (subroutines).
    /// </summary>
    /// <typeparam name="TMember">The member type</typeparam>
    /// <typeparam name="TKey">The member's key type</typeparam>
    public abstract class MdxExpressionResolverBase<TMember, TKey> where TMember : IMember<TKey> where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Every helper in this class forwards to this provider, so subclasses only ever see the
        /// functions it implements; it is set once in the constructor and must be non-null before
        /// any helper is called.
        /// </summary>
        protected IMdxFunctions<TMember, TKey> _mdxFuncs;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mdxFuncs">The underlying MDX functions implementation</param>
        protected MdxExpressionResolverBase(IMdxFunctions<TMember, TKey> mdxFuncs)
        {
            // The provider is stored as given with no null check, so a null provider only fails
            // later, on the first helper call, as a NullReferenceException.
            _mdxFuncs = mdxFuncs;
        }

        /// <summary>
        /// Evaluates a calculation (subroutine) with the given parameters, returning the result.
        /// </summary>
        /// <param name="xl3Args">The arguments to evaluate</param>
        /// <returns>The result of the calculation (subroutine)</returns>
        protected abstract object Evaluate(string[] xl3Args);

        /// <summary>
        /// Evaluates a calculation (subroutine) with the given parameters, returning the result as a set.
        /// </summary>
        /// <param name="xl3Args">The arguments to evaluate</param>
        /// <returns>The result of the calculation (subroutine)</returns>
        protected abstract MdxSet<TMember, TKey> EvaluateSet(string[] xl3Args);

        /// <summary>
        /// Wraps a member string through the provider; how the string is parsed is up to the
        /// provider.
        /// </summary>
        protected MdxMemberFromMdx<TMember, TKey> XL3MdxMember(string member) { return _mdxFuncs.XL3MdxMember(member); }

        /// <summary>
        /// A reference to a named set from computed members.
        /// </summary>
        /// <param name="uniqueName">The named set's unique name</param>
        protected MdxSet<TMember, TKey> XL3MdxNamedSet(string uniqueName)
        {
            return _mdxFuncs.XL3MdxNamedSet(uniqueName);
        }

        /// <summary>
        /// Members are put together into a tuple in the order given, so the order of the params
        /// array is the order of the tuple.
        /// </summary>
        protected MdxTuple<TMember, TKey> XL3MdxTuple(params MdxMemberBase<TMember, TKey>[] tuple) { return _mdxFuncs.XL3MdxTuple(tuple); }

        /// <summary>
        /// Takes any item that can be turned into a set, so members, tuples and sets can be mixed
        /// in one call.
        /// </summary>
        protected MdxSet<TMember, TKey> XL3MdxSet(params IConvertibleToMdxSet[] items) { return _mdxFuncs.XL3MdxSet(items); }

        /// <summary>
        /// Both endpoints are forwarded as given, so the range runs from the first argument to the
        /// second.
        /// </summary>
        protected MdxSet<TMember, TKey> XL3MdxRange(MdxMemberBase<TMember, TKey> from, MdxMemberBase<TMember, TKey> to) { return _mdxFuncs.XL3MdxRange(from, to); }



        /// <summary>
        /// These three overloads compare like with like: strings with strings, members with
        /// members, tuples with tuples; there is no overload that mixes kinds.
        /// </summary>
        protected MdxBoolExpression XL3MdxIs(MdxStringExpression str1, MdxStringExpression str2) { return _mdxFuncs.XL3MdxIs(str1, str2); }
        protected MdxBoolExpression XL3MdxIs(MdxMemberBase<TMember, TKey> mem1, MdxMemberBase<TMember, TKey> mem2) { return _mdxFuncs.XL3MdxIs(mem1, mem2); }
        protected MdxBoolExpression XL3MdxIs(MdxTuple<TMember, TKey> tup1, MdxTuple<TMember, TKey> tup2) { return _mdxFuncs.XL3MdxIs(tup1, tup2); }



        /// <summary>
        /// The aggregate function computes a value by aggregating an expression—usually a measure over a set,
        /// respecting the aggregation behaviors (such as SUM or AVG) specified in the measures’ definition. If no expression
        /// is specified, the current member in the set is evaluated.
        /// </summary>
        /// <param name="tuples">Tuples with members to make up the set for the aggregate function</param>
        /// <param name="value">The value expression (measure) to aggregate</param>
        /// <returns>The aggregated value of the measure expression applied to the specified members</returns>
        protected MdxDoubleExpression Aggregate(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value = null) { return _mdxFuncs.Aggregate(tuples, value); }

        /// <summary>
        /// Returns the sum over the measure for a set of members.
        /// </summary>
        /// <param name="tuples">Tuples with members to make up the set for the Sum function</param>
        /// <param name="value">The value expression (measure) to sum</param>
        /// <returns>The sum of the measure expression applied to the specified members</returns>
        protected MdxDoubleExpression Sum(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value = null) { return _mdxFuncs.Sum(tuples, value); }

        /// <summary>
        /// Returns the average over a set of members. If no expression is specified to use as the value,
        /// the measure that has the AggregateFunction property set to AVG will be used.
        /// </summary>
        /// <param name="tuples">Tuples with members to make up the set for the Avg function</param>
        /// <param name="value">The value expression (measure) to average</param>
        /// <returns>The average of the measure expression applied to the specified members</returns>
        protected MdxDoubleExpression Avg(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value = null) { return _mdxFuncs.Avg(tuples, value); }

        /// <summary>
        /// Calculates the <see href="https://en.wikipedia.org/wiki/Median">median</see> of the specified set.
        /// </summary>
        /// <param name="tuples">Tuples with members to make up the set for the Median function</param>
        /// <param name="value">The value expression to aggregate</param>
        /// <returns>The median of the measure expression applied to the specified members</returns>
        protected MdxDoubleExpression Median(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value = null) { return _mdxFuncs.Median(tuples, value); }

        /// <summary>
        /// Returns the minimum value of the numeric expression evaluated over a set.
        /// </summary>
        /// <param name="tuples">Tuples with members to make up the set for the Min function</param>
        /// <param name="value">The value expression to find the minimum of</param>
        /// <returns>The lowest value of the expression applied to the specified members</returns>
        protected MdxDoubleExpression Min(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value = null) { return _mdxFuncs.Min(tuples, value); }

        /// <summary>
        /// Returns the maximum value of the numeric expression evaluated over a set.
        /// </summary>
        /// <param name="tuples">Tuples with members to make up the set for the Max function</param>
        /// <param name="value">The value expression to find the maximum of</param>
        /// <returns>The highest value of the expression applied to the specified members</returns>
        protected MdxDoubleExpression Max(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value = null) { return _mdxFuncs.Max(tuples, value); }

        /// <summary>
        /// Returns the number of tuples in a set.
        /// </summary>
        /// <param name="flag">IncludeEmpty to include empty values; ExcludeEmpty to exclude empty values</param>
        /// <returns>The number in the set (optionally those which do not include empty values)</returns>
        protected MdxDoubleExpression Count(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, CountFlags flag = CountFlags.INCLUDEEMPTY) { return _mdxFuncs.Count(tuples, flag); }

        /// <summary>
        /// Count is required; when no member is given, null is passed on and the provider decides
        /// which member to start from.
        /// </summary>
        protected MdxSet<TMember, TKey> LastPeriods(MdxIntExpression count, MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.LastPeriods(count, member); }

        /// <summary>
        /// Returns a set of members from same-named levels in the same hierarchy as a specified member from the level
        /// at the beginning of the Time period through the specified member. If a level is specified, it gives the set
        /// of members from a time period starting at the member of the specified level through the specified member.
        /// </summary>
        /// <param name="level">String Expression of the level in which to find the members</param>
        /// <param name="member">Member in the hierarchy through which to search for members at the beginning of the Time period</param>
        /// <returns>Ancestors of the member between the same-named levels</returns>
        protected MdxSet<TMember, TKey> PeriodsToDate(MdxStringExpression level = null, MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.PeriodsToDate(level, member); }

        /// <summary>
        /// Returns a set of members from the same named levels in the same hierarchy, starting at the year
        /// ancestor of the specified member, and ending at that member. If no member is specified, the current member
        /// on the time dimension will be used.
        /// </summary>
        /// <param name="member">Member to use to find the year and all its Time periods</param>
        /// <returns>Ancestors of the member between the same-named levels</returns>
        protected MdxSet<TMember, TKey> Ytd(MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.Ytd(member); }

        /// <summary>
        /// Returns a set of members from the same named levels in the same hierarchy, starting at the quarter
        /// ancestor of the specified member, and ending at that member. If no member is specified, the current member
        /// on the time dimension will be used.
        /// </summary>
        /// <param name="member">Member to use to find the year and all its Time periods</param>
        /// <returns>Ancestors of the member between the same-named levels</returns>
        protected MdxSet<TMember, TKey> Qtd(MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.Qtd(member); }

        /// <summary>
        /// Returns a set of members from the same named levels in the same hierarchy, starting at the month
        /// ancestor of the specified member, and ending at that member. If no member is specified, the current member
        /// on the time dimension will be used.
        /// </summary>
        /// <param name="member">Member to use to find the year and all its Time periods</param>
        /// <returns>Ancestors of the member between the same-named levels</returns>
        protected MdxSet<TMember, TKey> Mtd(MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.Mtd(member); }

        /// <summary>
        /// Level and member are optional and forwarded as null when left out.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> OpeningPeriod(MdxStringExpression level = null, MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.OpeningPeriod(level, member); }


        /// <summary>
        /// Same defaults as OpeningPeriod: a missing level or member is passed as null.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> ClosingPeriod(MdxStringExpression level = null, MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.ClosingPeriod(level, member); }

        /// <summary>
        /// All three arguments are optional; index is an MdxIntExpression and is forwarded without
        /// a default value of its own.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> ParallelPeriod(MdxStringExpression level = null, MdxIntExpression index = null, MdxMemberBase<TMember, TKey> member = null) { return _mdxFuncs.ParallelPeriod(level, index, member); }
        /// <summary>
        /// Member comes first and the ancestor second; the two arguments have the same type, so
        /// swapping them still compiles.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> Cousin(MdxMemberBase<TMember, TKey> member, MdxMemberBase<TMember, TKey> ancestor) { return _mdxFuncs.Cousin(member, ancestor); }

        /// <summary>
        /// Returns a specified number of positions from the beginning of a set
        /// </summary>
        /// <param name="set">The set to find members from the beginning of</param>
        /// <param name="count">The number of members to find</param>
        protected MdxSet<TMember, TKey> Head(MdxSet<TMember, TKey> set, MdxIntExpression count = null) { return _mdxFuncs.Head(set, count); }

        /// <summary>
        /// Returns a specified number of positions from the end of a set
        /// </summary>
        /// <param name="set">The set to find members from the end of</param>
        /// <param name="count">The number of members to find</param>
        /// <returns>Members from the end of the set</returns>
        protected MdxSet<TMember, TKey> Tail(MdxSet<TMember, TKey> set, MdxIntExpression count = null) { return _mdxFuncs.Tail(set, count); }

        /// <summary>
        /// Returns a subset of members in the set, from the position start (0 based), for count members (or the remainder of the set if no count).
        /// </summary>
        /// <param name="set">The set to return a subset from</param>
        /// <param name="start">The 0-based offset to start the subset from</param>
        /// <param name="count">The count of items to return</param>
        /// <returns>Subset of members</returns>
        protected MdxSet<TMember, TKey> Subset(MdxSet<TMember, TKey> set, MdxIntExpression start, MdxIntExpression count = null) { return _mdxFuncs.Subset(set, start, count); }

        /// <summary>
        /// Returns the ancestor of a member at a level or an ancestor of the member at a specified distance. The distance is the
        /// number of levels between a member a lower level and an ancestor of that member at a higher level. If the member
        /// has no ancestor at the specified level or distance, then it will return null.
        /// </summary>
        /// <param name="member">Member used to get the ancestor</param>
        /// <param name="level">Level to get the ancestor from</param>
        /// <param name="distance">Number of levels between the member and the ancestor</param>
        /// <returns>Ancestor of the member at the specified level or distance</returns>
        protected MdxMemberBase<TMember, TKey> Ancestor(MdxMemberBase<TMember, TKey> member, MdxStringExpression level) { return _mdxFuncs.Ancestor(member, level); }
        /// <summary>
        /// The distance overload takes an MdxIntExpression; a plain int would need a conversion,
        /// because there is no int overload here as there is for Descendants.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> Ancestor(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance) { return _mdxFuncs.Ancestor(member, distance); }

        /// <summary>
        /// Returns the set of ancestors of a member at a level or an ancestor of the member at a specified distance. The distance is the
        /// number of levels between a member a lower level and an ancestors of that member at a higher level.
        /// </summary>
        /// <param name="member">Member used to get the ancestors</param>
        /// <param name="level">Level to get the ancestors from</param>
        /// <param name="distance">Number of levels between the member and the ancestors</param>
        /// <returns>Ancestors of the member at the specified level or distance</returns>
        protected MdxSet<TMember, TKey> Ancestors(MdxMemberBase<TMember, TKey> member, MdxStringExpression level) { return _mdxFuncs.Ancestors(member, level); }
        /// <summary>
        /// As with Ancestor, the distance is an MdxIntExpression and there is no plain int
        /// overload.
        /// </summary>
        protected MdxSet<TMember, TKey> Ancestors(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance) { return _mdxFuncs.Ancestors(member, distance); }

        /// <summary>
        /// Takes only a member, with no level or distance.
        /// </summary>
        protected MdxSet<TMember, TKey> Ascendants(MdxMemberBase<TMember, TKey> member) { return _mdxFuncs.Ascendants(member); }

        /// <summary>
        /// Returns the descendants of a member at a level or a descendant of the member at a specified distance. The distance is the
        /// number of levels between a member a lower level and an descendant of that member at a higher level. If the
        /// object parameter is a Level, then the generation distance between the level of the specified member and the specified level will be used.
        /// If the object parameter is an integer, then the generation distance between the member and the member which is n levels lower will be used.
        /// </summary>
        /// <param name="member">Member used to get the descendant</param>
        /// <param name="levelOrDistance">Level/MdxIntExpression/int to get the descendant from</param>
        /// <param name="descFlag">Flag to determine which descendants are returned</param>
        /// <returns>Descendant of the member at the specified level or distance</returns>
        protected MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, object levelOrDistance = null, DescendantsFlags descFlag = DescendantsFlags.MISSING) { return _mdxFuncs.Descendants(member, levelOrDistance, descFlag); }
        /// <summary>
        /// The int overload exists so a plain integer distance binds here instead of to the object
        /// overload; it is converted to MdxIntExpression before forwarding, so the provider
        /// receives the same type as when an MdxIntExpression is passed directly.
        /// </summary>
        protected MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, int distance, DescendantsFlags descFlag = DescendantsFlags.MISSING) { return _mdxFuncs.Descendants(member, (MdxIntExpression)distance, descFlag); }

        /// <summary>
        /// Returns the descendant of a set of members at a level or a descendant of the set at a specified distance. The distance is the
        /// number of levels between a member a lower level and an descendant of that member at a higher level. If the
        /// object parameter is a Level, then the generation distance between the level of the specified member and the specified level will be used.
        /// If the object parameter is an integer, then the generation distance between the member and the member which is n levels lower will be used.
        /// </summary>
        /// <param name="set">Set used to get the descendants</param>
        /// <param name="levelOrDistance">Level/MdxIntExpression/int to get the descendant from</param>
        /// <param name="descFlag">Flag to determine which descendants are returned</param>
        /// <returns>Descendant of the member at the specified level or distance</returns>
        protected MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, object levelOrDistance = null, DescendantsFlags descFlag = DescendantsFlags.MISSING) { return _mdxFuncs.Descendants(set, levelOrDistance, descFlag); }
        /// <summary>
        /// Same as the member form: a plain integer distance is converted to MdxIntExpression
        /// first, so it is not passed through as a boxed int in the object parameter.
        /// </summary>
        protected MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, int distance, DescendantsFlags descFlag = DescendantsFlags.MISSING) { return _mdxFuncs.Descendants(set, (MdxIntExpression)distance, descFlag); }

        /// <summary>
        /// Returns a set resulting from the filtering of a set based on a search condition. The search condition is evaluated
        /// within the context of each tuple in the set, returning those tuples that satisfy the condition.
        /// </summary>
        /// <param name="set">Set to filter</param>
        /// <param name="b">Expression that must evaluate true to return the tuple from the set</param>
        /// <returns>Filtered set</returns>
        protected MdxSet<TMember, TKey> Filter(MdxSet<TMember, TKey> set, MdxBoolExpression b) { return _mdxFuncs.Filter(set, b); }

        /// <summary>
        /// Returns the set union of sets computed by MdxSets. The results may be all or not distinct.
        /// </summary>
        /// <param name="set1">The first set to union</param>
        /// <param name="set2">The second set to union</param>
        /// <param name="flag">Union ALL to add all members (even duplicates); Union DISTINCT to include each tuple only once in the union</param>
        /// <returns>The set union of set1 and set2</returns>
        protected MdxSet<TMember, TKey> Union(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag = SetOperatorFlags.DISTINCT) { return _mdxFuncs.Union(set1, set2, flag); }

        /// <summary>
        /// Returns the set intersection of sets computed by MdxSets. The results may be all or not distinct.
        /// </summary>
        /// <param name="set1">The first set to intersect</param>
        /// <param name="set2">The second set to intersect</param>
        /// <param name="flag">Intersect ALL to keep each duplicate tuple each time found; Intersect DISTINCT to remove duplicate tuples (default)</param>
        /// <returns>The set intersection of set1 and set2</returns>
        protected MdxSet<TMember, TKey> Intersect(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag = SetOperatorFlags.DISTINCT) { return _mdxFuncs.Intersect(set1, set2, flag); }

        /// <summary>
        /// Finds the difference between two sets, optionally retaining the diplicates.
        /// </summary>
        /// <param name="set1">The first set to exclude from</param>
        /// <param name="set2">The second set to exclude from the first</param>
        /// <param name="flag">Excecpt ALL to retain duplicate members in set 1; Except DISTINCT (default) to remove duplicates</param>
        /// <returns>The difference between the two sets</returns>
        protected MdxSet<TMember, TKey> Except(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag = SetOperatorFlags.DISTINCT) { return _mdxFuncs.Except(set1, set2, flag); }

        /// <summary>
        /// Crossjoins (cross products) a variadic list of member sets.
        /// </summary>
        /// <param name="sets">The sets to crossjoin</param>
        protected MdxSet<TMember, TKey> Crossjoin(params MdxSet<TMember, TKey>[] sets) { return _mdxFuncs.Crossjoin(sets); }

        /// <summary>
        /// Crossjoins (cross products) a variadic list of member sets.
        /// </summary>
        /// <param name="sets">The sets to crossjoin</param>
        protected MdxSet<TMember, TKey> Crossjoin(IEnumerable<MdxSet<TMember, TKey>> sets) { return _mdxFuncs.Crossjoin(sets); }

        /// <summary>
        /// The value expression is optional and forwarded as null when left out.
        /// </summary>
        protected MdxSet<TMember, TKey> NonEmpty(MdxSet<TMember, TKey> set, MdxDoubleExpression value = null) { return _mdxFuncs.NonEmpty(set, value); }
        /// <summary>
        /// This overload takes a second set in place of a value expression; the order of the two
        /// sets is kept when forwarding.
        /// </summary>
        protected MdxSet<TMember, TKey> NonEmpty(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2) { return _mdxFuncs.NonEmpty(set1, set2); }


        /// <summary>
        /// One overload per branch type keeps the result typed; both branches must share that type,
        /// or the call falls back to the object overload.
        /// </summary>
        protected MdxDoubleExpression IIf(MdxBoolExpression b, MdxDoubleExpression d1, MdxDoubleExpression d2) { return _mdxFuncs.IIf(b, d1, d2); }
        protected MdxIntExpression IIf(MdxBoolExpression b, MdxIntExpression i1, MdxIntExpression i2) { return _mdxFuncs.IIf(b, i1, i2); }
        protected MdxStringExpression IIf(MdxBoolExpression b, MdxStringExpression s1, MdxStringExpression s2) { return _mdxFuncs.IIf(b, s1, s2); }
        protected MdxBoolExpression IIf(MdxBoolExpression b, MdxBoolExpression b1, MdxBoolExpression b2) { return _mdxFuncs.IIf(b, b1, b2); }
        /// <summary>
        /// With object branches the result is untyped, so this overload also applies when the two
        /// branches have different expression types.
        /// </summary>
        protected MdxObjectExpression IIf(MdxBoolExpression b, object o1, object o2) { return _mdxFuncs.IIf(b, o1, o2); }


        #region Function Overloads - Searched Case

        /// <summary>
        /// Allows you specify a numeric expression
        /// </summary>
        protected MdxDoubleExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxDoubleExpression then)> pairs) { return XL3SearchedCase(pairs, (MdxDoubleExpression)null); }
        /// <summary>
        /// Typed overloads with a typed default keep the result typed; a null default, as used by
        /// the single-argument form above, leaves the fallback choice to the provider.
        /// </summary>
        protected MdxDoubleExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxDoubleExpression then)> pairs, MdxDoubleExpression defaultValue) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }
        /// <summary>
        /// Passing the default as object instead of a double switches the result to
        /// MdxObjectExpression, so mixing a numeric branch type with a non-numeric default loses
        /// the numeric result type.
        /// </summary>
        protected MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxDoubleExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }

        protected MdxStringExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxStringExpression then)> pairs) { return XL3SearchedCase(pairs, (MdxStringExpression)null); }
        protected MdxStringExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxStringExpression then)> pairs, MdxStringExpression defaultValue) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }
        protected MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxStringExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }

        protected MdxBoolExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxBoolExpression then)> pairs) { return XL3SearchedCase(pairs, (MdxBoolExpression)null); }
        protected MdxBoolExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxBoolExpression then)> pairs, MdxBoolExpression defaultValue) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }
        protected MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, MdxBoolExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }

        /// <summary>
        /// For untyped branch values there is only one overload, with an optional default, because
        /// the result type is object either way.
        /// </summary>
        protected MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression cond, object then)> pairs, object defaultValue = null) { return _mdxFuncs.XL3SearchedCase(pairs, defaultValue); }
        #endregion

        #region Function Overloads - Switch Case

        /// <summary>
        /// The cast on null is needed to pick the typed overload; an uncast null would be ambiguous
        /// between the typed and object default overloads.
        /// </summary>
        protected MdxDoubleExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, MdxDoubleExpression then)> pairs) { return XL3SwitchCase(switchValue, pairs, (MdxDoubleExpression)null); }
        protected MdxDoubleExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, MdxDoubleExpression then)> pairs, MdxDoubleExpression defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxStringExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, MdxStringExpression then)> pairs) { return XL3SwitchCase(switchValue, pairs, (MdxStringExpression)null); }
        protected MdxStringExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, MdxStringExpression then)> pairs, MdxStringExpression defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, MdxDoubleExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }
        protected MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, MdxStringExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }
        /// <summary>
        /// Here the cast is to object, because with object branch values the only overload with a
        /// default takes an object default.
        /// </summary>
        protected MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, object then)> pairs) { return XL3SwitchCase(switchValue, pairs, (object)null); }
        protected MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression when, object then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxDoubleExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, MdxDoubleExpression then)> pairs) { return XL3SwitchCase(switchValue, pairs, (MdxDoubleExpression)null); }
        protected MdxDoubleExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, MdxDoubleExpression then)> pairs, MdxDoubleExpression defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxStringExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, MdxStringExpression then)> pairs) { return XL3SwitchCase(switchValue, pairs, (MdxStringExpression)null); }
        protected MdxStringExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, MdxStringExpression then)> pairs, MdxStringExpression defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, MdxDoubleExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }
        protected MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, MdxStringExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }
        protected MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, object then)> pairs) { return XL3SwitchCase(switchValue, pairs, (object)null); }
        protected MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression when, object then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxDoubleExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, MdxDoubleExpression then)> pairs) { return XL3SwitchCase(switchValue, pairs, (MdxDoubleExpression)null); }
        protected MdxDoubleExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, MdxDoubleExpression then)> pairs, MdxDoubleExpression defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxStringExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, MdxStringExpression then)> pairs) { return XL3SwitchCase(switchValue, pairs, (MdxStringExpression)null); }
        protected MdxStringExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, MdxStringExpression then)> pairs, MdxStringExpression defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        protected MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, MdxDoubleExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }
        protected MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, MdxStringExpression then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }
        protected MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, object then)> pairs) { return XL3SwitchCase(switchValue, pairs, (object)null); }
        protected MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression when, object then)> pairs, object defaultValue) { return _mdxFuncs.XL3SwitchCase(switchValue, pairs, defaultValue); }

        #endregion



        /// <summary>
        /// Conditions and results are supplied in pairs up to ten; trailing pairs left at null are
        /// handed to the provider as null, and it is up to the provider how null pairs are treated.
        /// The first pair has no default, so at least one pair must be given.
        /// </summary>
        protected IEnumerable<(MdxBoolExpression cond, MdxDoubleExpression then)> XL3MakeSearchedCasePairs(
            MdxBoolExpression b0, MdxDoubleExpression r0,
            MdxBoolExpression b1 = null, MdxDoubleExpression r1 = null,
            MdxBoolExpression b2 = null, MdxDoubleExpression r2 = null,
            MdxBoolExpression b3 = null, MdxDoubleExpression r3 = null,
            MdxBoolExpression b4 = null, MdxDoubleExpression r4 = null,
            MdxBoolExpression b5 = null, MdxDoubleExpression r5 = null,
            MdxBoolExpression b6 = null, MdxDoubleExpression r6 = null,
            MdxBoolExpression b7 = null, MdxDoubleExpression r7 = null,
            MdxBoolExpression b8 = null, MdxDoubleExpression r8 = null,
            MdxBoolExpression b9 = null, MdxDoubleExpression r9 = null)
        { return _mdxFuncs.XL3MakeSearchedCasePairs(b0, r0, b1, r1, b2, r2, b3, r3, b4, r4, b5, r5, b6, r6, b7, r7, b8, r8, b9, r9); }

        protected IEnumerable<(MdxBoolExpression cond, MdxStringExpression then)> XL3MakeSearchedCasePairs(
            MdxBoolExpression b0, MdxStringExpression r0,
            MdxBoolExpression b1 = null, MdxStringExpression r1 = null,
            MdxBoolExpression b2 = null, MdxStringExpression r2 = null,
            MdxBoolExpression b3 = null, MdxStringExpression r3 = null,
            MdxBoolExpression b4 = null, MdxStringExpression r4 = null,
            MdxBoolExpression b5 = null, MdxStringExpression r5 = null,
            MdxBoolExpression b6 = null, MdxStringExpression r6 = null,
            MdxBoolExpression b7 = null, MdxStringExpression r7 = null,
            MdxBoolExpression b8 = null, MdxStringExpression r8 = null,
            MdxBoolExpression b9 = null, MdxStringExpression r9 = null)
        { return _mdxFuncs.XL3MakeSearchedCasePairs(b0, r0, b1, r1, b2, r2, b3, r3, b4, r4, b5, r5, b6, r6, b7, r7, b8, r8, b9, r9); }

        protected IEnumerable<(MdxBoolExpression cond, MdxBoolExpression then)> XL3MakeSearchedCasePairs(
            MdxBoolExpression b0, MdxBoolExpression r0,
            MdxBoolExpression b1 = null, MdxBoolExpression r1 = null,
            MdxBoolExpression b2 = null, MdxBoolExpression r2 = null,
            MdxBoolExpression b3 = null, MdxBoolExpression r3 = null,
            MdxBoolExpression b4 = null, MdxBoolExpression r4 = null,
            MdxBoolExpression b5 = null, MdxBoolExpression r5 = null,
            MdxBoolExpression b6 = null, MdxBoolExpression r6 = null,
            MdxBoolExpression b7 = null, MdxBoolExpression r7 = null,
            MdxBoolExpression b8 = null, MdxBoolExpression r8 = null,
            MdxBoolExpression b9 = null, MdxBoolExpression r9 = null)
        { return _mdxFuncs.XL3MakeSearchedCasePairs(b0, r0, b1, r1, b2, r2, b3, r3, b4, r4, b5, r5, b6, r6, b7, r7, b8, r8, b9, r9); }

        protected IEnumerable<(MdxBoolExpression cond, object then)> XL3MakeSearchedCasePairs(
            MdxBoolExpression b0, object r0,
            MdxBoolExpression b1 = null, object r1 = null,
            MdxBoolExpression b2 = null, object r2 = null,
            MdxBoolExpression b3 = null, object r3 = null,
            MdxBoolExpression b4 = null, object r4 = null,
            MdxBoolExpression b5 = null, object r5 = null,
            MdxBoolExpression b6 = null, object r6 = null,
            MdxBoolExpression b7 = null, object r7 = null,
            MdxBoolExpression b8 = null, object r8 = null,
            MdxBoolExpression b9 = null, object r9 = null)
        { return _mdxFuncs.XL3MakeSearchedCasePairs(b0, r0, b1, r1, b2, r2, b3, r3, b4, r4, b5, r5, b6, r6, b7, r7, b8, r8, b9, r9); }



        /// <summary>
        /// As with the searched-case builders, up to ten when/then pairs; unused trailing pairs
        /// arrive at the provider as null, and only the first pair is required.
        /// </summary>
        protected IEnumerable<(MdxDoubleExpression when, MdxDoubleExpression then)> XL3MakeSwitchCasePairs(
            MdxDoubleExpression c0, MdxDoubleExpression r0,
            MdxDoubleExpression c1 = null, MdxDoubleExpression r1 = null,
            MdxDoubleExpression c2 = null, MdxDoubleExpression r2 = null,
            MdxDoubleExpression c3 = null, MdxDoubleExpression r3 = null,
            MdxDoubleExpression c4 = null, MdxDoubleExpression r4 = null,
            MdxDoubleExpression c5 = null, MdxDoubleExpression r5 = null,
            MdxDoubleExpression c6 = null, MdxDoubleExpression r6 = null,
            MdxDoubleExpression c7 = null, MdxDoubleExpression r7 = null,
            MdxDoubleExpression c8 = null, MdxDoubleExpression r8 = null,
            MdxDoubleExpression c9 = null, MdxDoubleExpression r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }

        protected IEnumerable<(MdxDoubleExpression when, MdxStringExpression then)> XL3MakeSwitchCasePairs(
            MdxDoubleExpression c0, MdxStringExpression r0,
            MdxDoubleExpression c1 = null, MdxStringExpression r1 = null,
            MdxDoubleExpression c2 = null, MdxStringExpression r2 = null,
            MdxDoubleExpression c3 = null, MdxStringExpression r3 = null,
            MdxDoubleExpression c4 = null, MdxStringExpression r4 = null,
            MdxDoubleExpression c5 = null, MdxStringExpression r5 = null,
            MdxDoubleExpression c6 = null, MdxStringExpression r6 = null,
            MdxDoubleExpression c7 = null, MdxStringExpression r7 = null,
            MdxDoubleExpression c8 = null, MdxStringExpression r8 = null,
            MdxDoubleExpression c9 = null, MdxStringExpression r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }

        protected IEnumerable<(MdxDoubleExpression when, object then)> XL3MakeSwitchCasePairs(
            MdxDoubleExpression c0, object r0,
            MdxDoubleExpression c1 = null, object r1 = null,
            MdxDoubleExpression c2 = null, object r2 = null,
            MdxDoubleExpression c3 = null, object r3 = null,
            MdxDoubleExpression c4 = null, object r4 = null,
            MdxDoubleExpression c5 = null, object r5 = null,
            MdxDoubleExpression c6 = null, object r6 = null,
            MdxDoubleExpression c7 = null, object r7 = null,
            MdxDoubleExpression c8 = null, object r8 = null,
            MdxDoubleExpression c9 = null, object r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }



        /// <summary>
        /// String-keyed switch pairs; the when values must be string expressions to match the
        /// string switch value in XL3SwitchCase.
        /// </summary>
        protected IEnumerable<(MdxStringExpression when, MdxDoubleExpression then)> XL3MakeSwitchCasePairs(
            MdxStringExpression c0, MdxDoubleExpression r0,
            MdxStringExpression c1 = null, MdxDoubleExpression r1 = null,
            MdxStringExpression c2 = null, MdxDoubleExpression r2 = null,
            MdxStringExpression c3 = null, MdxDoubleExpression r3 = null,
            MdxStringExpression c4 = null, MdxDoubleExpression r4 = null,
            MdxStringExpression c5 = null, MdxDoubleExpression r5 = null,
            MdxStringExpression c6 = null, MdxDoubleExpression r6 = null,
            MdxStringExpression c7 = null, MdxDoubleExpression r7 = null,
            MdxStringExpression c8 = null, MdxDoubleExpression r8 = null,
            MdxStringExpression c9 = null, MdxDoubleExpression r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }

        protected IEnumerable<(MdxStringExpression when, MdxStringExpression then)> XL3MakeSwitchCasePairs(
            MdxStringExpression c0, MdxStringExpression r0,
            MdxStringExpression c1 = null, MdxStringExpression r1 = null,
            MdxStringExpression c2 = null, MdxStringExpression r2 = null,
            MdxStringExpression c3 = null, MdxStringExpression r3 = null,
            MdxStringExpression c4 = null, MdxStringExpression r4 = null,
            MdxStringExpression c5 = null, MdxStringExpression r5 = null,
            MdxStringExpression c6 = null, MdxStringExpression r6 = null,
            MdxStringExpression c7 = null, MdxStringExpression r7 = null,
            MdxStringExpression c8 = null, MdxStringExpression r8 = null,
            MdxStringExpression c9 = null, MdxStringExpression r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }

        protected IEnumerable<(MdxStringExpression when, object then)> XL3MakeSwitchCasePairs(
            MdxStringExpression c0, object r0,
            MdxStringExpression c1 = null, object r1 = null,
            MdxStringExpression c2 = null, object r2 = null,
            MdxStringExpression c3 = null, object r3 = null,
            MdxStringExpression c4 = null, object r4 = null,
            MdxStringExpression c5 = null, object r5 = null,
            MdxStringExpression c6 = null, object r6 = null,
            MdxStringExpression c7 = null, object r7 = null,
            MdxStringExpression c8 = null, object r8 = null,
            MdxStringExpression c9 = null, object r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }



        /// <summary>
        /// Boolean-keyed switch pairs; each when value is compared against a boolean switch value,
        /// so at most the true and false cases can be told apart.
        /// </summary>
        protected IEnumerable<(MdxBoolExpression when, MdxDoubleExpression then)> XL3MakeSwitchCasePairs(
            MdxBoolExpression c0, MdxDoubleExpression r0,
            MdxBoolExpression c1 = null, MdxDoubleExpression r1 = null,
            MdxBoolExpression c2 = null, MdxDoubleExpression r2 = null,
            MdxBoolExpression c3 = null, MdxDoubleExpression r3 = null,
            MdxBoolExpression c4 = null, MdxDoubleExpression r4 = null,
            MdxBoolExpression c5 = null, MdxDoubleExpression r5 = null,
            MdxBoolExpression c6 = null, MdxDoubleExpression r6 = null,
            MdxBoolExpression c7 = null, MdxDoubleExpression r7 = null,
            MdxBoolExpression c8 = null, MdxDoubleExpression r8 = null,
            MdxBoolExpression c9 = null, MdxDoubleExpression r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }

        protected IEnumerable<(MdxBoolExpression when, MdxStringExpression then)> XL3MakeSwitchCasePairs(
            MdxBoolExpression c0, MdxStringExpression r0,
            MdxBoolExpression c1 = null, MdxStringExpression r1 = null,
            MdxBoolExpression c2 = null, MdxStringExpression r2 = null,
            MdxBoolExpression c3 = null, MdxStringExpression r3 = null,
            MdxBoolExpression c4 = null, MdxStringExpression r4 = null,
            MdxBoolExpression c5 = null, MdxStringExpression r5 = null,
            MdxBoolExpression c6 = null, MdxStringExpression r6 = null,
            MdxBoolExpression c7 = null, MdxStringExpression r7 = null,
            MdxBoolExpression c8 = null, MdxStringExpression r8 = null,
            MdxBoolExpression c9 = null, MdxStringExpression r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }

        protected IEnumerable<(MdxBoolExpression when, object then)> XL3MakeSwitchCasePairs(
            MdxBoolExpression c0, object r0,
            MdxBoolExpression c1 = null, object r1 = null,
            MdxBoolExpression c2 = null, object r2 = null,
            MdxBoolExpression c3 = null, object r3 = null,
            MdxBoolExpression c4 = null, object r4 = null,
            MdxBoolExpression c5 = null, object r5 = null,
            MdxBoolExpression c6 = null, object r6 = null,
            MdxBoolExpression c7 = null, object r7 = null,
            MdxBoolExpression c8 = null, object r8 = null,
            MdxBoolExpression c9 = null, object r9 = null)
        { return _mdxFuncs.XL3MakeSwitchCasePairs(c0, r0, c1, r1, c2, r2, c3, r3, c4, r4, c5, r5, c6, r6, c7, r7, c8, r8, c9, r9); }




        /// <summary>
        /// Takes only a numeric expression, so string or member values need a different check.
        /// </summary>
        protected MdxBoolExpression IsEmpty(MdxDoubleExpression val) { return _mdxFuncs.IsEmpty(val); }

        /// <summary>
        /// Argument order matters: the possible ancestor comes first and the member being tested
        /// second.
        /// </summary>
        protected MdxBoolExpression IsAncestor(MdxMemberBase<TMember, TKey> possibleAncestor, MdxMemberBase<TMember, TKey> member) { return _mdxFuncs.IsAncestor(possibleAncestor, member); }
        protected MdxBoolExpression IsLeaf(MdxMemberBase<TMember, TKey> member) { return _mdxFuncs.IsLeaf(member); }
        /// <summary>
        /// As with IsAncestor, the candidate sibling comes first and the member second.
        /// </summary>
        protected MdxBoolExpression IsSibling(MdxMemberBase<TMember, TKey> possibleSibling, MdxMemberBase<TMember, TKey> member) { return _mdxFuncs.IsSibling(possibleSibling, member); }

        /// <summary>
        /// The default value is optional and forwarded as null when left out; what it yields in
        /// that case is up to the provider.
        /// </summary>
        protected MdxDoubleExpression Divide(MdxDoubleExpression d1, MdxDoubleExpression d2, MdxDoubleExpression defaultValue = null) { return _mdxFuncs.Divide(d1, d2, defaultValue); }

        /// <summary>
        /// The values are forwarded as one array in the order given, so the order of the arguments
        /// is the order the provider sees.
        /// </summary>
        protected MdxDoubleExpression CoalesceEmpty(params MdxDoubleExpression[] values)
        {
            return _mdxFuncs.CoalesceEmpty(values);
        }

        /// <summary>
        /// String counterpart of the numeric form; numbers and strings cannot be mixed in one call
        /// because the params array is typed.
        /// </summary>
        protected MdxStringExpression CoalesceEmpty(params MdxStringExpression[] values)
        {
            return _mdxFuncs.CoalesceEmpty(values);
        }

        /// <summary>
        /// Defaults to CONSTRAINED unless the caller passes another flag.
        /// </summary>
        protected MdxDoubleExpression StrToValue(MdxStringExpression val, StrToFlags constrainedFlag = StrToFlags.CONSTRAINED) { return _mdxFuncs.StrToValue(val, constrainedFlag); }
        /// <summary>
        /// Uses the same CONSTRAINED default as StrToValue.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> StrToMember(MdxStringExpression val, StrToFlags constrainedFlag = StrToFlags.CONSTRAINED) { return _mdxFuncs.StrToMember(val, constrainedFlag); }

        /// <summary>
        /// Format and culture are optional and forwarded as null when left out; obj is untyped, so
        /// any value can be passed.
        /// </summary>
        protected MdxStringExpression Format(object obj, MdxStringExpression format = null, MdxStringExpression cultureName = null) { return _mdxFuncs.Format(obj, format, cultureName); }

        /// <summary>
        /// NULL and Null both come from the provider and are nullable doubles, so either can be
        /// used where a routine expects an empty numeric value; which one a routine uses does not
        /// change the type.
        /// </summary>
        protected double? NULL => _mdxFuncs.NULL;
        protected double? Null => _mdxFuncs.Null;

        /// <summary>
        /// Hierarchy and tag are plain strings passed straight to the provider; this form returns a
        /// single member.
        /// </summary>
        protected MdxMemberBase<TMember, TKey> XL3TagToMember(string hierarchy, string tag) { return _mdxFuncs.XL3TagToMember(hierarchy, tag); }
        /// <summary>
        /// Same arguments as XL3TagToMember, but returns a set.
        /// </summary>
        protected MdxSet<TMember, TKey> XL3TagToSet(string hierarchy, string tag) { return _mdxFuncs.XL3TagToSet(hierarchy, tag); }

    }
}
