/*
 * Leaf and operator nodes of a small expression tree. Each constant returns exactly the value it
 * was built with, and MdxBoolOp combines two boolean subexpressions with '&' or '|'.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	#region Bool Types
	public class MdxBoolOp : MdxBoolExpression
	{
		private MdxBoolExpression _left;
		private char _op;
		private MdxBoolExpression _right;

		public MdxBoolOp(MdxBoolExpression left, char op, MdxBoolExpression right)
		{
			this._left = left;
			this._op = op;
			this._right = right;
		}

		/// <summary>
		/// An op other than '&amp;' or '|' is detected only here, at evaluation, and not in the
		/// constructor.
		/// </summary>
		public override bool? GetValue()
		{
			switch (_op)
			{
				case '&':
					return And(_left, _right);
				case '|':
					return Or(_left, _right);
				default:
					throw new ArgumentException("Invalid op " + _op);
			}
		}

		/// <summary>
		/// Null on either side counts as false, so And(null, true) is false and Or(null, true) is
		/// true; the result is never null.
		/// </summary>
		private bool And(bool? left, bool? right)
		{
			return left.GetValueOrDefault() && right.GetValueOrDefault();
		}

		private bool Or(bool? left, bool? right)
		{
			return left.GetValueOrDefault() || right.GetValueOrDefault();
		}
	}

	public class MdxDoubleConstant : MdxDoubleExpression
	{
		/// <summary>
		/// A nullable constant keeps null as a legitimate value and hands it back unchanged.
		/// </summary>
		private readonly double? _dbl;

		public MdxDoubleConstant(double? dbl)
		{
			this._dbl = dbl;
		}

		public override double? GetValue()
		{
			return _dbl;
		}
	}

	public class MdxBoolConstant : MdxBoolExpression
	{
		private readonly bool? _bln;

		public MdxBoolConstant(bool? bln)
		{
			this._bln = bln;
		}

		public override bool? GetValue()
		{
			return _bln;
		}
	}

	public class MdxStringConstant : MdxStringExpression
	{
		private readonly string _str;

		public MdxStringConstant(string str)
		{
			this._str = str;
		}

		public override string GetValue()
		{
			return _str;
		}
	}

	public class MdxIntConstant : MdxIntExpression
	{
		private readonly int? _int;

		public MdxIntConstant(int? i)
		{
			this._int = i;
		}

		public override int? GetValue()
		{
			return _int;
		}
	}

	public class MdxObjectConstant : MdxObjectExpression
	{
		private readonly object _obj;

		public MdxObjectConstant(object o)
		{
			this._obj = o;
		}

		public override object GetValue()
		{
			return _obj;
		}
	}
	#endregion
}
