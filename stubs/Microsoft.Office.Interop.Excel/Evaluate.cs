// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): Application.Evaluate and Worksheet.Evaluate as the
// add-in calls them. A reference or defined name gives its range; text and number constants give their value; references
// join with "," (union) and " " (intersection) in parentheses; the worksheet function the add-in's own calls pass (COUNTA)
// is computed from the cells the sheet holds. Anything else gives #NAME?, the error value Excel's Evaluate answers with
// for what it cannot calculate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class FormulaEvaluator
    {
        /// <summary>#NAME? as Evaluate hands an error out (the Int32 of its CVErr value).</summary>
        private const int NameError = -2146826259;

        private static readonly Dictionary<string, Func<List<object>, object>> Functions = new Dictionary<string, Func<List<object>, object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["COUNTA"] = args => (double)args.Sum(a => a is List<Range> areas ? areas.Sum(CountNonEmpty) : a == null ? 0 : 1),
        };

        private readonly Worksheet _sheet;
        private readonly string _text;
        private int _at;

        private FormulaEvaluator(Worksheet sheet, string text) { _sheet = sheet; _text = text; }

        /// <summary>The formula's value on the sheet: a Range, a string, a double, or an error value.</summary>
        public static object Evaluate(Worksheet sheet, string formula)
        {
            var text = (formula ?? "").Trim();
            if (text.StartsWith("=")) text = text.Substring(1);
            try
            {
                var e = new FormulaEvaluator(sheet, text);
                var value = e.Union();
                e.SkipSpaces();
                if (e._at < text.Length) return NameError;
                if (!(value is List<Range> areas)) return value;
                return areas.Count == 1 ? areas[0] : sheet.Application.Union(areas[0], areas[1], areas.Skip(2).ToArray());
            }
            catch (ArgumentException)
            {
                return NameError;
            }
        }

        /// <summary>Cells of the area holding a value or a formula (the area's cells the sheet holds, not each of its positions).</summary>
        private static int CountNonEmpty(Range area) =>
            area.Worksheet.CellStore.Count(kv => kv.Key.Row >= area.R1 && kv.Key.Row <= area.R2 && kv.Key.Column >= area.C1 && kv.Key.Column <= area.C2
                && (kv.Value.Value != null || kv.Value.Formula != null));

        private char Next => _at < _text.Length ? _text[_at] : '\0';

        private void SkipSpaces() { while (Next == ' ') _at++; }

        private object Union()
        {
            var first = Intersection();
            SkipSpaces();
            if (Next != ',') return first;
            var areas = new List<Range>(AsAreas(first));
            while (Next == ',')
            {
                _at++;
                areas.AddRange(AsAreas(Intersection()));
                SkipSpaces();
            }
            return areas;
        }

        /// <summary>Operands separated by spaces: the cells they have in common.</summary>
        private object Intersection()
        {
            SkipSpaces();
            var value = Operand();
            while (Next == ' ')
            {
                SkipSpaces();
                if (Next == ',' || Next == ')' || Next == '\0') break;
                var other = AsAreas(Operand());
                value = AsAreas(value).SelectMany(a => other.Select(b => _sheet.Application.Intersect(a, b))).Where(r => r != null).ToList();
            }
            return value;
        }

        private object Operand()
        {
            if (Next == '(')
            {
                _at++;
                var inner = Union();
                Expect(')');
                return inner;
            }
            if (Next == '"')
            {
                var s = "";
                for (_at++; ; _at++)
                {
                    if (_at >= _text.Length) throw new ArgumentException("Unclosed text");
                    if (_text[_at] == '"') { if (_at + 1 < _text.Length && _text[_at + 1] == '"') _at++; else { _at++; return s; } }
                    s += _text[_at];
                }
            }
            var start = _at;
            if (Next == '\'')
            {
                // A quoted sheet name, quotes in it doubled.
                _at++;
                while (_at < _text.Length && !(_text[_at] == '\'' && (_at + 1 == _text.Length || _text[_at + 1] != '\'')))
                    _at += _text[_at] == '\'' ? 2 : 1;
                _at++;
            }
            while (char.IsLetterOrDigit(Next) || "_.$:!".IndexOf(Next) >= 0) _at++;
            var token = _text.Substring(start, _at - start);
            if (token.Length == 0) throw new ArgumentException("No operand at " + start);
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            if (Next == '(') return Call(token);
            var range = token.Contains("!") ? _sheet.Parent.Resolve(token) : _sheet.get_Range(token);
            return new List<Range> { range ?? throw new ArgumentException("Not a reference: " + token) };
        }

        private object Call(string name)
        {
            if (!Functions.TryGetValue(name, out var function)) throw new ArgumentException("Not calculated here: " + name);
            _at++;
            var args = new List<object>();
            SkipSpaces();
            while (Next != ')')
            {
                args.Add(Intersection());
                SkipSpaces();
                if (Next == ',') _at++;
                else if (Next != ')') throw new ArgumentException("Expected , or ) at " + _at);
            }
            _at++;
            return function(args);
        }

        private void Expect(char c)
        {
            SkipSpaces();
            if (Next != c) throw new ArgumentException("Expected " + c + " at " + _at);
            _at++;
        }

        private static List<Range> AsAreas(object value) => value as List<Range> ?? throw new ArgumentException("Not a reference");
    }
}
