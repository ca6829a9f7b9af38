/*
 * Static helpers that read a link's parallel Cells and Values arrays to classify hyperlinks, find
 * drill-up targets and assemble script calls. Toggle helpers flip a boolean-like value and build
 * an XL3Link formula around it. The only instance state is a logger resolved from
 * ServiceProvider.Current in the constructor, and none of the static members use it.
 */
using System;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Core;
using TalmeVio.Resources;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Controller
{
    public class LinkController
    {
        public enum CallingContext
        {
            Undefined = 0,
            Repeater = 1,
            Excel = 2,
            Default = 3,
            RightClickMenu = 4,
        }

        protected TalmeVioLogger _logger;

        public LinkController()
            : base()
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        /// <summary>
        /// Only the members listed below return true; every other LinkType gives false.
        /// </summary>
        public static bool IsLinkTypeHyperLink(LinkType linkType)
        {
            return linkType switch
            {
                LinkType.HyperLink_1 or LinkType.HyperLink_3 or LinkType.HyperLink_4 or LinkType.HyperLink_5 or LinkType.HyperLink_6 or LinkType.HyperLink_7 or LinkType.HyperLink_8 or LinkType.HyperLink_9 or LinkType.HyperLink_DownloadUrl => true,
                _ => false,
            };
        }

        /// <summary>
        /// Scans both arrays up to the shorter length and matches "repeater" in any case. If
        /// several cells match, the last one wins; if none match, both outputs stay null.
        /// </summary>
        public static void GetDrillUpParameters(Link link, out string type, out string name)
        {
            type = null;
            name = null;
            for (int i = 0; i < link.Cells.Length && i < link.Values.Length; i++)
            {
                if (link.Cells[i].ToLower() == "repeater")
                {
                    type = "repeater";
                    name = link.Values[i]?.ToString();
                }
            }
        }

        public static bool GetScriptInstruction(Link linkToExecute, Workbook workbook,
            out Connection connection, out ExecutableScriptInstruction instr)
        {
            // Both the XL3Connection and XL3ScriptName keys must be present, matched ignoring
            // case. Otherwise both outputs are null and the method returns false without throwing.
            if (!linkToExecute.TryGetValue("XL3Connection", StringComparison.CurrentCultureIgnoreCase, out var connValue) ||
                        !linkToExecute.TryGetValue("XL3ScriptName", StringComparison.CurrentCultureIgnoreCase, out var scriptNameValue))
            {
                connection = null;
                instr = null;
                return false;
            };
            int connectionIndex;
            // The connection index may arrive as text, a double or an int. A string that fails to
            // parse leaves the index at 0, and a double is truncated, so 2.9 gives 2. Any other
            // type throws.
            if (connValue is string)
            {
                Int32.TryParse((connValue as string), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out connectionIndex);
            }
            else if (connValue is double)
            {
                connectionIndex = (int)(double)connValue;
            }
            else if (connValue is int)
            {
                connectionIndex = (int)connValue;
            }
            else
            {
                throw new ArgumentException("Could not find the 'Connection' parameter.");
            }

            {
                connection = workbook.Connections[connectionIndex];
                instr = new ExecutableScriptInstruction();
                instr.ScriptName = scriptNameValue.ToString();

                for (int i = 0; i < linkToExecute.Cells.Length && i < linkToExecute.Values.Length; i++)
                {
                    string cell = linkToExecute.Cells[i];
                    // Every named cell not starting with "XL3" becomes a script variable holding
                    // its paired value. This keeps the XL3Connection and XL3ScriptName control
                    // entries out of the variables.
                    if (!StringExtensions.IsNullOrEmpty(cell) && !cell.StartsWith("XL3", StringComparison.CurrentCultureIgnoreCase))
                    {
                        object value = linkToExecute.Values[i];
                        var scriptVar = new ObjectVariable() { Name = cell, Value = value };
                        instr.Variables.Add(scriptVar.Name, scriptVar);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the opposite of the value type.
        /// Used for toggle links.
        /// </summary>
        public static object GetBooleanToggleValue(object val)
        {
            // Doubles: 0 gives 1.0 and any other number, such as 3.5, gives 0.0. Strings: only
            // "false" in any case flips to "True", and every other string, including "yes", gives
            // "False". Booleans are negated, and anything else, null included, yields 1.0.
            if (val is double)
            {
                var dVal = (double)val;
                return dVal == 0 ? 1.0 : 0.0;
            }
            else if (val is bool)
            {
                var bVal = (bool)val;
                return !bVal;
            }
            else if (val is string)
            {
                var sVal = val as string;
                if (String.Equals(sVal, bool.FalseString, StringComparison.OrdinalIgnoreCase))
                {
                    return bool.TrueString;
                }
                else
                {
                    return bool.FalseString;
                }
            }
            else
            {
                return 1.0;
            }

        }

        /// <summary>
        /// Returns the XL3Link formula for a boolean toggle.
        /// </summary>
        public static string GetToggleBooleanFormula(object value)
        {
            // Produces "=XL3Link(," + old value + "," + the ToggleBoolean number + ",\"Toggle\","
            // + new value + ")", leaving the first argument empty. Both values are rendered by
            // MakeStringForFormula, so true is paired with false.
            var newValue = GetBooleanToggleValue(value);
            var oldValueString = SpreadsheetCommon.MakeStringForFormula(value);
            var newValueString = SpreadsheetCommon.MakeStringForFormula(newValue);

            var functionPrefix = "=XL3Link(,";
            var paramTypePart = "," + ((int)LinkType.ToggleBoolean).ToString() + ",\"Toggle\"," + newValueString;
            var formulaString = functionPrefix + oldValueString + paramTypePart + ")";
            return formulaString;
        }
    }
}
