/*
 * Builds the description of a report hyperlink from its parameters. Both constructors pull out the
 * reserved XL3 parameters by case-insensitive name and turn them into the screen tip, the
 * confirmation message, the target and the undo flag. The remaining parameters become parallel
 * Cells and Values arrays. The dictionary constructor removes the reserved entries from the
 * caller's dictionary and keeps the rest only when parametersUpdateCells is true. The array
 * constructor works on copies. TryGetValue then looks up a cell's value by name.
 */
using TalmeVio.Data.Access;
using TalmeVio.Model.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.SpreadsheetFunctions
{
    /// <summary>
    /// Describes a report hyperlink. The reserved CALROTIA parameters are pulled out as options, and
    /// the rest become cell/value pairs.
    /// </summary>
    public class Link
    {
        private readonly string m_LinkTo;
        private readonly bool m_LinkToIsEmpty;
        private readonly LinkType m_LinkType;
        private readonly string[] m_Cells;
        private readonly object[] m_Values;

        public enum Targets { Default, Self, Blank, Parent, Top, Custom }
        /// <summary>
        /// Backing field for Target; it stays Default when no target parameter is given.
        /// </summary>
        private Targets m_Target;

        public const string ScreenTipParameterName = "XL3Tooltip";
        public const string ConfirmParameterName = "XL3Confirm";
        public const string TargetParameterName = "XL3Target";
        public const string ConnectionParameterName = "XL3Connection";
        public const string ScriptNameParameterName = "XL3ScriptName";
        public const string UndoEditedFormulaeParameterName = "XL3UndoEditedFormulae";

        /// <summary>
        /// The Link Descriptor
        /// </summary>
        /// <param name="parameters">Parameters as Hyperlink-Properties</param>
        public Link(string LinkTo, bool LinkToIsEmpty, LinkType LinkType, Dictionary<string, object> parameters, bool parametersUpdateCells)
        {
            m_LinkTo = LinkTo;
            m_LinkToIsEmpty = LinkToIsEmpty;
            m_LinkType = LinkType;
            // Each reserved parameter is removed from parameters as it is found, so the copy loop
            // below sees only the remaining entries.
            if (TryRemoveXL3Parameter(parameters, ScreenTipParameterName, out var _, out var tooltip))
            {
                ScreenTip = tooltip;
            }

            if (TryRemoveXL3Parameter(parameters, ConfirmParameterName, out var _, out var confirm))
            {
                ConfirmMessage = confirm;
            }

            if (TryRemoveXL3Parameter(parameters, TargetParameterName, out var _, out var target))
            {
                (var t, var targetFrame) = GetTarget(target);

                Target = t;
                TargetFrame = targetFrame;
            }

            // Only the raw object is used here, so a non-string value reaches
            // ReaderHelper.GetBoolean as is; a null result there falls back to false.
            if (TryRemoveXL3Parameter(parameters, UndoEditedFormulaeParameterName, out var undoFormulaChanges, out _))
            {
                UndoFormulaChanges = ReaderHelper.GetBoolean(undoFormulaChanges) ?? false;
            }

            // When the parameters do not update cells, Cells and Values are empty even if entries
            // remain.
            if (parametersUpdateCells)
            {
                m_Cells = new string[parameters.Count];
                m_Values = new object[parameters.Count];
                var index = 0;
                // Cells and Values share an index and are filled in the dictionary's enumeration
                // order.
                foreach (var p in parameters)
                {
                    m_Cells[index] = p.Key;
                    m_Values[index] = p.Value;
                    index++;
                }
            }
            else
            {
                m_Cells = new string[0];
                m_Values = new object[0];
            }
        }

        public Link(string LinkTo, bool LinkToIsEmpty, LinkType LinkType, string[] cells, object[] values)
        {
            // Copies are made, so removing reserved names never alters the caller's arrays; values
            // is indexed by the position found in cells, so it needs at least as many entries.
            var c = new List<string>(cells);
            var v = new List<object>(values);

            if (TryRemoveXL3Parameter(c, v, ScreenTipParameterName, out var _, out var tooltip))
            {
                ScreenTip = tooltip;
            }

            if (TryRemoveXL3Parameter(c, v, ConfirmParameterName, out var _, out var confirm))
            {
                ConfirmMessage = confirm;
            }

            if (TryRemoveXL3Parameter(c, v, TargetParameterName, out var _, out var target))
            {
                (var t, var targetFrame) = GetTarget(target);

                Target = t;
                TargetFrame = targetFrame;
            }

            if (TryRemoveXL3Parameter(c, v, UndoEditedFormulaeParameterName, out var undoFormulaChanges, out _))
            {
                UndoFormulaChanges = ReaderHelper.GetBoolean(undoFormulaChanges) ?? false;
            }

            m_LinkTo = LinkTo;
            m_LinkToIsEmpty = LinkToIsEmpty;
            m_LinkType = LinkType;
            // The arrays are rebuilt from the trimmed lists, keeping each cell aligned with its
            // value.
            m_Cells = c.ToArray();
            m_Values = v.ToArray();
        }

        static bool TryRemoveXL3Parameter(Dictionary<string, object> parameters, string name, out object obj, out string str)
        {
            obj = null;
            str = null;
            // Names are compared case-insensitively through ToLower; when several keys match, the
            // first one found is taken.
            if (parameters != null && parameters.Any(p => p.Key.ToLower() == name.ToLower()))
            {
                var kvp = parameters.FirstOrDefault(p => p.Key.ToLower() == name.ToLower());
                obj = kvp.Value;
                // An array value contributes only its first element, and an empty array yields
                // null.
                if (obj is Array arr)
                {
                    obj = arr.Cast<object>().FirstOrDefault();
                }
                str = obj?.ToString();
                // The entry is removed even when its value is null, but the method then returns
                // false and the caller skips it. Example: xl3target mapped to an array holding
                // _blank gives obj and str both _blank and returns true.
                parameters.Remove(kvp.Key);
            }
            return str != null;
        }

        static bool TryRemoveXL3Parameter(List<string> ranges, List<object> values, string name, out object obj, out string str)
        {
            obj = null;
            str = null;
            // Only the first matching name is removed; later duplicates stay among the cells.
            var p = ranges.FindIndex(r => r.ToLower() == name.ToLower());
            if (p != -1)
            {
                obj = values[p];
                str = obj?.ToString();
                // Both lists lose the same index, so cells and values stay aligned.
                ranges.RemoveAt(p);
                values.RemoveAt(p);
            }
            return str != null;
        }

        /// <summary>
        /// URL Pointing To data
        /// </summary>
        public string LinkTo => m_LinkTo;
        public bool LinkToIsEmpty => m_LinkToIsEmpty;
        public LinkType LinkType => m_LinkType;
        /// <summary>
        /// Cells passed in with author-defined values to obtain alongside the cube data
        /// </summary>
        public string[] Cells => m_Cells;
        /// <summary>
        /// Default Values of parameters in cells
        /// </summary>
        public object[] Values => m_Values;

        /// <summary>
        /// Linear scan using the caller's comparison; the first matching cell wins, and value is
        /// null when none matches.
        /// </summary>
        public bool TryGetValue(string name, StringComparison comp, out object value)
        {
            for (var i = 0; i < Cells.Length; i++)
            {
                if (string.Equals(name, Cells[i], comp))
                {
                    value = Values[i];
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// The <see cref="Targets"/> for the hyperlink
        /// </summary>
        public Targets Target { get => m_Target; set => m_Target = value; }
        /// <summary>
        /// The name of the target frame in the custom <see cref="Targets"/>
        /// </summary>
        public string TargetFrame { get; set; }

        /// <summary>
        /// Returns the Target enum from the specified string.
        /// If no known Target is specified, returns a Custom target frame.
        /// </summary>
        /// <param name="s">The string to parse as a <see cref="Targets"/>.</param>
        private static (Targets t, string targetFrame) GetTarget(string s)
        {
            (Targets, string) ret;

            // Example: _Blank gives (Blank, null) because case is ignored, myframe gives (Custom,
            // myframe), and an empty string gives (Default, null).
            if (string.Equals(s, "_self", StringComparison.OrdinalIgnoreCase)) ret = (Targets.Self, null);
            else if (string.Equals(s, "_blank", StringComparison.OrdinalIgnoreCase)) ret = (Targets.Blank, null);
            else if (string.Equals(s, "_parent", StringComparison.OrdinalIgnoreCase)) ret = (Targets.Parent, null);
            else if (string.Equals(s, "_top", StringComparison.OrdinalIgnoreCase)) ret = (Targets.Top, null);
            else if (!string.IsNullOrEmpty(s)) ret = (Targets.Custom, s);
            else ret = (Targets.Default, null);

            return ret;
        }

        /// <summary>
        /// Optional Tooltip to add to the cell
        /// </summary>
        public string ScreenTip { get; set; }
        /// <summary>
        /// Optional message to display before completing the hyperlink action
        /// </summary>
        public string ConfirmMessage { get; set; }
        /// <summary>
        /// Whether formulae edits are undone after executing a script
        /// </summary>
        public bool UndoFormulaChanges { get; set; }

        /// <summary>
        /// Information to track the scripted operation execution.
        /// </summary>
        public TalmeVio.Model.DataModel.ExecutionInformation ExecutionInfo { get; set; }
    }
}
