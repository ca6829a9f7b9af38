/*
 * Holds the treemap node model and the text rules used to draw it. TreemapValue is one node:
 * member names and captions, size, colour and extra measures with their format strings, its placed
 * rectangle, and its parent and children. TreemapHelper serves one treemap and culture. It fills
 * label and tooltip templates from a node's measures, tests whether a node lies on the selected
 * member path, and derives the larger title style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Data.Access;
using System.Globalization;
using TalmeVio.Extensions;
using System.Drawing;
using System.Drawing.Imaging;

namespace TalmeVio.View.Treemaps
{
    public class TreemapValue
    {
        internal TreemapValue()
        {
            UniqueNames = new List<string>();
            Captions = new List<string>();
        }

        internal TreemapValue(TreemapValue parent)
            : this()
        {
            this.Parent = parent;
        }
        public List<string> UniqueNames { get; private set; }
        public List<string> Captions { get; private set; }
        public string ToolTip { get; internal set; }
        public double? Size { get; internal set; }
        public double? Color { get; internal set; }
        public double?[] ExtraValues { get; set; }
        public String[] ExtraValuesFormatStrings { get; set; }
        /// <summary>
        /// Absolute value of Size; stays null when Size is null.
        /// </summary>
        public double? AbsSize { get { return Size != null ? (double?)Math.Abs(Size.Value) : null; } }
        public string SizeFormatString { get; internal set; }
        public string ColorFormatString { get; internal set; }
        internal double SizeTmp { get; set; }
        internal float WidthTmp { get; set; }
        internal float HeightTmp { get; set; }
        internal int X { get; set; }
        internal int Y { get; set; }
        internal int Height { get; set; }
        internal int Width { get; set; }
        /// <summary>
        /// A new Rectangle is built from the four layout fields on every read.
        /// </summary>
        public Rectangle Rect { get { return new Rectangle(X, Y, Width, Height); } }
        public List<TreemapValue> Children { get; internal set; }
        public TreemapValue Parent { get; private set; }
        /// <summary>
        /// Counts ancestors by walking Parent links: a root is 0 and a child of a root is 1.
        /// </summary>
        public int Depth
        {
            get
            {
                int i = 0;
                for (var v = this.Parent; v != null; v = v.Parent)
                {
                    i++;
                }
                return i;
            }
        }
        public override string ToString()
        {
            return string.Join(", ", Captions);
        }

    }

    public class ScaleBox
    {
        internal ScaleBox(Size sz, double value)
        {
            this.Size = sz;
            this.Value = value;
        }
        public Size Size { get; private set; }
        public double Value { get; private set; }
    }
   

    public class TreemapHelper
    {
        private CultureInfo _currentCulture;
        private Treemap _tree;
        private TextResolver _resolver;
        private string[] _selectedValues;

        public TreemapHelper(Treemap tree, CultureInfo currentCulture)
        {
            _tree = tree;
            _currentCulture = currentCulture;
            // Cube formatting is used only when the data is a cube and UseCubeFormats is set;
            // every other source, table queries included, resolves as a TM1 report.
            var resoverType = _tree.DataSourceType == DataSourceTypes.Cube && _tree.UseCubeFormats ? DataSourceTypes.Cube : DataSourceTypes.Tm1Report;
            _resolver = new TextResolver(_currentCulture, resoverType);
            // Stays null when no members are selected, which IsSelected treats as nothing
            // selected.
            _selectedValues = _tree.SelectedMembers?.Values.ToArray();
        }

        /// <summary>
        /// True only when the node's ancestor chain matches the selected values exactly, comparing
        /// each level's first unique name; the last value must match the node and the first the
        /// root. With selected [A, B], node B under root A matches at i = 1, moves to A, matches at
        /// i = 0 and returns true; if A had a parent, the loop would end and return false.
        /// </summary>
        public bool IsSelected(TreemapValue val)
        {
            if ((_selectedValues == null) || (_selectedValues.Length == 0))
                return false;

            for (int i = _selectedValues.Length - 1; i >= 0; i--)
            {
                var s = val.UniqueNames.FirstOrDefault();
                if (_selectedValues[i] != s)
                {
                    return false;
                }
                if (val.Parent == null)
                {
                    return i == 0;
                }
                val = val.Parent;
            }
            return false;
        }

        /// <summary>
        /// Only the lowest level gets the label template, while higher levels show their joined
        /// captions; the tooltip template applies at every level.
        /// </summary>
        public void GetRectText(TreemapValue val, List<RowsetColumn> numericColumns, bool isLowest, out string text, out string tooltip)
        {
            var name = string.Join(", ", val.Captions);

            if (isLowest)
            {
                text = ResolveTextTemplate(val, numericColumns, _tree.LabelText, name);
            }
            else
            {
                text = name;
            }

            tooltip = ResolveTextTemplate(val, numericColumns, _tree.TooltipText, name);
        }

        private string ResolveTextTemplate(TreemapValue val, List<RowsetColumn> numericColumns, string template, string name)
        {
            var resolvedTemplate = template;

            // Fixed placeholders are replaced first; any placeholder left over goes to the
            // callback, which supplies a value only when TryGetReplacement finds one.
            resolvedTemplate = _resolver.ReplacePlaceholder(resolvedTemplate, "%name%", name);
            resolvedTemplate = _resolver.ReplacePlaceholder(resolvedTemplate, "%size%", val.Size, val.SizeFormatString);
            resolvedTemplate = _resolver.ReplacePlaceholder(resolvedTemplate, "%color%", val.Color, val.ColorFormatString);
            // The size and colour measure names come from the first and second numeric columns, or
            // are null when there are too few columns.
            resolvedTemplate = _resolver.ReplacePlaceholder(resolvedTemplate, "%sizemeasure%", GetColumnCaption(numericColumns, 0));
            resolvedTemplate = _resolver.ReplacePlaceholder(resolvedTemplate, "%colormeasure%", GetColumnCaption(numericColumns, 1));

            resolvedTemplate = _resolver.ResolvePlaceholders(resolvedTemplate, (txt, match) =>
            {
                double? value;
                string fmt;
                if (TryGetReplacement(match, val, numericColumns, out value, out fmt))
                    return _resolver.ReplacePlaceholder(txt, match, value, fmt);
                else
                    return null;
            });

            return resolvedTemplate;
        }

        private static string GetColumnCaption(List<RowsetColumn> numericColumns, int index)
        {
            if (index >= numericColumns.Count)
                return null;
            var col = numericColumns[index];
            return col.Caption ?? col.FieldName;
        }

        /// <summary>
        /// Drops the first and last characters of the match, then looks for a numeric column whose
        /// field name or caption equals the rest, ignoring case; failing that, 'valueN' is read as
        /// 1-based column N. Column 0 maps to Size, column 1 to Color, and the rest to ExtraValues
        /// at N minus 2, so %value3% gives column 2 and extra value 0.
        /// </summary>
        private bool TryGetReplacement(string matchValue, TreemapValue val, List<RowsetColumn> numericColumns, out double? value, out string fmt)
        {
            string toReplace = matchValue.Substring(1, matchValue.Length - 2);

            int iCol = numericColumns.FindIndex(col =>
                (col.FieldName != null && col.FieldName.Equals(toReplace, StringComparison.CurrentCultureIgnoreCase)) ||
                (col.Caption != null && col.Caption.Equals(toReplace, StringComparison.CurrentCultureIgnoreCase)));


            if ((iCol == -1) && toReplace.StartsWith("value", StringComparison.CurrentCultureIgnoreCase) && int.TryParse(toReplace.Substring("value".Length), out int i))
            {
                iCol = i - 1;
            }

            if (iCol != -1)
            {
                if (iCol == 0)
                {
                    value = val.Size;
                    fmt = val.SizeFormatString;
                    return true;
                }
                else if (iCol == 1)
                {
                    value = val.Color;
                    fmt = val.ColorFormatString;
                    return true;
                }
                else
                {
                    // Negative results, as from 'value-1', and indexes past the end of ExtraValues
                    // give no replacement.
                    iCol -= 2;
                    if (iCol > -1 && val.ExtraValues != null && iCol < val.ExtraValues.Length)
                    {
                        string familyStringToUse = null;
                        // The treemap's format string for the extra field wins over the node's
                        // when non-empty; with neither, the format stays null.
                        if (_tree.ExtraValueFieldFormatStrings != null && iCol < _tree.ExtraValueFieldFormatStrings.Count && !string.IsNullOrEmpty(_tree.ExtraValueFieldFormatStrings[iCol]))
                        {
                            familyStringToUse = _tree.ExtraValueFieldFormatStrings[iCol];
                        }
                        else if (val.ExtraValuesFormatStrings != null && iCol < val.ExtraValuesFormatStrings.Length && !string.IsNullOrEmpty(val.ExtraValuesFormatStrings[iCol]))
                        {
                            familyStringToUse = val.ExtraValuesFormatStrings[iCol];
                        }

                        value = val.ExtraValues[iCol];
                        fmt = familyStringToUse;
                        return true;
                    }
                }
            }
            value = null;
            fmt = null;
            return false;
        }

        /// <summary>
        /// The title font is 4 larger than the render font in InnerTitle mode and 2 larger
        /// otherwise, so a size of 10 becomes 14 or 12.
        /// </summary>
        public CellFormat GetTitleStyle()
        {
            CellFormat fmt = _tree.RenderFormat.Clone();
            fmt.FontSize = fmt.FontSize + ((_tree.ParentPlottingMode == Treemap.ParentPlottingModes.InnerTitle) ? 4 : 2);
            return fmt;
        }


    }
}
