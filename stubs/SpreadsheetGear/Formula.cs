// Stands in for SpreadsheetGear's calculation engine: a small evaluator of the formulas the project's workbooks hold:
// constants, cell and range references (Sheet!A1:B2), defined names, + - * / ^ & and comparisons, and calls of the
// registered worksheet functions (CustomFunctions.Function) plus SUM and IF. It is not a full formula language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SpreadsheetGear.CustomFunctions;

namespace SpreadsheetGear
{
    internal class Formula
    {
        private static readonly Regex Token = new Regex(
            @"\s*(?:(?<str>""(?:[^""]|"""")*"")|(?<err>#(?:NULL!|DIV/0!|VALUE!|REF!|NAME\?|NUM!|N/A))|(?<num>\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)" +
            @"|(?<ref>(?:(?:'(?:[^']|'')+'|[A-Za-z_][\w.]*)!)?\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?(?![\w(]))" +
            @"|(?<name>[A-Za-z_\\][\w.]*)|(?<op><>|<=|>=|[-+*/^&=<>(),%:]))", RegexOptions.Compiled);

        private readonly Worksheet _sheet;
        private readonly int _row, _column;
        private readonly List<(string Kind, string Text)> _tokens = new List<(string, string)>();
        private int _pos;

        private Formula(Worksheet sheet, string text, int row, int column)
        {
            _sheet = sheet; _row = row; _column = column;
            int at = 0;
            while (at < text.Length)
            {
                var m = Token.Match(text, at);
                if (!m.Success || m.Index != at) throw new FormatException("Cannot read formula: " + text);
                var g = new[] { "str", "err", "num", "ref", "name", "op" }.First(k => m.Groups[k].Success);
                _tokens.Add((g, m.Groups[g].Value));
                at += m.Length;
                while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
            }
        }

        /// <summary>Evaluates a formula (without its '=') as if it stood in the given cell; a reference gives a Range.</summary>
        internal static object Evaluate(Worksheet sheet, string text, int row, int column)
        {
            var f = new Formula(sheet, text, row, column);
            var result = f.Compare();
            if (f._pos < f._tokens.Count) throw new FormatException("Unexpected '" + f._tokens[f._pos].Text + "' in formula: " + text);
            return result;
        }

        /// <summary>The value of a cell: its constant, or its formula's result (evaluated again after a change or Calculate).</summary>
        internal static object CellValue(Worksheet sheet, Cell cell)
        {
            if (cell.Formula == null) return cell.Value;
            var set = sheet.Book.Set;
            if (cell.ResultGeneration == set.Generation || cell.Calculating) return cell.Result;
            cell.Calculating = true;
            try
            {
                object result;
                try { result = Scalar(Evaluate(sheet, cell.Formula.Substring(1), cell.Row, cell.Column)); }
                catch (FormatException) { result = ValueError.Name; }
                cell.Result = result;
                cell.ResultGeneration = set.Generation;
                return result;
            }
            finally { cell.Calculating = false; }
        }

        /// <summary>The single value of a result: a range gives its top-left cell, an array its first element.</summary>
        internal static object Scalar(object value)
        {
            if (value is Range r) { var c = r.Sheet.GetCell(r.R1, r.C1, false); return c == null ? null : CellValue(r.Sheet, c); }
            if (value is object[,] a) return a.Length == 0 ? null : a[0, 0];
            return value;
        }

        internal static string Text(object value, string numberFormat)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "TRUE" : "FALSE";
                case ValueError e: return ErrorText(e);
                // Only the part of the number format before the first ';' is used, with quotes
                // removed, as a .NET format string, so negative, zero and date sections are not
                // applied the way SpreadsheetGear applies them.
                case double d: return numberFormat == null || numberFormat == "General" ? d.ToString(CultureInfo.CurrentCulture) : d.ToString(numberFormat.Replace("\"", "").Split(';')[0], CultureInfo.CurrentCulture);
                default: return value.ToString();
            }
        }

        internal static string ErrorText(ValueError e) =>
            e == ValueError.Null ? "#NULL!" : e == ValueError.Div0 ? "#DIV/0!" : e == ValueError.Value ? "#VALUE!" : e == ValueError.Ref ? "#REF!" :
            e == ValueError.Name ? "#NAME?" : e == ValueError.Num ? "#NUM!" : "#N/A";

        /// <summary>A typed-in constant: number, TRUE/FALSE, error text or text.</summary>
        internal static object Parse(string text, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (double.TryParse(text, NumberStyles.Float, culture, out var d)) return d;
            if (bool.TryParse(text, out var b)) return b;
            foreach (ValueError e in Enum.GetValues(typeof(ValueError)))
                if (e != ValueError.None && ErrorText(e) == text) return e;
            return text;
        }

        internal static string ColumnName(int column)
        {
            string s = "";
            for (column++; column > 0; column = (column - 1) / 26) s = (char)('A' + (column - 1) % 26) + s;
            return s;
        }

        private string Peek => _pos < _tokens.Count && _tokens[_pos].Kind == "op" ? _tokens[_pos].Text : null;

        private object Compare()
        {
            var left = Concat();
            while (Peek is string op && (op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">="))
            {
                _pos++;
                object a = Scalar(left), b = Scalar(Concat());
                // Two operands that are not both numbers are compared as text here, so =5="5"
                // gives TRUE and an error is compared by its text instead of being returned. In
                // SpreadsheetGear, as in Excel, a number never equals text, and an error operand
                // makes the comparison give that error.
                int c = a is double x && b is double y ? x.CompareTo(y) : string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
                left = op == "=" ? c == 0 : op == "<>" ? c != 0 : op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
            }
            return left;
        }

        private object Concat()
        {
            var left = Sum();
            // An error operand is joined as its error text here, so ="a"&#N/A gives "a#N/A", where
            // SpreadsheetGear, like Excel, returns #N/A.
            while (Peek == "&") { _pos++; left = Text(Scalar(left), null) + Text(Scalar(Sum()), null); }
            return left;
        }

        private object Sum()
        {
            var left = Product();
            while (Peek == "+" || Peek == "-") { var op = _tokens[_pos++].Text; left = Arith(left, Product(), op); }
            return left;
        }

        private object Product()
        {
            var left = Power();
            while (Peek == "*" || Peek == "/") { var op = _tokens[_pos++].Text; left = Arith(left, Power(), op); }
            return left;
        }

        private object Power()
        {
            var left = Unary();
            while (Peek == "^") { _pos++; left = Arith(left, Unary(), "^"); }
            return left;
        }

        private object Unary()
        {
            if (Peek == "-") { _pos++; return Arith(0d, Unary(), "-"); }
            if (Peek == "+") { _pos++; return Unary(); }
            var value = Primary();
            while (Peek == "%") { _pos++; value = Arith(value, 100d, "/"); }
            return value;
        }

        private static object Arith(object a, object b, string op)
        {
            a = Scalar(a); b = Scalar(b);
            if (a is ValueError) return a;
            if (b is ValueError) return b;
            if (!ToNumber(a, out var x) || !ToNumber(b, out var y)) return ValueError.Value;
            if (op == "/" && y == 0) return ValueError.Div0;
            // Math.Pow gives 1 for 0^0, where SpreadsheetGear, like Excel, gives #NUM!.
            return op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : op == "/" ? x / y : Math.Pow(x, y);
        }

        internal static bool ToNumber(object v, out double d)
        {
            d = 0;
            switch (v)
            {
                case null: return true;
                case double n: d = n; return true;
                case bool b: d = b ? 1 : 0; return true;
                case string s: return s.Length == 0 || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d);
                default: return false;
            }
        }

        private object Primary()
        {
            if (_pos >= _tokens.Count) throw new FormatException("Formula ends early");
            var (kind, text) = _tokens[_pos++];
            switch (kind)
            {
                case "num": return double.Parse(text, CultureInfo.InvariantCulture);
                case "str": return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
                case "err": return Parse(text, CultureInfo.InvariantCulture);
                case "ref": return Reference(text);
                case "name":
                    if (Peek == "(") { _pos++; return Call(text); }
                    if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
                    if (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
                    var name = _sheet.Book.NameItems[text];
                    return name == null ? (object)ValueError.Name : Evaluate(_sheet, name.RefersTo.TrimStart('='), _row, _column);
            }
            if (text == "(") { var v = Compare(); Expect(")"); return v; }
            throw new FormatException("Unexpected '" + text + "'");
        }

        private void Expect(string op)
        {
            if (Peek != op) throw new FormatException("Expected '" + op + "'");
            _pos++;
        }

        private Range Reference(string text)
        {
            var sheet = _sheet;
            int bang = text.LastIndexOf('!');
            if (bang > 0)
            {
                string name = text.Substring(0, bang).Trim('\'').Replace("''", "'");
                sheet = (Worksheet)_sheet.Book.SheetItems[name];
                if (sheet == null) throw new FormatException("No sheet " + name);
                text = text.Substring(bang + 1);
            }
            var parts = text.Replace("$", "").Split(':');
            var (r1, c1) = Cell(parts[0]);
            var (r2, c2) = parts.Length > 1 ? Cell(parts[1]) : (r1, c1);
            return new Range(sheet, r1, c1, r2, c2);
        }

        private static (int, int) Cell(string a1)
        {
            int i = 0, column = 0;
            for (; i < a1.Length && char.IsLetter(a1[i]); i++) column = column * 26 + char.ToUpperInvariant(a1[i]) - 'A' + 1;
            return (int.Parse(a1.Substring(i), CultureInfo.InvariantCulture) - 1, column - 1);
        }

        private object Call(string name)
        {
            var args = new List<object>();
            if (Peek == ")") _pos++;
            else
            {
                while (true)
                {
                    args.Add(Peek == "," || Peek == ")" ? null : Compare());
                    if (Peek == ",") { _pos++; continue; }
                    Expect(")");
                    break;
                }
            }
            string bare = name.StartsWith("_xll.", StringComparison.OrdinalIgnoreCase) ? name.Substring(5) : name;
            if (_sheet.Book.Set.Functions.TryGetValue(name, out var function) || _sheet.Book.Set.Functions.TryGetValue(bare, out function))
            {
                var result = new Value();
                function.Evaluate(new Arguments(this, name, args), result);
                return result.Object;
            }
            // Of the built-in worksheet functions only SUM and IF are computed here; any other,
            // such as AVERAGE, gives #NAME?, where SpreadsheetGear computes it.
            switch (name.ToUpperInvariant())
            {
                case "SUM":
                    double sum = 0;
                    // Only numbers are added here, so TRUE or numeric text typed straight into SUM
                    // is skipped and SUM(TRUE,1) gives 1, where SpreadsheetGear, like Excel, gives
                    // 2.
                    foreach (var v in args.SelectMany(Values))
                        if (v is double d) sum += d; else if (v is ValueError) return v;
                    return sum;
                case "IF":
                    var test = Scalar(args[0]);
                    // A condition that is non-numeric text or an error takes the false branch
                    // here, where SpreadsheetGear, like Excel, gives #VALUE! or that error.
                    return ToNumber(test, out var t) && t != 0 ? (args.Count > 1 ? args[1] : true) : (args.Count > 2 ? args[2] : false);
            }
            return ValueError.Name;
        }

        private static IEnumerable<object> Values(object arg)
        {
            if (arg is Range r)
                return r.Sheet.Cells_.Values.Where(c => c.Row >= r.R1 && c.Row <= r.R2 && c.Column >= r.C1 && c.Column <= r.C2).Select(c => CellValue(r.Sheet, c)).ToList();
            if (arg is object[,] a) return a.Cast<object>();
            return new[] { arg };
        }

        /// <summary>The arguments of one call of a registered function, as the function reads them.</summary>
        private class Arguments : IArguments
        {
            private readonly Formula _formula;
            private readonly List<object> _args;

            internal Arguments(Formula formula, string name, List<object> args) { _formula = formula; CurrentFunctionName = name; _args = args; }

            public int Count => _args.Count;
            public IValue this[int index] => Arg(index);
            private Value Arg(int index) => new Value(index < _args.Count ? Scalar(_args[index]) : null);
            public string CurrentFunctionName { get; }
            public string CurrentFormula => _formula._sheet.GetCell(_formula._row, _formula._column, false)?.Formula ?? "";
            public int CurrentRow => _formula._row;
            public int CurrentColumn => _formula._column;
            public IWorksheet CurrentWorksheet => _formula._sheet;
            public string GetText(int index) => Text(Arg(index).Object, null);
            public double GetNumber(int index) => ToNumber(Arg(index).Object, out var d) ? d : 0;
            public bool GetLogical(int index) => GetNumber(index) != 0;

            public void GetArrayDimensions(int index, out int rows, out int columns)
            {
                var arg = index < _args.Count ? _args[index] : null;
                rows = arg is Range r ? r.RowCount : arg is object[,] a ? a.GetLength(0) : 1;
                columns = arg is Range r2 ? r2.ColumnCount : arg is object[,] a2 ? a2.GetLength(1) : 1;
            }

            public IValue GetArrayValue(int index, int row, int column)
            {
                var arg = _args[index];
                if (arg is Range r) return new Value(Scalar(r[row, column]));
                if (arg is object[,] a) return new Value(a[row, column]);
                return new Value(arg);
            }

            /// <summary>Array formulas are not kept by this engine, so no call is part of one.</summary>
            public bool GetArrayFormulaInfo(ref int row1, ref int column1, ref int row2, ref int column2) => false;
            public void ClearError() { }
        }
    }

    /// <summary>One value passed to or returned by a worksheet function.</summary>
    internal class Value : IValue
    {
        internal object Object;

        internal Value(object value = null) { Object = value; }

        public CustomFunctions.ValueType Type => Object == null ? CustomFunctions.ValueType.Empty : Object is double ? CustomFunctions.ValueType.Number
            : Object is bool ? CustomFunctions.ValueType.Logical : Object is ValueError ? CustomFunctions.ValueType.Error : CustomFunctions.ValueType.Text;
        public bool IsEmpty => Object == null;
        public bool IsText => Object is string;
        public bool IsNumber => Object is double;
        public bool IsLogical => Object is bool;
        public bool IsError => Object is ValueError;
        public string Text { get => Object as string ?? Formula.Text(Object, null); set => Object = value; }
        public double Number { get => Formula.ToNumber(Object, out var d) ? d : 0; set => Object = value; }
        public bool Logical { get => Object is bool b ? b : Number != 0; set => Object = value; }
        public ValueError Error { get => Object is ValueError e ? e : ValueError.None; set => Object = value; }
        public void SetEmpty() => Object = null;

        public void SetArray(double[,] numbers)
        {
            var a = new object[numbers.GetLength(0), numbers.GetLength(1)];
            for (int r = 0; r < a.GetLength(0); r++)
                for (int c = 0; c < a.GetLength(1); c++) a[r, c] = numbers[r, c];
            Object = a;
        }

        public void SetArray(object[,] values) => Object = values;
    }
}
