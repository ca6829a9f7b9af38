/*
 * Typed expression wrappers for double, bool, string, int and object values, each with an abstract
 * GetValue, a boxing GetBoxedValue and a delegate-backed subclass. The overloaded operators
 * compute nothing: they return new expressions that capture their operands and evaluate them each
 * time GetValue is called on the result. The comparison operators return MdxBoolExpression rather
 * than bool, so Equals and GetHashCode stay reference-based. MdxValueExpression.FromObject wraps
 * raw values as constants.
 */
using System;

using TalmeVio.Core;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    /// <summary> Statically type code as an expression can return a value. </summary>
    public interface IMdxValueExpression
    {
        /// <summary>
        /// Lets callers read a value without knowing its static type.
        /// </summary>
        object GetBoxedValue();
    }

    /// <summary> Statically type code as an expression can return a value. </summary>
    /// <typeparam name="T"> The type of the return value.  All expressions can return null!! </typeparam>
    public interface IMdxValueExpression<out T> : IMdxValueExpression
    {
        /// <summary>
        /// The out parameter lets an IMdxValueExpression&lt;string&gt; be used as an
        /// IMdxValueExpression&lt;object&gt;. That variance does not extend to nullable value types
        /// such as double?.
        /// </summary>
        new T GetValue();
    }

    /// <summary> Static access for <see cref="IMdxValueExpression"/>. </summary>
    public static class MdxValueExpression
    {
        /// <summary>
        /// The operand's static type is the interface, so the overloaded == operators are not used
        /// and this is a plain null-reference test.
        /// </summary>
        internal static bool IsNullRef(IMdxValueExpression obj) => obj == null;

        internal static IMdxValueExpression FromObject(object obj)
        {
            // Existing expressions are returned unchanged. For example, 3 gives an MdxIntConstant
            // and 3.0 gives an MdxDoubleConstant. Other types, such as long or decimal, fall to
            // default and return null, the same result as a null input.
            switch (obj)
            {
                case null: return null;
                case IMdxValueExpression res_v: return res_v;
                case string res_s: return new MdxStringConstant(res_s);
                case int res_i: return new MdxIntConstant(res_i);
                case double res_d: return new MdxDoubleConstant(res_d);
                case bool res_b: return new MdxBoolConstant(res_b);
                default: return null;
            }
        }
    }

    /// <summary> Base class for <see cref="MdxDoubleConstant"/> and <see cref="MdxDoubleFuncExpression"/>.</summary>
    public abstract class MdxDoubleExpression : IMdxValueExpression<double?>
    {
        public abstract double? GetValue();
        /// <summary>
        /// Boxes the nullable result, so a null value gives a null object and 2.5 gives a boxed
        /// double.
        /// </summary>
        public object GetBoxedValue() => GetValue();

        #region operator overloading

        /// <summary>
        /// Builds an MdxMathOp node that holds both operands and the operator character.
        /// </summary>
        public static MdxDoubleExpression operator +(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxMathOp(a, '+', b);
        public static MdxDoubleExpression operator -(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxMathOp(a, '-', b);
        public static MdxDoubleExpression operator *(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxMathOp(a, '*', b);
        public static MdxDoubleExpression operator /(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxMathOp(a, '/', b);
        public static MdxDoubleExpression operator %(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxMathOp(a, '%', b);
        public static MdxDoubleExpression operator ^(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxMathOp(a, '^', b);
        /// <summary>
        /// The 'n' character with a null right operand marks negation.
        /// </summary>
        public static MdxDoubleExpression operator -(MdxDoubleExpression a) => new MdxMathOp(a, 'n', null); // Unary minus

        /// <summary>
        /// These use lifted nullable comparison. == is true only when both values are null or both
        /// are equal, and &lt;, &gt;, &lt;= and &gt;= are false whenever either side is null. For
        /// example, null &lt; 5 gives false and null == null gives true.
        /// </summary>
        public static MdxBoolExpression operator ==(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 == b1; });
        public static MdxBoolExpression operator !=(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 != b1; });
        public static MdxBoolExpression operator < (MdxDoubleExpression a, MdxDoubleExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 <  b1; });
        public static MdxBoolExpression operator > (MdxDoubleExpression a, MdxDoubleExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 >  b1; });
        public static MdxBoolExpression operator <=(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 <= b1; });
        public static MdxBoolExpression operator >=(MdxDoubleExpression a, MdxDoubleExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 >= b1; });

        /// <summary>
        /// Evaluates the expression immediately, unlike the operators above.
        /// </summary>
        public static implicit operator double? (MdxDoubleExpression t) => t.GetValue();
        /// <summary>
        /// Truthiness is left to MdxVbaFunctions.CBool and applied each time the result is
        /// evaluated.
        /// </summary>
        public static implicit operator MdxBoolExpression(MdxDoubleExpression t)  => new MdxBoolFuncExpression(() => MdxVbaFunctions.CBool(t));
        public static implicit operator MdxDoubleExpression(double? d)            => new MdxDoubleConstant(d);
        /// <summary>
        /// For example, 7 becomes the constant 7.0, and null stays null.
        /// </summary>
        public static implicit operator MdxDoubleExpression(int? i)               => new MdxDoubleConstant(i == null ? (double?)null : (double)i );
        /// <summary>
        /// Calls i.GetValue twice on each evaluation, once for the null test and once for the
        /// value.
        /// </summary>
        public static implicit operator MdxDoubleExpression(MdxIntExpression i)   => new MdxDoubleFuncExpression( () => i.GetValue() == null ? (double?)null : (double)i.GetValue());

        /// <summary>
        /// Converts the double side with CBool first, then compares the two nullable bools.
        /// </summary>
        public static MdxBoolExpression operator ==(MdxDoubleExpression a, MdxBoolExpression b) => new MdxBoolFuncExpression(() => { var a1 = MdxVbaFunctions.CBool(a); var b1 = b.GetValue(); return a1 == b1; }); 
        public static MdxBoolExpression operator !=(MdxDoubleExpression a, MdxBoolExpression b) => new MdxBoolFuncExpression(() => { var a1 = MdxVbaFunctions.CBool(a); var b1 = b.GetValue(); return a1 != b1; });
        /// <summary>
        /// Compares the CStr text of the double with the string using plain ==, not the
        /// case-insensitive rule of the string-to-string operator.
        /// </summary>
        public static MdxBoolExpression operator ==(MdxDoubleExpression a, MdxStringExpression s) => new MdxBoolFuncExpression(() => MdxVbaFunctions.CStr(a) == s.GetValue());
        public static MdxBoolExpression operator !=(MdxDoubleExpression a, MdxStringExpression s) => new MdxBoolFuncExpression(() => MdxVbaFunctions.CStr(a) != s.GetValue());

        /// <summary>
        /// Reference equality is kept because == here builds an expression instead of comparing
        /// objects; use Equals or ReferenceEquals to compare instances.
        /// </summary>
        public override bool Equals(object obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();
        #endregion operator overloading
    }

    public class MdxDoubleFuncExpression : MdxDoubleExpression
    {
        /// <summary>
        /// Invoked on every GetValue call; results are not cached.
        /// </summary>
        private readonly Func<double?> _func;
        internal MdxDoubleFuncExpression(Func<double?> func) 
        {
            _func = func;
        }
        public override double? GetValue() => _func();
    }

    /// <summary> Base class for <see cref="MdxBoolConstant"/> and <see cref="MdxBoolFuncExpression"/>.</summary>
    public abstract class MdxBoolExpression : IMdxValueExpression<bool?>
    {
        public abstract bool? GetValue();
        public object GetBoxedValue() => GetValue();


        #region operator overloading

        public static MdxBoolExpression operator ==(MdxBoolExpression a, MdxBoolExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 == b1; });
        public static MdxBoolExpression operator !=(MdxBoolExpression a, MdxBoolExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 != b1; });

        /// <summary>
        /// Null stays null, so negation follows three-valued logic.
        /// </summary>
        public static MdxBoolExpression operator !(MdxBoolExpression a)                       => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); return a1 == null ? (bool?)null : !a1; });
        /// <summary>
        /// Builds an MdxBoolOp node that holds both operands and the operator character.
        /// </summary>
        public static MdxBoolExpression operator &(MdxBoolExpression a, MdxBoolExpression b)  => new MdxBoolOp(a, '&', b);
        public static MdxBoolExpression operator |(MdxBoolExpression a, MdxBoolExpression b)  => new MdxBoolOp(a, '|', b);

        /// <summary>
        /// Together with &amp;, these let &amp;&amp; and || be used: a &amp;&amp; b returns a
        /// unchanged when its value is false, and otherwise builds a &amp; b. A null value is
        /// neither true nor false, so a null left side still builds the combined expression. Unlike
        /// the other operators, these evaluate the operand immediately.
        /// </summary>
        public static bool operator true(MdxBoolExpression x)   => x.GetValue() == true;
        public static bool operator false(MdxBoolExpression x)  => x.GetValue() == false;

        /// <summary>
        /// Evaluates immediately.
        /// </summary>
        public static implicit operator bool?(MdxBoolExpression t) => t.GetValue();
        public static implicit operator MdxBoolExpression(bool b)  => new MdxBoolConstant(b);

        public override bool Equals(object obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();
        #endregion operator overloading
    }

    public class MdxBoolFuncExpression : MdxBoolExpression
    {
        private readonly Func<bool?> _func;
        internal MdxBoolFuncExpression(Func<bool?> func) 
        {
            _func = func;
        }
        public override bool? GetValue() => _func();
    }

    /// <summary> Base class for <see cref="MdxStringConstant"/> and <see cref="MdxStringFuncExpression"/>.</summary>
    public abstract class MdxStringExpression : IMdxValueExpression<string>
    {
        public abstract string GetValue();
        public object GetBoxedValue() => GetValue();

        #region operator overloading

        /// <summary>
        /// Each operand is evaluated at read time. Null concatenates as empty, so null + "x" gives
        /// "x".
        /// </summary>
        public static MdxStringExpression operator +(MdxStringExpression a, MdxStringExpression b) => new MdxStringFuncExpression(() => a.GetValue() + b.GetValue());
        /// <summary>
        /// Ordinal and case-insensitive, so "abc" equals "ABC" and two nulls are equal.
        /// </summary>
        public static MdxBoolExpression operator ==(MdxStringExpression a, MdxStringExpression b) => new MdxBoolFuncExpression(() => string.Equals(a.GetValue(), b.GetValue(), StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Builds the == expression inside the delegate and applies ! to it. Because that
        /// comparison never yields null, the result is a plain negation.
        /// </summary>
        public static MdxBoolExpression operator !=(MdxStringExpression a, MdxStringExpression b) => new MdxBoolFuncExpression(() => !(a==b));

        public static implicit operator string(MdxStringExpression t) => t.GetValue();
        public static implicit operator MdxStringExpression(string s) => new MdxStringConstant(s);

        public override bool Equals(object obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Evaluates the expression, so this can return null.
        /// </summary>
        public override string ToString() => GetValue();

        #endregion operator overloading
    }

    public class MdxStringFuncExpression : MdxStringExpression
    {
        private readonly Func<string> _func;
        internal MdxStringFuncExpression(Func<string> func) 
        {
            _func = func;
        }
        public override string GetValue() => _func();
    }

    /// <summary> Base class for <see cref="MdxIntConstant"/> and <see cref="MdxIntFuncExpression"/>.</summary>
    public abstract class MdxIntExpression : IMdxValueExpression<int?>
    {
        public abstract int? GetValue();
        public object GetBoxedValue() => GetValue();

        #region operator overloading

        /// <summary>
        /// Same lifted nullable semantics as the double comparisons: any comparison with null is
        /// false except null == null.
        /// </summary>
        public static MdxBoolExpression operator ==(MdxIntExpression a, MdxIntExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 == b1; });
        public static MdxBoolExpression operator !=(MdxIntExpression a, MdxIntExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 != b1; });
        public static MdxBoolExpression operator < (MdxIntExpression a, MdxIntExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 <  b1; });
        public static MdxBoolExpression operator > (MdxIntExpression a, MdxIntExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 >  b1; });
        public static MdxBoolExpression operator <=(MdxIntExpression a, MdxIntExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 <= b1; });
        public static MdxBoolExpression operator >=(MdxIntExpression a, MdxIntExpression b) => new MdxBoolFuncExpression(() => { var a1 = a.GetValue(); var b1 = b.GetValue(); return a1 >= b1; });

        public static implicit operator int? (MdxIntExpression t) => t.GetValue();
        /// <summary>
        /// Wraps the value, including null, as a constant.
        /// </summary>
        public static implicit operator MdxIntExpression(int? i) => new MdxIntConstant(i);

        public override bool Equals(object obj) => base.Equals(obj);
        public override int GetHashCode() => base.GetHashCode();

        #endregion operator overloading
    }

    public class MdxIntFuncExpression : MdxIntExpression
    {
        private readonly Func<int?> _func;
        internal MdxIntFuncExpression(Func<int?> func) 
        {
            _func = func;
        }
        public override int? GetValue() => _func();
    }

    /// <summary> Returns any MDX Value.  Note that for Members this returns the unquoted name </summary>
    public abstract class MdxObjectExpression : IMdxValueExpression<object>
    {
        public abstract object GetValue();
        public object GetBoxedValue() => GetValue();
    }

    /// <summary> Calls a delegate that returns an object. </summary>
    public class MdxObjectFuncExpression : MdxObjectExpression
    {
        private readonly Func<object> _func;
        internal MdxObjectFuncExpression(Func<object> func) 
        {
            _func = func;
        }
        /// <summary>
        /// Called on every read; nothing is cached.
        /// </summary>
        public override object GetValue() => _func();
    }
}
