/*
 * Lets calculation code call MDX-style functions as extension methods on hierarchy names, members,
 * levels and sequences, so a chain such as a hierarchy string's CurrentMember followed by
 * PrevMember reads left to right like MDX. Each extension method is a single expression that
 * forwards its receiver and arguments, in the same order, to the matching method of the
 * IMdxFunctions instance passed in. None of them adds checks, so results, errors and null handling
 * all come from that instance. No method stores the funcs object, so every step of a chain has to
 * be given it again. A small internal helper formats values with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Extensions;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	/// <summary>
	/// Overloads come in pairs for string and MdxStringExpression receivers, so either a literal
	/// hierarchy name or a computed string expression can start a chain; the MdxStringExpression
	/// versions cast the receiver to string before forwarding.
	/// </summary>
	public static class MdxFunctionsExtensions
	{
		#region MdxValueExpression Members

		/// <summary>
		/// Returns whatever CurrentMember node the funcs object builds for this hierarchy name;
		/// nothing is resolved here.
		/// </summary>
		public static CurrentMember<TMember, TKey> CurrentMember<TMember, TKey>(this string hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.CurrentMember(hierarchy);

		public static CurrentMember<TMember, TKey> CurrentMember<TMember, TKey>(this MdxStringExpression hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.CurrentMember((string)hierarchy);

		public static DefaultMember<TMember, TKey> DefaultMember<TMember, TKey>(this string hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.DefaultMember(hierarchy);

		public static DefaultMember<TMember, TKey> DefaultMember<TMember, TKey>(this MdxStringExpression hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.DefaultMember((string)hierarchy);

		#endregion

		#region MdxMemberExpression Members

		/// <summary>
		/// Item picks one element of a member or tuple sequence by a position that is itself an
		/// expression object, so the funcs object decides when the index is evaluated and how
		/// out-of-range positions behave.
		/// </summary>
		public static MdxMemberBase<TMember, TKey> Item<TMember, TKey>(this IEnumerable<MdxMemberBase<TMember, TKey>> items, IMdxFunctions<TMember, TKey> mdxFuncs, MdxIntExpression index)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Item(items, index);

		public static MdxTuple<TMember, TKey> Item<TMember, TKey>(this IEnumerable<MdxTuple<TMember, TKey>> items, IMdxFunctions<TMember, TKey> mdxFuncs, MdxIntExpression index)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Item(items, index);

		#region Relative Navigation Functions

		/// <summary>
		/// Lead and Lag pass the step count through unchanged; direction and edge behaviour, such
		/// as stepping past the first or last member, are left to the funcs implementation.
		/// </summary>
		public static MdxMemberBase<TMember, TKey> Lead<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs, MdxIntExpression count)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Lead(member, count);

		public static MdxMemberBase<TMember, TKey> Lag<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs, MdxIntExpression count)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Lag(member, count);

		/// <summary>
		/// The single-step navigation methods from here to Parent take only the member and the
		/// funcs object and return another MdxMemberBase, so their results can be chained further
		/// with these same extensions.
		/// </summary>
		public static MdxMemberBase<TMember, TKey> NextMember<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.NextMember(member);

		public static MdxMemberBase<TMember, TKey> PrevMember<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.PrevMember(member);

		public static MdxMemberBase<TMember, TKey> FirstChild<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.FirstChild(member);

		public static MdxMemberBase<TMember, TKey> LastChild<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.LastChild(member);

		public static MdxMemberBase<TMember, TKey> FirstSibling<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.FirstSibling(member);

		public static MdxMemberBase<TMember, TKey> LastSibling<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.LastSibling(member);

		public static MdxMemberBase<TMember, TKey> NextSibling<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.NextSibling(member);

		public static MdxMemberBase<TMember, TKey> PrevSibling<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.PrevSibling(member);

		public static MdxMemberBase<TMember, TKey> Parent<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Parent(member);

		#endregion

		#region Set based Navigation Functions

		/// <summary>
		/// Children and Siblings return an MdxSet rather than a member, so a chain that reaches
		/// them leaves member navigation and continues with set operations.
		/// </summary>
		public static MdxSet<TMember, TKey> Children<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Children(member);

		public static MdxSet<TMember, TKey> Siblings<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Siblings(member);

		#endregion

		#region Member Based Functions

		/// <summary>
		/// Level returns an MdxStringExpression, which Ordinal below accepts as its receiver, so
		/// member.Level(f).Ordinal(f) yields the level's position as an int expression.
		/// </summary>
		public static MdxStringExpression Level<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Level(member);

		public static MdxIntExpression Ordinal<TMember, TKey>(this MdxStringExpression level, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Ordinal(level);

		/// <summary>
		/// The property name is an expression too, so it can be computed; the result is a string
		/// expression, like the unique name, caption, name and key readers that follow.
		/// </summary>
		public static MdxStringExpression Properties<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs, MdxStringExpression propName)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Properties(member, propName);

		public static MdxStringExpression UniqueName<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.UniqueName(member);

		public static MdxStringExpression MemberCaption<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.MemberCaption(member);

		public static MdxStringExpression MemberName<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.MemberName(member);

		public static MdxStringExpression MemberKey<TMember, TKey>(this MdxMemberBase<TMember, TKey> member, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.MemberKey(member);

		#endregion

		#region Dimension Based Functions

		/// <summary>
		/// Levels finds a level of a hierarchy by ordinal or by name and, unlike most methods here,
		/// returns a plain string, which can be passed straight to the string overload of Members.
		/// </summary>
		public static string Levels<TMember, TKey>(this string hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs, MdxIntExpression ordinal)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Levels(hierarchy, ordinal);

		public static string Levels<TMember, TKey>(this MdxStringExpression hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs, MdxIntExpression ordinal)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Levels((string)hierarchy, ordinal);

		public static string Levels<TMember, TKey>(this string hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs, MdxStringExpression name)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Levels(hierarchy, name);

		public static string Levels<TMember, TKey>(this MdxStringExpression hierarchy, IMdxFunctions<TMember, TKey> mdxFuncs, MdxStringExpression name)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Levels((string)hierarchy, name);

		#endregion

		#region Set Operation and Generation Functions

		public static MdxSet<TMember, TKey> Members<TMember, TKey>(this string hierarchyOrLevel, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Members(hierarchyOrLevel);

		public static MdxSet<TMember, TKey> Members<TMember, TKey>(this MdxStringExpression hierarchyOrLevel, IMdxFunctions<TMember, TKey> mdxFuncs)
			where TMember : IMember<TKey>
			where TKey : IEquatable<TKey>
			=> mdxFuncs.Members((string)hierarchyOrLevel);

		#endregion

		#endregion
	}

	static class MdxFunctionUtilities
	{
		/// <summary>
		/// Formats IFormattable values with a null format and the invariant culture, so 1.5 becomes
		/// "1.5" even under a culture with a decimal comma; other objects use their own ToString,
		/// and a null value yields null instead of throwing.
		/// </summary>
		internal static string ToInvariantString(this object value)
			=> value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
	}
}
