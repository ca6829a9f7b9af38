/*
 * Models member references inside calculation expressions. The abstract base holds the
 * MdxFunctions object and routes each value read, as double, string, bool, object or cell, back to
 * it with itself as the argument, so the subclasses only carry what identifies a member: a unique
 * name from MDX, a hierarchy with a resolved member, or just a hierarchy for the current or
 * default member. Text feeds ToString and the debugger display. NotAMember is a single shared
 * placeholder whose reads return null.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	/// <summary>
	/// Represents a member ref in an MDX tuple - this could be several hierarchies in a single instance.
	/// </summary>
	[DebuggerDisplay("{Text}")]
	public abstract class MdxMemberBase<TMember, TKey> : MdxDoubleExpression, IConvertibleToMdxSet, IMdxValueExpression<string>, IMdxValueExpression<bool?>, IMdxValueExpression<object>, IMdxCellValue
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		/// <summary>
		/// The funcs object every value read is delegated to; NotAMember passes null here.
		/// </summary>
		internal MdxFunctions<TMember, TKey> _funcs;
		internal abstract string Text { get; }

		#region Constructor

		internal MdxMemberBase(MdxFunctions<TMember, TKey> funcs)
		{
			_funcs = funcs;
		}

		#endregion

		/// <summary>
		/// Each read passes this node to the funcs object, so how each subclass is resolved to a
		/// value is decided there.
		/// </summary>
		public override double? GetValue() => _funcs.GetDoubleValue(this);
		CellInfo IMdxCellValue.GetCellValue() => _funcs.GetValue(this);

		public override string ToString() => Text;

		#region ValueExpression Members
		string IMdxValueExpression<string>.GetValue() => _funcs.GetStringValue(this);
		bool? IMdxValueExpression<bool?>.GetValue() => _funcs.GetBoolValue(this);
		object IMdxValueExpression<object>.GetValue() => _funcs.GetObjectValue(this);
		#endregion
	}

	public class MdxMemberFromMdx<TMember, TKey> : MdxMemberBase<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		public string UniqueName { get; private set; }

		#region Constructor

		internal MdxMemberFromMdx(MdxFunctions<TMember, TKey> funcs, string un) : base(funcs)
		{
			UniqueName = un;
		}

		#endregion

		internal override string Text => UniqueName;
	}

	public class MdxMemberFromMember<TMember, TKey> : MdxMemberBase<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		#region Constructor

		internal MdxMemberFromMember(MdxFunctions<TMember, TKey> funcs, string hierarchy, TMember member) : base(funcs)
		{
			Hierarchy = hierarchy;
			Member = member;
		}

		#endregion

		internal string Hierarchy { get; private set; }
		internal TMember Member { get; private set; }

		/// <summary>
		/// With hierarchy "[Date]" and a member keyed 2020 captioned "CY 2020", this gives "[Date]
		/// - 2020 (CY 2020)".
		/// </summary>
		internal override string Text => $"{Hierarchy} - {Member.Key} ({Member.Caption})";
	}

	public class CurrentMember<TMember, TKey> : MdxMemberBase<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		#region Constructor

		internal CurrentMember(MdxFunctions<TMember, TKey> funcs, string hierarchy) : base(funcs)
		{
			Hierarchy = hierarchy;
		}
		#endregion

		internal string Hierarchy { get; private set; }

		internal override string Text => $"{Hierarchy} - CurrentMember";
	}

	public class DefaultMember<TMember, TKey> : MdxMemberBase<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		#region Constructor
		internal DefaultMember(MdxFunctions<TMember, TKey> funcs, string hierarchy) : base(funcs)
		{
			Hierarchy = hierarchy;
		}
		#endregion

		internal string Hierarchy { get; private set; }

		internal override string Text => $"{Hierarchy} - DefaultMember";
	}

	/// <summary>
	/// Lists the interfaces again so its explicit implementations replace the base ones, which
	/// would otherwise call through the null funcs object.
	/// </summary>
	public class NotAMember<TMember, TKey> : MdxMemberBase<TMember, TKey>, IMdxValueExpression<string>, IMdxValueExpression<bool?>, IMdxValueExpression<object>, IMdxCellValue
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		/// <summary>
		/// One instance per closed generic type; the private constructor keeps it the only one.
		/// </summary>
		public static NotAMember<TMember, TKey> Instance { get; } = new NotAMember<TMember, TKey>();


		public override double? GetValue() => null;

		CellInfo IMdxCellValue.GetCellValue() => null;
		string IMdxValueExpression<string>.GetValue() => null;

		bool? IMdxValueExpression<bool?>.GetValue() => null;

		object IMdxValueExpression<object>.GetValue() => null;
		internal override string Text => "NotAMember";

		#region Constructor
		private NotAMember() : base(null)
		{
		}
		#endregion

	}
}
