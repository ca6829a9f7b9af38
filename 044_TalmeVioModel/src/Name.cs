using System.Text.RegularExpressions;

namespace TalmeVio.Model {
    /// <summary>
    /// Checks and looks up workbook names.
    /// </summary>
    public static class Name {
        /// <summary>
        /// Null, empty or longer than 255 characters is invalid. The first character must be a
        /// backslash or a word character that is not a digit; the rest may hold only word
        /// characters and dots. "_Sales.Q1" is valid, "1Sales" and "a b" are not.
        /// </summary>
        public static bool Validate(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            if (name.Length > 255)
                return false;

            // A single-character name leaves the rest empty, so only the first-character checks
            // apply.
            var firstLetter = name.Substring(0, 1);
            var restOfString = name.Substring(1);
            if (firstLetter != "\\")
            {
                if (!Regex.IsMatch(firstLetter, @"\w"))
                    return false;
                if (Regex.IsMatch(firstLetter, @"\d"))
                    return false;
            }

            if (Regex.IsMatch(restOfString, @"\s"))
                return false;
            if (Regex.IsMatch(restOfString, @"[^\w\d\._]"))
                return false;

            return true;
        }

        public enum Scopes {
            Workbook,
            Worksheet,
            Grid
        }

        /// <summary>
        /// A formula without "!" is first tried as a workbook-level name. Otherwise, or when that
        /// fails, the given sheet's names (or every sheet's, when no sheet is given) are compared
        /// after their own sheet prefix is cut off.
        /// </summary>
        public static bool TryGetName(this Workbook wb, string formula, out IName name, out string nameSheet, out Name.Scopes scope)
        {
            var index = formula.IndexOf('!');
            // IndexOf returns -1 without "!", so the substring starts at 0 and the whole text is
            // kept; "Sheet1!Total" gives "Total".
            var nameText = formula.Substring(index + 1);
            var sheetText = index >= 0 ? formula.Substring(0, index).Trim('\'').Replace("''", "'") : null;

            if (index == -1)
            {
                name = wb.Names[nameText];
                if (name != null)
                {
                    nameSheet = null;
                    scope = Scopes.Workbook;
                    return true;
                }
            }
            // When the formula gives a sheet, only that sheet's names are compared; otherwise the
            // first sheet holding a name of that text wins.
            foreach (Worksheet ws in wb.Worksheets)
            {
                if (sheetText != null && !string.Equals(ws.Name, sheetText, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (IName wsname in ws.Names)
                {
                    if (wsname.Name.Substring(wsname.Name.IndexOf('!') + 1) == nameText)
                    {
                        name = wsname;
                        nameSheet = ws.Name;
                        scope = Scopes.Worksheet;
                        return true;
                    }
                }
            }

            // On failure the scope is still set, to workbook, since out parameters must be
            // assigned.
            name = null;
            nameSheet = null;
            scope = Scopes.Workbook;
            return false;
        }
    }
}
