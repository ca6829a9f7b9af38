/*
 * Evaluates a two-operand arithmetic node on demand: GetValue converts both child expressions to
 * double? and hands them to the shared nullable arithmetic helper chosen by a one-character
 * operator.
 */
using System;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	public class MdxMathOp : MdxDoubleExpression
	{
		MdxDoubleExpression _left;
		char _op;
		MdxDoubleExpression _right;
		public MdxMathOp(MdxDoubleExpression left, char op, MdxDoubleExpression right)
		{
			_left = left;
			_op = op;
			_right = right;
		}

		public override double? GetValue()
		{
			switch (_op)
			{
				case '+':
					return MultidimensionalQueryExtensions.Add((double?)_left, (double?)_right);
				case '-':
					return MultidimensionalQueryExtensions.Subtract((double?)_left, (double?)_right);
				case '*':
					return MultidimensionalQueryExtensions.Multiply((double?)_left, (double?)_right);
				case '/':
					return MultidimensionalQueryExtensions.Divide((double?)_left, (double?)_right);
				case '%':
					return MultidimensionalQueryExtensions.Modulo((double?)_left, (double?)_right);
				case '^':
					return MultidimensionalQueryExtensions.Pow((double?)_left, (double?)_right);
				// 'n' is unary negation and reads only the left operand; the right one is not
				// read.
				case 'n':
					return MultidimensionalQueryExtensions.Negate((double?)_left);
				// An unknown operator is not rejected by the constructor; it throws here, each
				// time the value is requested.
				default:
					throw new ArgumentException("Invalid op " + _op);
			}
		}
	}
}
