/*
 * Contract for a library of MDX-style functions that calculation code calls in place of MDX text.
 * It is built over typed wrappers: members (MdxMemberBase), tuples, sets, and double, int, string,
 * bool and object expressions. Each method takes and returns these wrappers, so calls nest the way
 * MDX functions do. Levels and hierarchies are passed as plain strings or string expressions, not
 * as objects. Many functions have one overload per result type, plus an object-typed variant that
 * returns MdxObjectExpression. The XL3-prefixed members cover building members and sets, looking
 * up tags, and CASE logic.
 */
using System.Collections.Generic;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    using System;

    /// <summary>
    /// TMember must implement IMember&lt;TKey&gt;, and TKey must implement IEquatable&lt;TKey&gt;,
    /// so member keys can be compared through the typed Equals without boxing.
    /// </summary>
    public interface IMdxFunctions<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Builds a member from member text given as a plain string, not as an expression.
        /// </summary>
        MdxMemberFromMdx<TMember, TKey> XL3MdxMember(string member);
        /// <summary>
        /// Takes any number of members as params and groups them into one tuple; a call with no
        /// arguments passes an empty array.
        /// </summary>
        MdxTuple<TMember, TKey> XL3MdxTuple(params MdxMemberBase<TMember, TKey>[] tuple);
        /// <summary>
        /// Accepts a mix of items that can be converted to a set and combines them into one set.
        /// </summary>
        MdxSet<TMember, TKey> XL3MdxSet(params IConvertibleToMdxSet[] items);
        /// <summary>
        /// Resolves a named set from its unique name string.
        /// </summary>
        MdxSet<TMember, TKey> XL3MdxNamedSet(string uniqueName);
        /// <summary>
        /// Range between two members, the counterpart of the MDX from:to syntax.
        /// </summary>
        MdxSet<TMember, TKey> XL3MdxRange(MdxMemberBase<TMember, TKey> from, MdxMemberBase<TMember, TKey> to);

        /// <summary>
        /// Three IS overloads compare strings, members or tuples; each returns a boolean expression
        /// that can feed IIf, Filter or case pairs.
        /// </summary>
        MdxBoolExpression XL3MdxIs(MdxStringExpression str1, MdxStringExpression str2);
        MdxBoolExpression XL3MdxIs(MdxMemberBase<TMember, TKey> mem1, MdxMemberBase<TMember, TKey> mem2);
        MdxBoolExpression XL3MdxIs(MdxTuple<TMember, TKey> tup1, MdxTuple<TMember, TKey> tup2);
        /// <summary>
        /// Aggregations take tuples as nested sequences, each inner sequence holding the members of
        /// one tuple, plus a value expression evaluated for each tuple; in MDX, Sum over two tuples
        /// whose values are 3 and 4 gives 7, and Avg gives 3.5.
        /// </summary>
        MdxDoubleExpression Aggregate(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value);
        MdxDoubleExpression Sum(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value);
        MdxDoubleExpression Avg(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value);
        MdxDoubleExpression Median(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value);
        MdxDoubleExpression Min(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value);
        MdxDoubleExpression Max(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, MdxDoubleExpression value);
        /// <summary>
        /// Count takes a CountFlags option instead of a value; in MDX, EXCLUDEEMPTY leaves out
        /// tuples with empty values, so three tuples with one empty count as 2.
        /// </summary>
        MdxDoubleExpression Count(IEnumerable<IEnumerable<MdxMemberBase<TMember, TKey>>> tuples, CountFlags flag);
        /// <summary>
        /// The level is passed as a string expression; Ytd, Qtd and Mtd below take only the member.
        /// </summary>
        MdxSet<TMember, TKey> PeriodsToDate(MdxStringExpression level, MdxMemberBase<TMember, TKey> member);
        MdxSet<TMember, TKey> Ytd(MdxMemberBase<TMember, TKey> member);
        MdxSet<TMember, TKey> Qtd(MdxMemberBase<TMember, TKey> member);
        MdxSet<TMember, TKey> Mtd(MdxMemberBase<TMember, TKey> member);
        /// <summary>
        /// The count is an int expression; in MDX, LastPeriods with count 3 at March returns
        /// January, February and March.
        /// </summary>
        MdxSet<TMember, TKey> LastPeriods(MdxIntExpression count, MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> OpeningPeriod(MdxStringExpression level, MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> ClosingPeriod(MdxStringExpression level, MdxMemberBase<TMember, TKey> member);
        /// <summary>
        /// The index counts periods back at the given level; in MDX, index 1 at the year level from
        /// a month gives the same month of the previous year.
        /// </summary>
        MdxMemberBase<TMember, TKey> ParallelPeriod(MdxStringExpression level, MdxIntExpression index, MdxMemberBase<TMember, TKey> member);
        /// <summary>
        /// Returns the member at the same relative position under ancestor as member holds under
        /// its own ancestor at that level.
        /// </summary>
        MdxMemberBase<TMember, TKey> Cousin(MdxMemberBase<TMember, TKey> member, MdxMemberBase<TMember, TKey> ancestor);

        /// <summary>
        /// In MDX, Head of {a,b,c,d} with 2 gives {a,b}, Tail with 2 gives {c,d}, and Subset with
        /// start 1 and count 2 gives {b,c}, because start is zero-based.
        /// </summary>
        MdxSet<TMember, TKey> Head(MdxSet<TMember, TKey> set, MdxIntExpression count);
        MdxSet<TMember, TKey> Tail(MdxSet<TMember, TKey> set, MdxIntExpression count);
        MdxSet<TMember, TKey> Subset(MdxSet<TMember, TKey> set, MdxIntExpression start, MdxIntExpression count);
        /// <summary>
        /// Ancestor and Ancestors each come in two forms: by level name as a string expression, or
        /// by int distance, where in MDX distance 1 is the parent and 0 is the member itself.
        /// </summary>
        MdxMemberBase<TMember, TKey> Ancestor(MdxMemberBase<TMember, TKey> member, MdxStringExpression level);
        MdxMemberBase<TMember, TKey> Ancestor(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance);
        MdxSet<TMember, TKey> Ancestors(MdxMemberBase<TMember, TKey> member, MdxStringExpression level);
        MdxSet<TMember, TKey> Ancestors(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance);
        /// <summary>
        /// Takes no level or distance argument, only the member.
        /// </summary>
        MdxSet<TMember, TKey> Ascendants(MdxMemberBase<TMember, TKey> member);

        /// <summary>
        /// IIf has one overload per branch type, so the result keeps that type; the object overload
        /// wraps branches of differing or unknown types into an MdxObjectExpression.
        /// </summary>
        MdxDoubleExpression IIf(MdxBoolExpression b, MdxDoubleExpression d1, MdxDoubleExpression d2);
        MdxIntExpression IIf(MdxBoolExpression b, MdxIntExpression i1, MdxIntExpression i2);
        MdxStringExpression IIf(MdxBoolExpression b, MdxStringExpression s1, MdxStringExpression s2);
        MdxBoolExpression IIf(MdxBoolExpression b, MdxBoolExpression b1, MdxBoolExpression b2);
        MdxObjectExpression IIf(MdxBoolExpression b, object o1, object o2);
        /// <summary>
        /// Takes only a double expression, so emptiness is tested on numeric values.
        /// </summary>
        MdxBoolExpression IsEmpty(MdxDoubleExpression val);
        MdxBoolExpression IsAncestor(MdxMemberBase<TMember, TKey> possibleAncestor, MdxMemberBase<TMember, TKey> member);
        MdxBoolExpression IsLeaf(MdxMemberBase<TMember, TKey> member);
        MdxBoolExpression IsSibling(MdxMemberBase<TMember, TKey> possibleSibling, MdxMemberBase<TMember, TKey> member);
        /// <summary>
        /// Takes a numerator, a denominator and the value returned when MDX Divide cannot divide,
        /// as with a zero denominator: Divide(6, 0, -1) gives -1 and Divide(6, 3, -1) gives 2.
        /// </summary>
        MdxDoubleExpression Divide(MdxDoubleExpression d1, MdxDoubleExpression d2, MdxDoubleExpression defaultValue);
        /// <summary>
        /// Returns the first non-empty value among the arguments; there is one overload for doubles
        /// and one for strings.
        /// </summary>
        MdxDoubleExpression CoalesceEmpty(params MdxDoubleExpression[] values);
        MdxStringExpression CoalesceEmpty(params MdxStringExpression[] values);

        /// <summary>
        /// StrToFlags chooses CONSTRAINED or UNCONSTRAINED parsing of the string, matching the MDX
        /// CONSTRAINED keyword.
        /// </summary>
        MdxDoubleExpression StrToValue(MdxStringExpression val, StrToFlags constrainedFlag);
        MdxMemberBase<TMember, TKey> StrToMember(MdxStringExpression val, StrToFlags constrainedFlag);

        /// <summary>
        /// Two properties whose names differ only in case, both typed double?.
        /// </summary>
        double? NULL { get; }
        double? Null { get; }
        /// <summary>
        /// Hierarchies are identified here by name strings, not by objects.
        /// </summary>
        CurrentMember<TMember, TKey> CurrentMember(string hierarchy);
        DefaultMember<TMember, TKey> DefaultMember(string hierarchy);
        /// <summary>
        /// The Item overloads pick one member from a member sequence or one tuple from a tuple
        /// sequence by an int expression index; MDX Item counts from zero.
        /// </summary>
        MdxMemberBase<TMember, TKey> Item(IEnumerable<MdxMemberBase<TMember, TKey>> items, MdxIntExpression index);
        MdxTuple<TMember, TKey> Item(IEnumerable<MdxTuple<TMember, TKey>> items, MdxIntExpression index);

        /// <summary>
        /// In MDX, Lag(m, n) equals Lead(m, -n), so Lag of March by 1 is February; NextMember and
        /// PrevMember are the cases with a count of 1.
        /// </summary>
        MdxMemberBase<TMember, TKey> Lead(MdxMemberBase<TMember, TKey> member, MdxIntExpression count);
        MdxMemberBase<TMember, TKey> Lag(MdxMemberBase<TMember, TKey> member, MdxIntExpression count);
        MdxMemberBase<TMember, TKey> NextMember(MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> PrevMember(MdxMemberBase<TMember, TKey> member);

        /// <summary>
        /// These navigation helpers each take one member and return a member, except Children and
        /// Siblings, which return sets.
        /// </summary>
        MdxMemberBase<TMember, TKey> FirstChild(MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> LastChild(MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> FirstSibling(MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> LastSibling(MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> NextSibling(MdxMemberBase<TMember, TKey> member); 
        MdxMemberBase<TMember, TKey> PrevSibling(MdxMemberBase<TMember, TKey> member);
        MdxMemberBase<TMember, TKey> Parent(MdxMemberBase<TMember, TKey> member); 
        MdxSet<TMember, TKey> Children(MdxMemberBase<TMember, TKey> member);
        MdxSet<TMember, TKey> Siblings(MdxMemberBase<TMember, TKey> member);
        /// <summary>
        /// Levels are handled as string expressions: Level returns one, and Ordinal takes one and
        /// returns its position as an int expression.
        /// </summary>
        MdxStringExpression Level(MdxMemberBase<TMember, TKey> member);
        MdxIntExpression Ordinal(MdxStringExpression level);

        /// <summary>
        /// Property accessors return string expressions, MemberKey included, so keys come back as
        /// text.
        /// </summary>
        MdxStringExpression Properties(MdxMemberBase<TMember, TKey> member, MdxStringExpression propName);
        MdxStringExpression UniqueName(MdxMemberBase<TMember, TKey> member);
        MdxStringExpression MemberCaption(MdxMemberBase<TMember, TKey> member);
        MdxStringExpression MemberName(MdxMemberBase<TMember, TKey> member);
        MdxStringExpression MemberKey(MdxMemberBase<TMember, TKey> member);

        /// <summary>
        /// Returns a plain string rather than an expression; the two overloads find the level by
        /// ordinal position or by name.
        /// </summary>
        string Levels(string hierarchy, MdxIntExpression ordinal);
        string Levels(string hierarchy, MdxStringExpression name);
        /// <summary>
        /// Takes either a hierarchy name or a level name as a string.
        /// </summary>
        MdxSet<TMember, TKey> Members(string hierarchyOrLevel);

        /// <summary>
        /// Descendants has six overloads: a member or a set as the start, combined with a level
        /// string expression, an int distance, or an untyped object for a level or distance known
        /// only at run time; DescendantsFlags chooses which levels are returned, as SELF, AFTER or
        /// LEAVES do in MDX.
        /// </summary>
        MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, object levelOrDistance, DescendantsFlags descFlag);
        MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, MdxStringExpression level, DescendantsFlags descFlag);
        MdxSet<TMember, TKey> Descendants(MdxMemberBase<TMember, TKey> member, MdxIntExpression distance, DescendantsFlags descFlag);
        MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, object levelOrDistance, DescendantsFlags descFlag);
        MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, MdxStringExpression level, DescendantsFlags descFlag);
        MdxSet<TMember, TKey> Descendants(MdxSet<TMember, TKey> set, MdxIntExpression distance, DescendantsFlags descFlag);

        /// <summary>
        /// Filter keeps the items for which the boolean expression holds.
        /// </summary>
        MdxSet<TMember, TKey> Filter(MdxSet<TMember, TKey> set, MdxBoolExpression b);
        /// <summary>
        /// With SetOperatorFlags, DISTINCT removes duplicates and ALL keeps them; in MDX, Union of
        /// {a,b} and {b,c} gives {a,b,c} with DISTINCT and {a,b,b,c} with ALL.
        /// </summary>
        MdxSet<TMember, TKey> Union(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag);
        MdxSet<TMember, TKey> Intersect(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag);
        MdxSet<TMember, TKey> Except(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2, SetOperatorFlags flag);
        /// <summary>
        /// Crossjoin accepts sets as params or as a sequence; in MDX, sets of 2 and 3 members give
        /// 6 tuples.
        /// </summary>
        MdxSet<TMember, TKey> Crossjoin(params MdxSet<TMember, TKey>[] sets);
        MdxSet<TMember, TKey> Crossjoin(IEnumerable<MdxSet<TMember, TKey>> sets);
        /// <summary>
        /// NonEmpty drops items whose value is empty, tested either against a value expression or
        /// against a second set.
        /// </summary>
        MdxSet<TMember, TKey> NonEmpty(MdxSet<TMember, TKey> set, MdxDoubleExpression value);
        MdxSet<TMember, TKey> NonEmpty(MdxSet<TMember, TKey> set1, MdxSet<TMember, TKey> set2);

        /// <summary>
        /// Takes the value as an object, plus a format string and a culture name, both as string
        /// expressions.
        /// </summary>
        MdxStringExpression Format(object obj, MdxStringExpression format, MdxStringExpression cultureName);

        /// <summary>
        /// Both map a tag string within the named hierarchy, one to a single member and the other
        /// to a set.
        /// </summary>
        MdxMemberBase<TMember, TKey> XL3TagToMember(string hierarchy, string tag);
        MdxSet<TMember, TKey> XL3TagToSet(string hierarchy, string tag);

        /// <summary>
        /// Searched CASE: pairs of condition and result plus a default; there is an overload per
        /// result type, and an object default makes the result an MdxObjectExpression.
        /// </summary>
        MdxDoubleExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue);
        MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, object defaultValue);
        MdxStringExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue);
        MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, object defaultValue);
        MdxBoolExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxBoolExpression)> pairs, MdxBoolExpression defaultValue);
        MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, MdxBoolExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SearchedCase(IEnumerable<(MdxBoolExpression, object)> pairs, object defaultValue);

        /// <summary>
        /// Switch CASE: switchValue is matched against the first element of each pair to choose
        /// that pair's result, falling back to the default; the switch value may be a double,
        /// string or bool, each combined with double, string or object results.
        /// </summary>
        MdxDoubleExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue);
        MdxStringExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxDoubleExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, MdxStringExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxDoubleExpression switchValue, IEnumerable<(MdxDoubleExpression, object)> pairs, object defaultValue);
        MdxDoubleExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue);
        MdxStringExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxDoubleExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, MdxStringExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxStringExpression switchValue, IEnumerable<(MdxStringExpression, object)> pairs, object defaultValue);
        MdxDoubleExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, MdxDoubleExpression defaultValue);
        MdxStringExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, MdxStringExpression defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxDoubleExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, MdxStringExpression)> pairs, object defaultValue);
        MdxObjectExpression XL3SwitchCase(MdxBoolExpression switchValue, IEnumerable<(MdxBoolExpression, object)> pairs, object defaultValue);

        /// <summary>
        /// Packs exactly ten condition-and-result pairs into a sequence for XL3SearchedCase; the
        /// signature has no optional parameters, so every caller passes all twenty arguments.
        /// </summary>
        IEnumerable<(MdxBoolExpression, TResult)> XL3MakeSearchedCasePairs<TResult>(
            MdxBoolExpression b0, TResult r0,
            MdxBoolExpression b1, TResult r1,
            MdxBoolExpression b2, TResult r2,
            MdxBoolExpression b3, TResult r3,
            MdxBoolExpression b4, TResult r4,
            MdxBoolExpression b5, TResult r5,
            MdxBoolExpression b6, TResult r6,
            MdxBoolExpression b7, TResult r7,
            MdxBoolExpression b8, TResult r8,
            MdxBoolExpression b9, TResult r9
            );

        /// <summary>
        /// Switch form of the same packing: ten case-value and result pairs for XL3SwitchCase,
        /// again with no optional parameters.
        /// </summary>
        IEnumerable<(TValue, TResult)> XL3MakeSwitchCasePairs<TValue, TResult>(
            TValue c0, TResult r0,
            TValue c1, TResult r1,
            TValue c2, TResult r2,
            TValue c3, TResult r3,
            TValue c4, TResult r4,
            TValue c5, TResult r5,
            TValue c6, TResult r6,
            TValue c7, TResult r7,
            TValue c8, TResult r8,
            TValue c9, TResult r9
            );

    }
}
