using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalmeVio
{
    /// <summary>
    /// Spreadsheet helpers shared by the add-in, the web site and the spreadsheet functions: the
    /// workbook's locale separators, formula parsing and localising, and cell address conversion.
    /// Formulas use ',' and '.' as list and decimal separators; "local" formulas use the instance's
    /// <see cref="ListSeparator"/> and <see cref="DecimalSeparator"/>. Columns and rows are 0-based.
    /// </summary>
    public class SpreadsheetCommon
    {
        private const int MaxFormulaStringLength = 255;     // Excel's limit for a string constant in a formula

        public SpreadsheetCommon(CultureInfo culture)
        {
            ListSeparator = culture.TextInfo.ListSeparator[0];
            DecimalSeparator = culture.NumberFormat.NumberDecimalSeparator[0];
            ThousandSeparator = culture.NumberFormat.NumberGroupSeparator.FirstOrDefault();
        }

        #region Locale

        public char ListSeparator { get; set; }
        public char DecimalSeparator { get; set; }
        public char ThousandSeparator { get; set; }
        /// <summary>The row separator of array constants.</summary>
        public char VerticalListSeparator { get; set; } = ';';
        public char YearPlaceholder { get; set; } = 'y';
        public char MonthPlaceholder { get; set; } = 'm';
        public char DayPlaceholder { get; set; } = 'd';
        public char HourPlaceholder { get; set; } = 'h';
        public char MinutePlaceholder { get; set; } = 'm';
        public char SecondPlaceholder { get; set; } = 's';

        /// <summary>
        /// Swaps the list and decimal separators of a formula ("=..." only) to the local ones.
        /// String literals, quoted sheet names and array constants are left as they are.
        /// </summary>
        public string LocalizeFormula(string formula) => Translate(formula, ',', '.', ListSeparator, DecimalSeparator);

        /// <summary>The reverse of <see cref="LocalizeFormula"/>.</summary>
        public string GlobalizeFormula(string formula) => Translate(formula, ListSeparator, DecimalSeparator, ',', '.');

        private static string Translate(string formula, char fromList, char fromDecimal, char toList, char toDecimal)
        {
            if (string.IsNullOrEmpty(formula) || formula[0] != '=' || (fromList == toList && fromDecimal == toDecimal))
                return formula;

            var sb = new StringBuilder(formula.Length);
            char quote = '\0';
            int braces = 0;
            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '{') braces++;
                else if (c == '}') braces--;
                else if (braces == 0 && c == fromList) c = toList;
                else if (braces == 0 && c == fromDecimal && IsInNumber(formula, i)) c = toDecimal;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // True when the character at i sits in a numeric literal such as 1.5 or .5, not in a name.
        private static bool IsInNumber(string text, int i)
        {
            int j = i - 1;
            while (j >= 0 && char.IsDigit(text[j])) j--;
            if (j == i - 1 && (i + 1 >= text.Length || !char.IsDigit(text[i + 1])))
                return false;
            return j < 0 || !(IsNameChar(text[j]) || text[j] == '$' || text[j] == '.');
        }

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        #endregion

        #region Formula parsing

        /// <summary>Arguments of the first call of a function in a formula, as written; null when not found.</summary>
        public string[] ParseFormulaArguments(string formula, string function) => FindCall(formula, function, ',', out _, out _);

        public string[] ParseFormulaLocalArguments(string formula, string function) => FindCall(formula, function, ListSeparator, out _, out _);

        /// <summary>Argument <paramref name="index"/> (0-based) of the function's first call; null when missing.</summary>
        public string ParseFormulaArgument(string formula, string function, int index) => ArgumentAt(ParseFormulaArguments(formula, function), index);

        public string ParseFormulaLocalArgument(string formula, string function, int index) => ArgumentAt(ParseFormulaLocalArguments(formula, function), index);

        /// <summary>The name of the first function called in the formula, or null.</summary>
        public string ParseFormulaFunction(string formula)
        {
            var m = Regex.Match(StripLiterals(formula ?? ""), @"([A-Za-z_][\w.]*)\(");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The text of the function's first call, "Name(...)", or null.</summary>
        public string ParseFormulaFunction(string formula, string function) => CallText(formula, function, ',');

        public string ParseFormulaLocalFunction(string formula, string function) => CallText(formula, function, ListSeparator);

        /// <summary>Removes the "[Book]" prefix that Excel puts before references to the book itself.</summary>
        public string ParseFormulaRemoveBookName(string formula, string bookName)
        {
            return Regex.Replace(formula, Regex.Escape("[" + bookName + "]"), "", RegexOptions.IgnoreCase);
        }

        private static string ArgumentAt(string[] args, int index) => args != null && index >= 0 && index < args.Length ? args[index] : null;

        private static string CallText(string formula, string function, char separator)
        {
            return FindCall(formula, function, separator, out int start, out int end) == null ? null : formula.Substring(start, end - start);
        }

        // Blanks string literals and quoted sheet names so that searches skip them (the length is kept).
        private static string StripLiterals(string formula)
        {
            var chars = formula.ToCharArray();
            char quote = '\0';
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; else chars[i] = ' '; }
                else if (c == '"' || c == '\'') quote = c;
            }
            return new string(chars);
        }

        /// <summary>
        /// Finds the first call of <paramref name="function"/> (any case) and splits its arguments on
        /// <paramref name="separator"/> at the call's own level; start/end span the call's text.
        /// </summary>
        private static string[] FindCall(string formula, string function, char separator, out int start, out int end)
        {
            start = end = -1;
            if (string.IsNullOrEmpty(formula) || string.IsNullOrEmpty(function))
                return null;

            string plain = StripLiterals(formula);
            int open = -1;
            for (int i = plain.IndexOf(function, StringComparison.OrdinalIgnoreCase); i >= 0; i = plain.IndexOf(function, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                int after = i + function.Length;
                if ((i == 0 || !IsNameChar(plain[i - 1])) && after < plain.Length && plain[after] == '(')
                {
                    start = i;
                    open = after;
                    break;
                }
            }
            if (open < 0)
                return null;

            var args = new System.Collections.Generic.List<string>();
            int depth = 0, argStart = open + 1;
            for (int i = open + 1; i < plain.Length && end < 0; i++)
            {
                char c = plain[i];
                if (c == '(' || c == '{') depth++;
                else if ((c == ')' || c == '}') && depth > 0) depth--;
                else if (depth == 0 && (c == separator || c == ')'))
                {
                    args.Add(formula.Substring(argStart, i - argStart).Trim());
                    argStart = i + 1;
                    if (c == ')') end = i + 1;
                }
            }
            if (end < 0)
            {
                args.Add(formula.Substring(argStart).Trim());      // unclosed call: the rest is the last argument
                end = formula.Length;
            }
            else if (args.Count == 1 && args[0].Length == 0)
                args.Clear();                                       // "NAME()" has no arguments
            return args.ToArray();
        }

        #endregion

        #region Formula strings

        /// <summary>Wraps text in double quotes.</summary>
        public static string WrapString(string text) => "\"" + text + "\"";

        /// <summary>A formula string literal: the text quoted, with embedded quotes doubled.</summary>
        public static string EscapeString(string text) => WrapString((text ?? "").Replace("\"", "\"\""));

        /// <summary>
        /// The text of a formula string literal (or of literals joined with &amp;); anything else
        /// is returned as it is.
        /// </summary>
        public static string UnescapeString(string literal)
        {
            string s = literal?.Trim();
            if (string.IsNullOrEmpty(s) || s[0] != '"')
                return literal;

            var sb = new StringBuilder(s.Length);
            int i = 0;
            while (i < s.Length && s[i] == '"')
            {
                for (i++; i < s.Length; i++)
                {
                    if (s[i] != '"') sb.Append(s[i]);
                    else if (i + 1 < s.Length && s[i + 1] == '"') sb.Append(s[++i]);
                    else break;
                }
                i++;
                while (i < s.Length && (s[i] == '&' || s[i] == ' ')) i++;
            }
            return i >= s.Length ? sb.ToString() : literal;
        }

        /// <summary>
        /// A value as a formula argument: text as a string literal (split into literals joined
        /// with &amp; when longer than Excel allows), booleans as TRUE/FALSE, numbers invariant.
        /// </summary>
        public static string MakeStringForFormula(object value)
        {
            switch (value)
            {
                case null:
                    return EscapeString("");
                case bool b:
                    return b ? "TRUE" : "FALSE";
                case string s:
                    if (s.Length <= MaxFormulaStringLength)
                        return EscapeString(s);
                    var parts = Enumerable.Range(0, (s.Length + MaxFormulaStringLength - 1) / MaxFormulaStringLength)
                        .Select(p => EscapeString(s.Substring(p * MaxFormulaStringLength, Math.Min(MaxFormulaStringLength, s.Length - p * MaxFormulaStringLength))));
                    return string.Join("&", parts);
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return MakeStringForFormula(value.ToString());
            }
        }

        /// <summary>Text already wrapped in double quotes, made into a formula string; other text is returned as it is.</summary>
        public static string MakeStringForFormulaFromQuotedString(string quoted)
        {
            if (quoted != null && quoted.Length >= 2 && quoted[0] == '"' && quoted[quoted.Length - 1] == '"')
                return MakeStringForFormula(quoted.Substring(1, quoted.Length - 2));
            return quoted;
        }

        public static bool TryParseDouble(string text, IFormatProvider format, out double value)
        {
            return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, format, out value);
        }

        /// <summary>
        /// Flattens a 2-D array: row by row when <paramref name="inRows"/>, else column by column.
        /// </summary>
        public static T[] Convert2DArrayTo1D<T>(T[,] array, bool inRows)
        {
            if (array == null)
                return null;
            int r0 = array.GetLowerBound(0), rows = array.GetLength(0);
            int c0 = array.GetLowerBound(1), cols = array.GetLength(1);
            var result = new T[rows * cols];
            for (int i = 0; i < result.Length; i++)
                result[i] = inRows ? array[r0 + i / cols, c0 + i % cols] : array[r0 + i % rows, c0 + i / rows];
            return result;
        }

        #endregion

        #region Sheet names and addresses

        /// <summary>The sheet name as it goes before "!" in a formula: quoted (with ' doubled) when it needs to be.</summary>
        public static string EscapeSheetName(string name)
        {
            bool plain = Regex.IsMatch(name, @"^[^\W\d][\w.]*$") && !Regex.IsMatch(name, @"^([A-Za-z]{1,3}\d+|[Rr]\d*([Cc]\d*)?|[Cc]\d*)$");
            return plain ? name : "'" + name.Replace("'", "''") + "'";
        }

        /// <summary>Excel's rules: 1 to 31 characters, none of : \ / ? * [ ], not starting or ending with '.</summary>
        public static bool SheetNameIsValid(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length <= 31 && name.IndexOfAny(@":\/?*[]".ToCharArray()) < 0
                && name[0] != '\'' && name[name.Length - 1] != '\'';
        }

        /// <summary>Splits "Sheet!A1:B2" into the range part and the unquoted sheet name (null when there is none).</summary>
        public static void RemoveSheetFromAddress(string address, out string range, out string sheetName)
        {
            int bang = address.LastIndexOf('!');
            range = address.Substring(bang + 1);
            sheetName = bang < 0 ? null : address.Substring(0, bang);
            if (sheetName != null && sheetName.Length >= 2 && sheetName[0] == '\'' && sheetName[sheetName.Length - 1] == '\'')
                sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
        }

        /// <summary>The column's letters: 0 is A, 26 is AA.</summary>
        public static string ColumnLetter(int column)
        {
            string letters = "";
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
                letters = (char)('A' + (n - 1) % 26) + letters;
            return letters;
        }

        public static string CellAddress(int column, int row) => ColumnLetter(column) + (row + 1).ToString(CultureInfo.InvariantCulture);

        public static string CellAddress(Point cell) => CellAddress(cell.X, cell.Y);

        public static string CellAddressAbsolute(int column, int row) => GetCellAddress(null, column, row, true, true);

        public static string CellAddressR1C1(int column, int row) => "R" + (row + 1).ToString(CultureInfo.InvariantCulture) + "C" + (column + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>An A1 address, with the sheet when one is given.</summary>
        public static string GetCellAddress(string sheetName, int column, int row, bool rowAbsolute, bool columnAbsolute)
        {
            return (string.IsNullOrEmpty(sheetName) ? "" : EscapeSheetName(sheetName) + "!")
                + (columnAbsolute ? "$" : "") + ColumnLetter(column) + (rowAbsolute ? "$" : "") + (row + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static string GetRangeAddress(string sheetName, int column1, int row1, int column2, int row2, bool rowAbsolute, bool columnAbsolute)
        {
            return GetCellAddress(sheetName, column1, row1, rowAbsolute, columnAbsolute) + ":" + GetCellAddress(null, column2, row2, rowAbsolute, columnAbsolute);
        }

        /// <summary>
        /// Reads a cell address (A1, or absolute R1C1) with an optional sheet. Throws FormatException
        /// for anything else, such as a range or a name.
        /// </summary>
        public static void ParseCellAddress(string address, out string sheetName, out int column, out int row)
        {
            RemoveSheetFromAddress(address.Trim(), out string cell, out sheetName);
            var m = Regex.Match(cell, @"^\$?([A-Za-z]{1,3})\$?(\d+)$");
            if (!m.Success)
            {
                ParseCellAddressR1C1(address, out sheetName, out column, out row);
                return;
            }
            column = m.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, c) => n * 26 + c - 'A' + 1) - 1;
            row = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1;
        }

        /// <summary>Reads an absolute R1C1 cell address ("R5C2") with an optional sheet; throws FormatException otherwise.</summary>
        public static void ParseCellAddressR1C1(string address, out string sheetName, out int column, out int row)
        {
            RemoveSheetFromAddress(address.Trim(), out string cell, out sheetName);
            var m = Regex.Match(cell, @"^[Rr](\d+)[Cc](\d+)$");
            if (!m.Success)
                throw new FormatException("Not a cell address: " + address);
            row = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1;
            column = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - 1;
        }

        /// <summary>Reads "Sheet!A1:B2" or "A1"; the corners are -1 when the address is not a cell or a range of cells.</summary>
        public static void ParseRangeAddress(string address, out string sheetName, out int column1, out int row1, out int column2, out int row2)
        {
            RemoveSheetFromAddress(address.Trim(), out string range, out sheetName);
            column1 = row1 = column2 = row2 = -1;
            string[] corners = range.Split(':');
            if (corners.Length > 2)
                return;
            try
            {
                ParseCellAddress(corners[0], out _, out column1, out row1);
                ParseCellAddress(corners[corners.Length - 1], out _, out column2, out row2);
            }
            catch (FormatException)
            {
                column1 = row1 = column2 = row2 = -1;
            }
        }

        /// <summary>True when the range <paramref name="address"/> lies inside the range <paramref name="within"/> (same sheet when both name one).</summary>
        public static bool IsAddressWithin(string address, string within)
        {
            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(within))
                return false;
            ParseRangeAddress(address, out string sheet, out int c1, out int r1, out int c2, out int r2);
            ParseRangeAddress(within, out string outerSheet, out int oc1, out int or1, out int oc2, out int or2);
            if (c1 < 0 || oc1 < 0 || (sheet != null && outerSheet != null && !string.Equals(sheet, outerSheet, StringComparison.OrdinalIgnoreCase)))
                return false;
            return Math.Min(c1, c2) >= Math.Min(oc1, oc2) && Math.Max(c1, c2) <= Math.Max(oc1, oc2)
                && Math.Min(r1, r2) >= Math.Min(or1, or2) && Math.Max(r1, r2) <= Math.Max(or1, or2);
        }

        #endregion

        #region Cell references of the two-pass optimisers

        // A base cell reference names a cell ("Sheet!A1"); a full one adds which formula of the
        // cell it is ("Sheet!A1#0"), since one cell can call several lookups.
        private const char FormulaIndexMark = '#';

        public static string GetBaseCellRef(string sheetName, int column, int row) => GetCellAddress(sheetName, column, row, false, false);

        public static string MakeFullCellRefFromBase(string baseCellRef, int formulaIndex) => baseCellRef + FormulaIndexMark + formulaIndex.ToString(CultureInfo.InvariantCulture);

        public static string MakeBaseCellRefFromFull(string fullCellRef)
        {
            int mark = fullCellRef.LastIndexOf(FormulaIndexMark);
            return mark <= fullCellRef.LastIndexOf('!') ? fullCellRef : fullCellRef.Substring(0, mark);
        }

        /// <summary>The cell address ("A1", without the sheet) of a base or full cell reference.</summary>
        public static string GetCellAddressFromRef(string cellRef)
        {
            string baseRef = MakeBaseCellRefFromFull(cellRef);
            return baseRef.Substring(baseRef.LastIndexOf('!') + 1);
        }

        /// <summary>How many formulas of the cell have taken a reference in this pass.</summary>
        public static int GetFormulaCountForCell(string baseCellRef, ConcurrentDictionary<string, int> formulaCounts)
        {
            return formulaCounts != null && formulaCounts.TryGetValue(baseCellRef, out int count) ? count : 0;
        }

        /// <summary>
        /// Takes the next full reference of a cell: <paramref name="formulaIndex"/> is 0 for the
        /// cell's first formula in this pass, 1 for its second, and so on.
        /// </summary>
        public static string GetCellRef(string sheetName, int column, int row, ConcurrentDictionary<string, int> formulaCounts, out int formulaIndex)
        {
            string baseRef = GetBaseCellRef(sheetName, column, row);
            formulaIndex = formulaCounts.AddOrUpdate(baseRef, 1, (k, n) => n + 1) - 1;
            return MakeFullCellRefFromBase(baseRef, formulaIndex);
        }

        #endregion
    }
}
