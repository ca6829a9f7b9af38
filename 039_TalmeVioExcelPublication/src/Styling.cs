/*
 * Turns the SpreadsheetML style table of an exported workbook into a CSS file and records, in a
 * separate publication XML document, where each CSS class applies. It also records column widths,
 * row heights, rich-text character runs and hyperlink colours. CreateStyles is the entry point. It
 * stores the source XML, the live Excel interop objects and the selection in fields, then writes
 * every style to a temp CSS file. While doing so it builds a map from each ss:ID to its class
 * name. It then walks each worksheet to turn cell, row and column StyleIDs into position records
 * and sizes, and finally appends the hyperlink colours. Gradient fills are read per style through
 * the Excel object model and appended as extra CSS rules to the same temp file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using Range = Microsoft.Office.Interop.Excel.Range;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace TalmeVio.Excel.Publication
{
    /// <summary>
    /// Keeps all per-run state in fields that CreateStyles assigns, so the private methods and the
    /// public AddCellSizes overload depend on a prior CreateStyles call. For example, they need the
    /// selection type, the selection detail and the owner XmlDocument. A second CreateStyles call
    /// on the same instance overwrites those fields.
    /// </summary>
    public class Styling
    {

        /// <summary>
        /// Only the set of gradient-checked style IDs is created here. The pattern list, the temp
        /// directory and the link colours are set up in CreateStyles, so Patterns returns null
        /// until that method has run.
        /// </summary>
        public Styling()
        {
            this.m_stylesUpdatedFromExcelApi = new HashSet<string>();
        }

        /// <summary>
        /// The model workbook whose worksheets supply repeaters, grids, tables and embedded
        /// objects. AddStylePositions reads it through AddStylesForWorksheet and
        /// AddSheetStylePositions, so it must be assigned before CreateStyles is called.
        /// </summary>
        public TalmeVio.Excel.Model.Workbook Workbook
        {
            get
            {
                return this._wb;
            }
            set
            {
                this._wb = value;
            }
        }

        /// <summary>
        /// Exposes the list filled by CheckAndAddPattern during CreateStyles. Each entry is a
        /// distinct pattern ID and colour pair, in first-seen order. Each one matches a
        /// background-image URL that GetPatternUrl wrote into the CSS, so the image names can be
        /// rebuilt from the same two values.
        /// </summary>
        public List<Pattern> Patterns
        {
            get
            {
                return this.m_Patterns;
            }
        }

        /// <summary>
        /// Prefix for the pattern image URLs built by GetPatternUrl. A value of exactly "/" is
        /// handled separately so the URL does not begin with two slashes. A null or empty value
        /// gives a URL that starts at "/Repository".
        /// </summary>
        public string AppDir
        {
            get
            {
                return this.m_AppDir;
            }
            set
            {
                this.m_AppDir = value;
            }
        }

        /// <summary>
        /// Runs three steps whose order matters. CreateStyleSheet fills styleNameMap and sets the
        /// hyperlink fields. AddStylePositions needs that map to translate StyleIDs, and it may
        /// append gradient rules to the CSS file. AddLinkStyle reads the hyperlink fields. The
        /// returned path is the temp CSS file, which is complete only after all three steps have
        /// finished.
        /// </summary>
        public string CreateStyles(XmlDocument bookdoc, XmlElement booknode, Microsoft.Office.Interop.Excel.Application App, Microsoft.Office.Interop.Excel.Workbook oWorkbook, string OriginalBookName, SelectionType eSelectionType, string strSelectionDetail, List<string> colSheetsForViewports, Dictionary<string, XmlElement> dictSheetNameToElement, XmlDocument exceldoc, XmlNamespaceManager NsMgr)
        {
            Dictionary<string, string> styleNameMap = new Dictionary<string, string>();
            this.m_BookDoc = bookdoc;
            this.m_BookNode = booknode;
            this.m_ExcelBook = exceldoc;
            this.m_NsMgr = NsMgr;
            this.m_oApp = App;
            this.m_oWorkBook = oWorkbook;
            this.m_strOriginalBookName = OriginalBookName;
            this.m_eSelectionType = eSelectionType;
            this.m_strSelectionDetail = strSelectionDetail;
            this.m_colSheetsForViewports = colSheetsForViewports;
            this.m_dictSheetNameToElement = dictSheetNameToElement;
            // A new list on each call, so Patterns only reports patterns met in this workbook's
            // styles.
            this.m_Patterns = new List<Pattern>();
            this.m_TempDir = Path.GetTempPath();
            // Default link colours. WriteCssStyle replaces them when a style named Hyperlink or
            // Followed Hyperlink carries a Font colour.
            this.m_LinkColour = "#0000FF";
            this.m_FollowedLinkColour = "#800080";
            string cssPath = this.CreateStyleSheet(ref styleNameMap);
            this.AddStylePositions(styleNameMap);
            this.AddLinkStyle();
            return cssPath;
        }

        /// <summary>
        /// Every writer in this class uses this single path. CreateStyleSheet opens it to overwrite
        /// and CheckNonSpreadsheetMLStyles opens it to append, so the gradient rules land after the
        /// style classes they override. Path.GetTempPath returns a directory that ends in a
        /// separator, so plain concatenation gives a valid file path.
        /// </summary>
        private string GetTempPath()
        {
            return this.m_TempDir + "temp.css";
        }

        /// <summary>
        /// Writes the sC cell class first, then one class per ss:Style element in document order.
        /// The class name comes from the element's position, not its ID. The counter advances for
        /// every Style element, including those without an ss:ID and the Default style, so the
        /// third Style element becomes "s2". The map is passed by reference and read afterwards by
        /// CreateStyles.
        /// </summary>
        private string CreateStyleSheet(ref Dictionary<string, string> styleNameMap)
        {
            // The path is relative to the Workbook root element. The ss prefix is resolved through
            // m_NsMgr, so that manager must map ss to the SpreadsheetML namespace or no styles are
            // found.
            XmlNodeList styleNodes = this.m_ExcelBook.DocumentElement.SelectNodes("./ss:Styles/ss:Style", this.m_NsMgr);
            string tempPath = this.GetTempPath();
            string result;
            using (TextWriter textWriter = new StreamWriter(tempPath, false))
            {
                // One blank-style dictionary is shared by all styles. UpdateStyleDefaults only
                // reads it, so it is not changed between styles.
                Dictionary<string, string> defaultStyle = this.GetBlankStyle();
                // Maps a class name to its finished CSS properties so that later styles can
                // inherit from a parent. A parent is only found if its Style element comes earlier
                // in the file than the child.
                Dictionary<string, Dictionary<string, string>> dictStylesByNewName = new Dictionary<string, Dictionary<string, string>>();
                long styleIndex = 0L;
                this.WriteDefaultCellStyle(textWriter);
                foreach (XmlElement styleElement in styleNodes)
                {
                    this.WriteCssStyle(textWriter, styleElement, styleIndex, styleNameMap, dictStylesByNewName, defaultStyle);
                    // Checked arithmetic makes an overflow throw instead of wrapping. That would
                    // need more Style elements than a long can count.
                    styleIndex = checked(styleIndex + 1L);
                }
                result = tempPath;
            }
            return result;
        }

        private void WriteDefaultCellStyle(TextWriter writer)
        {
            // The sC class holds only padding, alignment inheritance and overflow. It does not go
            // through parent or default merging.
            this.WriteCssStyleFromDictionary(writer, DEFAULT_CELL_STYLE_NAME, this.GetDefaultCellStyle());
        }

        /// <summary>
        /// Fallback values for any property a style leaves unset. UpdateStyleDefaults adds them
        /// only where the style, its parent and the workbook Default style supplied nothing. Text
        /// aligns right by default, and the borders are 0px.
        /// </summary>
        private Dictionary<string, string> GetBlankStyle()
        {
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                {
                    "font-family",
                    "Arial"
                },
                {
                    "font-size",
                    XmlCommon.IntegerToString(10) + "pt"
                },
                {
                    "background-color",
                    "#FFFFFF"
                },
                {
                    "color",
                    "#000000"
                },
                {
                    "font-weight",
                    "normal"
                },
                {
                    "font-style",
                    "normal"
                },
                {
                    "text-decoration",
                    "none"
                },
                {
                    "border-left",
                    "0px"
                },
                {
                    "border-right",
                    "0px"
                },
                {
                    "border-top",
                    "0px"
                },
                {
                    "border-bottom",
                    "0px"
                },
                {
                    "text-align",
                    "right"
                },
                {
                    "vertical-align",
                    "bottom"
                },
                {
                    "padding-top",
                    "0px"
                },
                {
                    "padding-bottom",
                    "0px"
                },
                {
                    "padding-left",
                    "2px"
                },
                {
                    "padding-right",
                    "2px"
                },
                {
                    "overflow",
                    "hidden"
                }
            };
            return result;
        }

        /// <summary>
        /// Written under the class name sC. Text-align and vertical-align are set to inherit, so a
        /// cell's alignment follows its enclosing element unless a style class sets them.
        /// </summary>
        private Dictionary<string, string> GetDefaultCellStyle()
        {
            Dictionary<string, string> result = new Dictionary<string, string>
            {
                {
                    "padding-top",
                    "0px"
                },
                {
                    "padding-bottom",
                    "0px"
                },
                {
                    "padding-left",
                    "2px"
                },
                {
                    "padding-right",
                    "2px"
                },
                {
                    "text-align",
                    "inherit"
                },
                {
                    "vertical-align",
                    "inherit"
                },
                {
                    "overflow",
                    "hidden"
                }
            };
            return result;
        }

        /// <summary>
        /// Converts one ss:Style into a CSS class. The steps run in order: resolve the class name,
        /// then read the Interior, Font, Borders and Alignment sections, then fill gaps from the
        /// parent, then fill gaps from the workbook default and the blank style, then write. The
        /// has* flags record which sections the style itself contained. A missing section means
        /// "inherit that group", while a present but partial section keeps its gaps for the
        /// defaults.
        /// </summary>
        private void WriteCssStyle(TextWriter writer, XmlElement style, long styleIndex, Dictionary<string, string> styleNameMap, Dictionary<string, Dictionary<string, string>> dictStylesByNewName, Dictionary<string, string> BlankStyle)
        {
            XmlAttribute idAttribute = style.Attributes["ss:ID"];
            // A Style element without an ss:ID produces no class. The caller's counter still
            // advances, so class numbers can skip.
            if (idAttribute == null)
            {
                return;
            }
            string styleId = idAttribute.Value;
            string parentName = null;
            this.TryGetAttributeValue(style, "ss:Parent", ref parentName);
            string className;
            bool isDefaultStyle;
            // The ss:ID "Default" is given the fixed class sDef, and its final properties are kept
            // as the workbook default for styles processed after it.
            if (Operators.CompareString(styleId, "Default", false) == 0)
            {
                className = DEFAULT_STYLE_NAME;
                isDefaultStyle = true;
            }
            else
            {
                className = "s" + XmlCommon.LongToString(styleIndex);
                isDefaultStyle = false;
            }
            // If the same ss:ID appears twice, the class name from its first occurrence is reused.
            // The second definition is then written again under that same class.
            if (styleNameMap.ContainsKey(styleId))
            {
                className = styleNameMap[styleId];
            }
            else
            {
                styleNameMap.Add(styleId, className);
            }
            string styleName = "";
            if (this.TryGetAttributeValue(style, "ss:Name", ref styleName))
            {
                // The class of the style named Hyperlink is kept for AddLinkStyle. Its Font
                // colour, if present, replaces the link colour set in CreateStyles.
                if (Operators.CompareString(styleName, "Hyperlink", false) == 0)
                {
                    this.m_HyperLinkStyle = className;
                    XmlElement fontElement = (XmlElement)style.SelectSingleNode("Font");
                    if (fontElement != null)
                    {
                        string colour = null;
                        if (this.TryGetAttributeValue(fontElement, "ss:Color", ref colour))
                        {
                            this.m_LinkColour = colour;
                        }
                    }
                }
                else
                {
                    if (Operators.CompareString(styleName, "Followed Hyperlink", false) == 0)
                    {
                        XmlElement fontElement = (XmlElement)style.SelectSingleNode("Font");
                        if (fontElement != null)
                        {
                            string colour = null;
                            if (this.TryGetAttributeValue(fontElement, "ss:Color", ref colour))
                            {
                                this.m_FollowedLinkColour = colour;
                            }
                        }
                    }
                }
            }
            bool hasInterior = false;
            bool hasFont = false;
            bool hasBorders = false;
            bool hasAlignment = false;
            Dictionary<string, string> cssProperties = new Dictionary<string, string>();
            string hAlign = "left";
            string vAlign = "bottom";
            // Only four section names are handled, and any other child is skipped. Within a style,
            // each CSS property is added once with Dictionary.Add, so a second section that sets
            // the same property throws ArgumentException.
            foreach (XmlElement sectionElement in style.ChildNodes)
            {
                if (sectionElement.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                string name = sectionElement.Name;
                string attributeValue = null;
                if (Operators.CompareString(name, "Interior", false) != 0)
                {
                    if (Operators.CompareString(name, "Font", false) != 0)
                    {
                        if (Operators.CompareString(name, "Borders", false) != 0)
                        {
                            if (Operators.CompareString(name, "Alignment", false) != 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Each Border becomes a border-<position> declaration built from
                            // "weight px, line style, colour". Missing values default to black,
                            // Continuous and 1.
                            hasBorders = true;
                            foreach (XmlElement borderElement in sectionElement.ChildNodes)
                            {
                                if (borderElement.NodeType != XmlNodeType.Element)
                                {
                                    continue;
                                }
                                string position = null;
                                string weight = null;
                                string borderColour = null;
                                string lineStyle = null;
                                this.TryGetAttributeValue(borderElement, "ss:Position", ref position);
                                if (!this.TryGetAttributeValue(borderElement, "ss:Color", ref borderColour))
                                {
                                    borderColour = "#000000";
                                }
                                if (!this.TryGetAttributeValue(borderElement, "ss:LineStyle", ref lineStyle))
                                {
                                    lineStyle = "Continuous";
                                }
                                // A border without a weight is drawn 1px wide, and a Continuous
                                // line becomes dotted. For example, Position Bottom with LineStyle
                                // Continuous and no weight gives "border-bottom:1px dotted
                                // #000000". Adding Weight 2 gives "2px solid #000000".
                                if (!this.TryGetAttributeValue(borderElement, "ss:Weight", ref weight))
                                {
                                    weight = "1";
                                    if (Operators.CompareString(lineStyle, "Continuous", false) == 0)
                                    {
                                        lineStyle = "Dot";
                                    }
                                }
                                lineStyle = this.ExcelLineStyleToCss(lineStyle);
                                // The position is lowercased to build the property name, so Left
                                // gives border-left. Two Border elements with the same position
                                // make Add throw.
                                cssProperties.Add("border-" + Strings.LCase(position), weight + "px " + lineStyle + " " + borderColour);
                            }
                            continue;
                        }
                        // Alignment section: horizontal and vertical alignment, indent padding,
                        // rotation and stacked text.
                        hasAlignment = true;
                        if (this.TryGetAttributeValue(sectionElement, "ss:Horizontal", ref attributeValue))
                        {
                            // The horizontal value is lowercased before mapping. The indent
                            // padding goes on the matching side, so Horizontal Left with Indent 2
                            // gives padding-left of 2*12+2 = 26px.
                            string horizontal = Strings.LCase(attributeValue);
                            hAlign = this.ExcelHAlignToCss(horizontal);
                            cssProperties.Add("text-align", hAlign);
                            if (this.TryGetAttributeValue(sectionElement, "ss:Indent", ref attributeValue))
                            {
                                cssProperties.Add("padding-" + horizontal, this.ExcelIndentToCssPadding(attributeValue) + "px");
                            }
                        }
                        if (this.TryGetAttributeValue(sectionElement, "ss:Vertical", ref attributeValue))
                        {
                            vAlign = this.ExcelVAlignToCss(Strings.LCase(attributeValue));
                            cssProperties.Add("vertical-align", vAlign);
                        }
                        int rotation;
                        // The rotation is parsed with the invariant culture and its sign is
                        // flipped. A result of plus or minus 90 sets text-align and vertical-align
                        // to null. WriteCssStyleFromDictionary skips null values, and the keys
                        // still exist, so neither the parent nor the defaults can fill them in.
                        if (this.TryGetAttributeValue(sectionElement, "ss:Rotate", ref attributeValue) && int.TryParse(attributeValue, NumberStyles.Any, CultureInfo.InvariantCulture, out rotation))
                        {
                            rotation = checked(0 - rotation);
                            if (rotation == -90 || rotation == 90)
                            {
                                cssProperties["text-align"] = null;
                                cssProperties["vertical-align"] = null;
                            }
                        }
                        // Stacked text swaps the two axes. Horizontal left becomes vertical top
                        // and right becomes bottom. Vertical top becomes horizontal left and
                        // bottom becomes right. Anything else, including a value cleared by
                        // rotation, gives middle or center. So Horizontal Left with Vertical
                        // Bottom yields text-align right and vertical-align top.
                        if (this.TryGetAttributeValue(sectionElement, "ss:VerticalText", ref attributeValue) && Operators.CompareString(attributeValue, "1", false) == 0)
                        {
                            cssProperties.Add("writing-mode", "vertical-lr");
                            cssProperties.Add("text-orientation", "upright");
                            string textAlign;
                            cssProperties.TryGetValue("text-align", out textAlign);
                            string verticalAlign;
                            cssProperties.TryGetValue("vertical-align", out verticalAlign);
                            string stackedVerticalAlign = "middle";
                            if (Operators.CompareString(textAlign, "left", false) != 0)
                            {
                                if (Operators.CompareString(textAlign, "right", false) == 0)
                                {
                                    stackedVerticalAlign = "bottom";
                                }
                            }
                            else
                            {
                                stackedVerticalAlign = "top";
                            }
                            string stackedTextAlign = "center";
                            if (Operators.CompareString(verticalAlign, "top", false) != 0)
                            {
                                if (Operators.CompareString(verticalAlign, "bottom", false) == 0)
                                {
                                    stackedTextAlign = "right";
                                }
                            }
                            else
                            {
                                stackedTextAlign = "left";
                            }
                            cssProperties["text-align"] = stackedTextAlign;
                            cssProperties["vertical-align"] = stackedVerticalAlign;
                            cssProperties["letter-spacing"] = "0.5em";
                        }
                        continue;
                    }
                    // Font section: colour, family, size, bold, italic, strike-through, underline
                    // and sub/superscript.
                    hasFont = true;
                    if (this.TryGetAttributeValue(sectionElement, "ss:Color", ref attributeValue))
                    {
                        cssProperties.Add("color", attributeValue);
                    }
                    if (this.TryGetAttributeValue(sectionElement, "ss:FontName", ref attributeValue))
                    {
                        // A family name containing a space is quoted, so Times New Roman is
                        // written as 'Times New Roman'.
                        if (!string.IsNullOrEmpty(attributeValue) && attributeValue.IndexOf(' ') > -1)
                        {
                            attributeValue = "'" + attributeValue + "'";
                        }
                        cssProperties.Add("font-family", attributeValue);
                    }
                    if (this.TryGetAttributeValue(sectionElement, "ss:Size", ref attributeValue))
                    {
                        cssProperties.Add("font-size", attributeValue + "pt");
                    }
                    if (this.TryGetAttributeValue(sectionElement, "ss:Bold", ref attributeValue) && Operators.CompareString(attributeValue, "1", false) == 0)
                    {
                        cssProperties.Add("font-weight", "bold");
                    }
                    if (this.TryGetAttributeValue(sectionElement, "ss:Italic", ref attributeValue) && Operators.CompareString(attributeValue, "1", false) == 0)
                    {
                        cssProperties.Add("font-style", "italic");
                    }
                    // The decorations are joined with a space, so strike-through plus Single
                    // underline gives "line-through underline". Double and accounting underlines
                    // also map to a single underline.
                    string textDecoration = null;
                    string separator = null;
                    if (this.TryGetAttributeValue(sectionElement, "ss:StrikeThrough", ref attributeValue) && Operators.CompareString(attributeValue, "1", false) == 0)
                    {
                        textDecoration = textDecoration + separator + "line-through";
                        separator = " ";
                    }
                    if (this.TryGetAttributeValue(sectionElement, "ss:Underline", ref attributeValue))
                    {
                        if (Operators.CompareString(attributeValue, "Single", false) == 0 || Operators.CompareString(attributeValue, "SingleAccounting", false) == 0)
                        {
                            textDecoration = textDecoration + separator + "underline";
                            separator = " ";
                        }
                        else
                        {
                            if (Operators.CompareString(attributeValue, "Double", false) == 0 || Operators.CompareString(attributeValue, "DoubleAccounting", false) == 0)
                            {
                                textDecoration = textDecoration + separator + "underline";
                                separator = " ";
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(textDecoration))
                    {
                        cssProperties.Add("text-decoration", textDecoration);
                    }
                    // Subscript or superscript is used only when an Alignment section earlier in
                    // this style has not already set vertical-align.
                    if (this.TryGetAttributeValue(sectionElement, "ss:VerticalAlign", ref attributeValue) && !cssProperties.ContainsKey("vertical-align"))
                    {
                        if (Operators.CompareString(attributeValue, "Subscript", false) == 0)
                        {
                            cssProperties.Add("vertical-align", "sub");
                        }
                        else
                        {
                            if (Operators.CompareString(attributeValue, "Superscript", false) == 0)
                            {
                                cssProperties.Add("vertical-align", "super");
                            }
                        }
                    }
                }
                else
                {
                    // Interior section: the fill colour, plus a pattern image when Pattern and
                    // PatternColor are both present and the pattern name is one PatternNameToConst
                    // accepts. Solid patterns and unknown names get no image.
                    hasInterior = true;
                    if (this.TryGetAttributeValue(sectionElement, "ss:Color", ref attributeValue))
                    {
                        cssProperties.Add("background-color", attributeValue);
                    }
                    string patternName = null;
                    string patternColour = null;
                    int patternId = 0;
                    if (this.TryGetAttributeValue(sectionElement, "ss:Pattern", ref patternName) && this.TryGetAttributeValue(sectionElement, "ss:PatternColor", ref patternColour) && this.PatternNameToConst(patternName, ref patternId))
                    {
                        this.CheckAndAddPattern(patternId, patternColour);
                        cssProperties.Add("background-image", "url('" + this.GetPatternUrl(patternId, patternColour) + "')");
                    }
                }
            }
            // The parent is looked up by the new class name, and only groups the child lacked are
            // copied. A parent that has not been written yet, or whose ID is not in the map,
            // contributes nothing.
            if (Strings.Len(parentName) > 0 && styleNameMap.ContainsKey(parentName) && dictStylesByNewName.ContainsKey(styleNameMap[parentName]))
            {
                this.UpdateStyleFromParent(dictStylesByNewName[styleNameMap[parentName]], cssProperties, hasInterior, hasFont, hasBorders, hasAlignment);
            }
            // Runs after parent inheritance, so the parent's values take precedence over the
            // workbook default and the blank style.
            this.UpdateStyleDefaults(BlankStyle, cssProperties, hasFont, hasInterior);
            if (isDefaultStyle)
            {
                this.m_WorkbookDefaultStyle = cssProperties;
            }
            // The class is written immediately, so any later change to cssProperties does not
            // reach the CSS.
            this.WriteCssStyleFromDictionary(writer, className, cssProperties);
            // The first dictionary registered under a class name stays the inheritance source,
            // even when a duplicate ID is written again under that name.
            if (!dictStylesByNewName.ContainsKey(className))
            {
                dictStylesByNewName.Add(className, cssProperties);
            }
        }

        /// <summary>
        /// Swaps alignment axes for text rotated by plus or minus 90. At -90, horizontal left
        /// becomes vertical top and right becomes bottom, while vertical top becomes horizontal
        /// left and bottom becomes right. At 90 the mapping is mirrored, so left becomes bottom and
        /// top becomes right. Other rotations leave both values unchanged.
        /// </summary>
        private void ConvertAlignment(int rot, ref string halign, ref string valign)
        {
            string originalHAlign = halign;
            string originalVAlign = valign;
            if (rot == -90)
            {
                if (Operators.CompareString(originalHAlign, "left", false) != 0)
                {
                    if (Operators.CompareString(originalHAlign, "right", false) == 0)
                    {
                        valign = "bottom";
                    }
                }
                else
                {
                    valign = "top";
                }
                if (Operators.CompareString(originalVAlign, "top", false) != 0)
                {
                    if (Operators.CompareString(originalVAlign, "bottom", false) != 0)
                    {
                        return;
                    }
                    halign = "right";
                    return;
                }
                else
                {
                    halign = "left";
                    return;
                }
            }
            else
            {
                if (rot == 90)
                {
                    if (Operators.CompareString(originalHAlign, "left", false) != 0)
                    {
                        if (Operators.CompareString(originalHAlign, "right", false) == 0)
                        {
                            valign = "top";
                        }
                    }
                    else
                    {
                        valign = "bottom";
                    }
                    if (Operators.CompareString(originalVAlign, "top", false) != 0)
                    {
                        if (Operators.CompareString(originalVAlign, "bottom", false) != 0)
                        {
                            return;
                        }
                        halign = "left";
                        return;
                    }
                    else
                    {
                        halign = "right";
                    }
                }
            }
        }

        /// <summary>
        /// Maps a SpreadsheetML pattern name to the integer ID used in pattern image URLs and in
        /// the Patterns list. It returns false, with ID -1, for Solid and for any unrecognised
        /// name, and the caller then adds no background image.
        /// </summary>
        private bool PatternNameToConst(string patName, ref int patID)
        {
            bool result;
            if (Operators.CompareString(patName, "Gray75", false) == 0)
            {
                patID = -4126;
                result = true;
            }
            else
            {
                if (Operators.CompareString(patName, "Gray50", false) == 0)
                {
                    patID = -4125;
                    result = true;
                }
                else
                {
                    if (Operators.CompareString(patName, "Gray25", false) == 0)
                    {
                        patID = -4124;
                        result = true;
                    }
                    else
                    {
                        if (Operators.CompareString(patName, "Gray125", false) == 0)
                        {
                            patID = 17;
                            result = true;
                        }
                        else
                        {
                            if (Operators.CompareString(patName, "Gray0625", false) == 0)
                            {
                                patID = 18;
                                result = true;
                            }
                            else
                            {
                                if (Operators.CompareString(patName, "HorzStripe", false) == 0)
                                {
                                    patID = -4128;
                                    result = true;
                                }
                                else
                                {
                                    if (Operators.CompareString(patName, "VertStripe", false) == 0)
                                    {
                                        patID = -4166;
                                        result = true;
                                    }
                                    else
                                    {
                                        if (Operators.CompareString(patName, "ReverseDiagStripe", false) == 0)
                                        {
                                            patID = -4121;
                                            result = true;
                                        }
                                        else
                                        {
                                            if (Operators.CompareString(patName, "DiagStripe", false) == 0)
                                            {
                                                patID = -4162;
                                                result = true;
                                            }
                                            else
                                            {
                                                if (Operators.CompareString(patName, "DiagCross", false) == 0)
                                                {
                                                    patID = 9;
                                                    result = true;
                                                }
                                                else
                                                {
                                                    if (Operators.CompareString(patName, "ThickDiagCross", false) == 0)
                                                    {
                                                        patID = 10;
                                                        result = true;
                                                    }
                                                    else
                                                    {
                                                        if (Operators.CompareString(patName, "ThinHorzStripe", false) == 0)
                                                        {
                                                            patID = 11;
                                                            result = true;
                                                        }
                                                        else
                                                        {
                                                            if (Operators.CompareString(patName, "ThinVertStripe", false) == 0)
                                                            {
                                                                patID = 12;
                                                                result = true;
                                                            }
                                                            else
                                                            {
                                                                if (Operators.CompareString(patName, "ThinReverseDiagStripe", false) == 0)
                                                                {
                                                                    patID = 13;
                                                                    result = true;
                                                                }
                                                                else
                                                                {
                                                                    if (Operators.CompareString(patName, "ThinDiagStripe", false) == 0)
                                                                    {
                                                                        patID = 14;
                                                                        result = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Operators.CompareString(patName, "ThinHorzCross", false) == 0)
                                                                        {
                                                                            patID = 15;
                                                                            result = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (Operators.CompareString(patName, "ThinDiagCross", false) == 0)
                                                                            {
                                                                                patID = 16;
                                                                                result = true;
                                                                            }
                                                                            else
                                                                            {
                                                                                if (Operators.CompareString(patName, "Solid", false) == 0)
                                                                                {
                                                                                    patID = -1;
                                                                                    result = false;
                                                                                }
                                                                                else
                                                                                {
                                                                                    patID = -1;
                                                                                    result = false;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds the pair only if no existing entry has the same ID and colour. The colour
        /// comparison is binary and case-sensitive, so #ff0000 and #FF0000 are stored as two
        /// entries.
        /// </summary>
        private void CheckAndAddPattern(int patID, string patCol)
        {
            int lastIndex = checked(this.m_Patterns.Count - 1);
            for (int i = 0; i <= lastIndex; i = checked(i + 1))
            {
                Pattern pattern = this.m_Patterns[i];
                if (pattern.patternID == patID & Operators.CompareString(pattern.colour, patCol, false) == 0)
                {
                    return;
                }
            }
            Pattern newPattern = default(Pattern);
            newPattern.patternID = patID;
            newPattern.colour = patCol;
            this.m_Patterns.Add(newPattern);
        }

        /// <summary>
        /// Builds the image name from the ID followed by the colour with # replaced by _. For
        /// example, ID 17 and #FF0000 with AppDir "/app" give
        /// "/app/Repository/__Images__/Patterns/17_FF0000.png".
        /// </summary>
        private string GetPatternUrl(int patID, string patCol)
        {
            string result;
            if (Operators.CompareString(this.AppDir, "/", false) == 0)
            {
                result = "/Repository/__Images__/Patterns/" + Conversions.ToString(patID) + Strings.Replace(patCol, "#", "_", 1, -1, CompareMethod.Binary) + ".png";
            }
            else
            {
                result = this.AppDir + "/Repository/__Images__/Patterns/" + Conversions.ToString(patID) + Strings.Replace(patCol, "#", "_", 1, -1, CompareMethod.Binary) + ".png";
            }
            return result;
        }

        /// <summary>
        /// Expects an already lowercased value. Only centeracrossselection is renamed, to center,
        /// and every other value passes through unchanged.
        /// </summary>
        private string ExcelHAlignToCss(string sAlign)
        {
            string result;
            if (Operators.CompareString(sAlign, "centeracrossselection", false) == 0)
            {
                result = "center";
            }
            else
            {
                result = sAlign;
            }
            return result;
        }

        /// <summary>
        /// Expects an already lowercased value. Only center is renamed, to the CSS value middle,
        /// and top, bottom and other values pass through unchanged.
        /// </summary>
        private string ExcelVAlignToCss(string sAlign)
        {
            string result;
            if (Operators.CompareString(sAlign, "center", false) == 0)
            {
                result = "middle";
            }
            else
            {
                result = sAlign;
            }
            return result;
        }

        /// <summary>
        /// Each indent level adds 12px to the 2px base, so indent 3 gives 38. Conversions.ToLong
        /// throws InvalidCastException for non-numeric text.
        /// </summary>
        private string ExcelIndentToCssPadding(string Indent)
        {
            return XmlCommon.LongToString(checked(Conversions.ToLong(Indent) * EXCEL_INDENT_PADDING + EXCEL_DEFAULT_PADDING));
        }

        /// <summary>
        /// Builds the list of inheritable keys only for the groups the child had no section for.
        /// Padding-left and padding-right belong to the alignment group because indents set them. A
        /// key is copied only when the parent has it and the child does not, so the child's own
        /// values are never replaced.
        /// </summary>
        private void UpdateStyleFromParent(Dictionary<string, string> dictFrom, Dictionary<string, string> dictTo, bool ChildHasInterior, bool ChildHasFont, bool ChildHasBorders, bool ChildHasAlignment)
        {
            Dictionary<string, string> inheritedKeys = new Dictionary<string, string>();
            if (!ChildHasInterior)
            {
                inheritedKeys.Add("background-color", "");
            }
            if (!ChildHasFont)
            {
                inheritedKeys.Add("color", "");
                inheritedKeys.Add("font-family", "");
                inheritedKeys.Add("font-size", "");
                inheritedKeys.Add("font-weight", "");
                inheritedKeys.Add("font-style", "");
                inheritedKeys.Add("text-decoration", "");
            }
            if (!ChildHasBorders)
            {
                inheritedKeys.Add("border-top", "");
                inheritedKeys.Add("border-bottom", "");
                inheritedKeys.Add("border-left", "");
                inheritedKeys.Add("border-right", "");
            }
            if (!ChildHasAlignment)
            {
                inheritedKeys.Add("text-align", "");
                inheritedKeys.Add("padding-left", "");
                inheritedKeys.Add("padding-right", "");
                inheritedKeys.Add("vertical-align", "");
            }
            using (Dictionary<string, string>.KeyCollection.Enumerator keyEnumerator = inheritedKeys.Keys.GetEnumerator())
            {
                while (keyEnumerator.MoveNext())
                {
                    object key = keyEnumerator.Current;
                    if (dictFrom.ContainsKey(Conversions.ToString(key)) && !dictTo.ContainsKey(Conversions.ToString(key)))
                    {
                        dictTo.Add(Conversions.ToString(key), dictFrom[Conversions.ToString(key)]);
                    }
                }
            }
        }

        private void UpdateStyleDefaults(Dictionary<string, string> dictDefault, Dictionary<string, string> dictTo, bool HasFont, bool HasInterior)
        {
            // The workbook Default style supplies only keys starting with font- or background-,
            // and only for groups the style lacks. Plain color is not among them, so text colour
            // falls back to the blank style's black. Styles processed before Default find this
            // field null and skip this step.
            if (this.m_WorkbookDefaultStyle != null)
            {
                if (!HasFont)
                {
                    this.CopyStyles(dictTo, "font-");
                }
                if (!HasInterior)
                {
                    this.CopyStyles(dictTo, "background-");
                }
            }
            // The blank style then fills every key still missing. Keys set to null by rotation
            // already count as present and are left as they are.
            using (Dictionary<string, string>.KeyCollection.Enumerator keyEnumerator = dictDefault.Keys.GetEnumerator())
            {
                while (keyEnumerator.MoveNext())
                {
                    string key = keyEnumerator.Current;
                    if (!dictTo.ContainsKey(key))
                    {
                        dictTo.Add(key, dictDefault[key]);
                    }
                }
            }
        }

        /// <summary>
        /// The prefix is matched case-insensitively and existing keys are never overwritten. The
        /// non-short-circuit &amp; still evaluates both conditions, which has no side effect here.
        /// </summary>
        private void CopyStyles(Dictionary<string, string> dictTo, string prefix)
        {
            using (Dictionary<string, string>.KeyCollection.Enumerator keyEnumerator = this.m_WorkbookDefaultStyle.Keys.GetEnumerator())
            {
                while (keyEnumerator.MoveNext())
                {
                    string key = keyEnumerator.Current;
                    if (key.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase) & !dictTo.ContainsKey(key))
                    {
                        dictTo.Add(key, this.m_WorkbookDefaultStyle[key]);
                    }
                }
            }
        }

        /// <summary>
        /// Copies every key from dictFrom, replacing any value already in dictTo, unlike the other
        /// merge methods, which only fill gaps.
        /// </summary>
        private void OverwriteStyleDefaults(Dictionary<string, string> dictFrom, Dictionary<string, string> dictTo)
        {
            using (Dictionary<string, string>.KeyCollection.Enumerator keyEnumerator = dictFrom.Keys.GetEnumerator())
            {
                while (keyEnumerator.MoveNext())
                {
                    object key = keyEnumerator.Current;
                    dictTo[Conversions.ToString(key)] = dictFrom[Conversions.ToString(key)];
                }
            }
        }

        /// <summary>
        /// Writes ".name{", then one "key:value;" line per entry in dictionary enumeration order,
        /// then "}". Entries with a null or empty value are left out, which is how rotation removes
        /// alignment from the output.
        /// </summary>
        private void WriteCssStyleFromDictionary(TextWriter writer, string name, Dictionary<string, string> d)
        {
            writer.WriteLine("." + name + "{");
            using (Dictionary<string, string>.KeyCollection.Enumerator keyEnumerator = d.Keys.GetEnumerator())
            {
                while (keyEnumerator.MoveNext())
                {
                    object key = keyEnumerator.Current;
                    string value = d[Conversions.ToString(key)];
                    if (value != null && Strings.Len(value) > 0)
                    {
                        writer.WriteLine(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(key, ":"), value), ";"));
                    }
                }
            }
            writer.WriteLine("}");
        }

        /// <summary>
        /// Looks up the attribute by its qualified name as written in the document, for example
        /// "ss:Color", so the prefix must match literally. On a miss it sets val to an empty string
        /// and returns false. Callers such as the ss:Parent check rely on that empty string having
        /// length 0.
        /// </summary>
        private bool TryGetAttributeValue(XmlElement node, string AttributeName, ref string val)
        {
            XmlAttribute attribute = node.Attributes[AttributeName];
            bool result;
            if (attribute == null)
            {
                val = "";
                result = false;
            }
            else
            {
                val = attribute.Value;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Dot, DashDot and DashDotDot become dotted. Dash and SlantDashDot become dashed, Double
        /// becomes double, and Continuous or any unknown name becomes solid.
        /// </summary>
        private string ExcelLineStyleToCss(string linestyle)
        {
            string result;
            if (Operators.CompareString(linestyle, "Continuous", false) != 0)
            {
                if (Operators.CompareString(linestyle, "Dot", false) != 0)
                {
                    if (Operators.CompareString(linestyle, "DashDot", false) != 0)
                    {
                        if (Operators.CompareString(linestyle, "DashDotDot", false) != 0)
                        {
                            if (Operators.CompareString(linestyle, "Dash", false) != 0)
                            {
                                if (Operators.CompareString(linestyle, "SlantDashDot", false) != 0)
                                {
                                    if (Operators.CompareString(linestyle, "Double", false) != 0)
                                    {
                                        result = "solid";
                                    }
                                    else
                                    {
                                        result = "double";
                                    }
                                }
                                else
                                {
                                    result = "dashed";
                                }
                            }
                            else
                            {
                                result = "dashed";
                            }
                        }
                        else
                        {
                            result = "dotted";
                        }
                    }
                    else
                    {
                        result = "dotted";
                    }
                }
                else
                {
                    result = "dotted";
                }
            }
            else
            {
                result = "solid";
            }
            return result;
        }

        private void AddLinkStyle()
        {
            // CreateStyles gives both link colours non-empty defaults, so this condition holds
            // unless both were replaced by empty Font colours and no Hyperlink style was found. It
            // appends a styles element holding one hyperlink element under the book node.
            if (Strings.Len(this.m_HyperLinkStyle) > 0 | Strings.Len(this.m_LinkColour) > 0 | Strings.Len(this.m_FollowedLinkColour) > 0)
            {
                XmlElement stylesElement = this.m_BookDoc.CreateElement("styles");
                XmlElement hyperlinkElement = this.m_BookDoc.CreateElement("hyperlink");
                XmlCommon.SetAttribute(hyperlinkElement, "style", this.m_HyperLinkStyle);
                XmlCommon.SetAttribute(hyperlinkElement, "color", this.m_LinkColour);
                XmlCommon.SetAttribute(hyperlinkElement, "followcolor", this.m_FollowedLinkColour);
                stylesElement.AppendChild(hyperlinkElement);
                this.m_BookNode.AppendChild(stylesElement);
            }
        }

        /// <summary>
        /// Measures every model worksheet without scanning styles. It reuses the selection type and
        /// detail that CreateStyles stored, so it needs a prior CreateStyles call. The bounds are
        /// the range start plus its count, so a range starting at column 2 with 3 columns gives
        /// lMaxCol 5. Every sheet name must exist in dictSheetNameToElement, or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public void AddCellSizes(XmlDocument bookdoc, Dictionary<string, XmlElement> dictSheetNameToElement)
        {
            this.m_dictSheetNameToElement = dictSheetNameToElement;
            this.m_BookDoc = bookdoc;
            using (IEnumerator<TalmeVio.Model.Worksheet> sheetEnumerator = this._wb.Worksheets.GetEnumerator())
            {
                while (sheetEnumerator.MoveNext())
                {
                    TalmeVio.Excel.Model.Worksheet worksheet = (TalmeVio.Excel.Model.Worksheet)sheetEnumerator.Current;
                    XmlElement sheetElement = this.m_dictSheetNameToElement[worksheet.Name];
                    TalmeVio.Excel.Model.Range range;
                    if (this.m_eSelectionType == SelectionType.Range)
                    {
                        range = (TalmeVio.Excel.Model.Range)worksheet.Cells[this.m_strSelectionDetail];
                    }
                    else
                    {
                        range = (TalmeVio.Excel.Model.Range)worksheet.UsedRange;
                    }
                    long lMaxCol = checked(range.Column + range.ColumnCount);
                    long lMaxRow = checked(range.Row + range.RowCount);
                    this.AddCellSizes(worksheet.ExcelWorksheet, sheetElement, lMaxCol, lMaxRow);
                }
            }
        }

        private void AddStylePositions(Dictionary<string, string> dictStyles)
        {
            // Iterates the ss:Worksheet elements of the source XML. Each sheet is matched by name
            // to both the live Excel sheet and the publication sheet element.
            XmlNodeList worksheetNodes = this.m_ExcelBook.DocumentElement.SelectNodes("./ss:Worksheet", this.m_NsMgr);
            foreach (XmlElement worksheetElement in worksheetNodes)
            {
                // A Worksheet element without an ss:Name attribute throws NullReferenceException
                // here.
                string sheetName = worksheetElement.Attributes["ss:Name"].Value;
                if (this.AddStylesForWorksheet(sheetName))
                {
                    Worksheet worksheet = (Worksheet)((_Workbook)this.m_oWorkBook).Worksheets[sheetName];
                    XmlElement pubSheetElement = this.m_dictSheetNameToElement[sheetName];
                    Range range;
                    if (this.m_eSelectionType == SelectionType.Range)
                    {
                        range = ((_Worksheet)worksheet).get_Range(this.m_strSelectionDetail, Missing.Value);
                    }
                    else
                    {
                        range = ((_Worksheet)worksheet).UsedRange;
                    }
                    // These are inclusive last indexes. A used range starting at B3 with 4 columns
                    // and 10 rows gives lMaxCol 2+4-1 = 5 and lMaxRow 3+10-1 = 12. Cell sizes are
                    // still measured from column 1 and row 1 up to these limits.
                    long lMaxCol = checked(range.Column + range.Columns.Count - 1);
                    long lMaxRow = checked(range.Row + range.Rows.Count - 1);
                    this.AddSheetStylePositions(dictStyles, worksheetElement, pubSheetElement, lMaxCol, lMaxRow);
                    this.AddCellSizes((Worksheet)((_Workbook)this.m_oWorkBook).Sheets[sheetName], pubSheetElement, lMaxCol, lMaxRow);
                }
            }
        }

        private bool AddStylesForWorksheet(string sheetName)
        {
            bool result;
            if (Operators.CompareString(sheetName, "@@TALMEVIODEFS@@", false) == 0)
            {
                result = false;
            }
            else
            {
                TalmeVio.Excel.Model.WorksheetCollection worksheets = this.Workbook.Worksheets;
                IEnumerable<TalmeVio.Model.Repeater> repeaters = worksheets.SelectMany<TalmeVio.Model.Worksheet, TalmeVio.Model.Repeater, TalmeVio.Model.Repeater>(ws => ws.Repeaters, (ws, rep) => rep);
                using (IEnumerator<TalmeVio.Model.Repeater> repeaterEnumerator = repeaters.GetEnumerator())
                {
                    while (repeaterEnumerator.MoveNext())
                    {
                        if (Operators.CompareString(repeaterEnumerator.Current.GetWorksheetName(), sheetName, false) == 0)
                        {
                            result = false;
                            return result;
                        }
                    }
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Takes the standard height from the sheet. Finds the standard width by scanning row 1
        /// from the sheet's last column back to the first column that uses the standard width,
        /// falling back to 48. Then it records each column up to lMaxCol whose row-1 width differs
        /// exactly from that standard, and each row up to lMaxRow whose column-1 height differs.
        /// Indexes are written 0-based, so column 3 at width 96 gives index 2 and width 96.
        /// </summary>
        private void AddCellSizes(Worksheet sheet, XmlElement PubSheetNode, long lMaxCol, long lMaxRow)
        {
            double standardHeight = (double)((_Worksheet)sheet).StandardHeight;
            double standardWidth = 48.0;
            // Columns.Count is the total column count of the sheet, not of the used range. The
            // backward scan may therefore touch many cells through COM before it finds a
            // standard-width column.
            long scanColumn = ((_Worksheet)sheet).Columns.Count;
            while (scanColumn >= 1L)
            {
                Range range = (Range)((_Worksheet)sheet).Cells[1, scanColumn];
                if (Conversions.ToBoolean(range.UseStandardWidth))
                {
                    standardWidth = Conversions.ToDouble(range.Width);
                    break;
                }
                scanColumn = checked(scanColumn + -1L);
            }
            XmlCommon.SetAttribute(PubSheetNode, "standardwidth", XmlCommon.DoubleToString(standardWidth));
            XmlCommon.SetAttribute(PubSheetNode, "standardheight", XmlCommon.DoubleToString(standardHeight));
            XmlElement sizesElement = this.m_BookDoc.CreateElement("columns");
            PubSheetNode.AppendChild(sizesElement);
            for (long index = 1L; index <= lMaxCol; index = checked(index + 1L))
            {
                Range range = (Range)((_Worksheet)sheet).Cells[1, index];
                double size = Conversions.ToDouble(range.Width);
                if (size != standardWidth)
                {
                    XmlElement sizeElement = this.m_BookDoc.CreateElement("column");
                    XmlCommon.SetAttribute(sizeElement, "index", XmlCommon.LongToString(checked(index - 1L)));
                    XmlCommon.SetAttribute(sizeElement, "width", XmlCommon.VariantToString(size));
                    sizesElement.AppendChild(sizeElement);
                }
            }
            sizesElement = this.m_BookDoc.CreateElement("rows");
            PubSheetNode.AppendChild(sizesElement);
            for (long index = 1L; index <= lMaxRow; index = checked(index + 1L))
            {
                Range range = (Range)((_Worksheet)sheet).Cells[index, 1];
                double size = Conversions.ToDouble(range.Height);
                if (size != standardHeight)
                {
                    XmlElement sizeElement = this.m_BookDoc.CreateElement("row");
                    XmlCommon.SetAttribute(sizeElement, "index", XmlCommon.LongToString(checked(index - 1L)));
                    XmlCommon.SetAttribute(sizeElement, "height", XmlCommon.VariantToString(size));
                    sizesElement.AppendChild(sizeElement);
                }
            }
        }

        /// <summary>
        /// Probes each style ID once per instance through the live Excel object model. A gradient
        /// fill becomes an extra CSS rule for the same class, appended after the class itself so
        /// that it overrides background. The ID is marked before the try block, so an exception is
        /// swallowed and the style is not probed again. That includes a KeyNotFoundException when
        /// the ID is not in dictStyles.
        /// </summary>
        private void CheckNonSpreadsheetMLStyles(string style, Worksheet ws, long row, long col, Dictionary<string, string> dictStyles)
        {
            if (!this.m_stylesUpdatedFromExcelApi.Contains(style))
            {
                this.m_stylesUpdatedFromExcelApi.Add(style);
                try
                {
                    // Column-level styles arrive with row 0 and row-level styles with column 0, so
                    // the sample cell is taken from row 1 or column 1 of that column or row.
                    if (row == 0L)
                    {
                        row = 1L;
                    }
                    if (col == 0L)
                    {
                        col = 1L;
                    }
                    Range range = (Range)((_Worksheet)ws).Cells[row, col];
                    if (range.Interior.Gradient != null)
                    {
                        string cssName = dictStyles[style];
                        LinearGradient linearGradient = range.Interior.Gradient as LinearGradient;
                        RectangularGradient rectangularGradient = range.Interior.Gradient as RectangularGradient;
                        string cssRule = null;
                        ColorStops colorStops = null;
                        if (!Information.IsNothing(linearGradient))
                        {
                            // Excel's gradient angle is turned 90 degrees and wrapped below 360.
                            // Degree 0 gives 90deg and 300 gives 30deg, written with the invariant
                            // culture so the decimal separator is a dot.
                            double angle = linearGradient.Degree;
                            angle += 90.0;
                            if (angle >= 360.0)
                            {
                                angle -= 360.0;
                            }
                            cssRule = "." + cssName + "{background:linear-gradient(" + angle.ToString(CultureInfo.InvariantCulture) + "deg";
                            colorStops = linearGradient.ColorStops;
                        }
                        else
                        {
                            if (!Information.IsNothing(rectangularGradient))
                            {
                                string centreX;
                                string centreY;
                                // A rectangle left edge of 0.5 centres the radial gradient.
                                // Otherwise the centre is chosen from which edges equal 1, with 0%
                                // 0% as the fallback.
                                if (rectangularGradient.RectangleLeft == 0.5)
                                {
                                    centreX = "50%";
                                    centreY = "50%";
                                }
                                else
                                {
                                    bool leftIsOne = rectangularGradient.RectangleLeft == 1.0;
                                    bool rightIsOne = rectangularGradient.RectangleRight == 1.0;
                                    bool topIsOne = rectangularGradient.RectangleTop == 1.0;
                                    bool bottomIsOne = rectangularGradient.RectangleBottom == 1.0;
                                    if (leftIsOne && rightIsOne && topIsOne && bottomIsOne)
                                    {
                                        centreX = "100%";
                                        centreY = "100%";
                                    }
                                    else
                                    {
                                        if (leftIsOne && rightIsOne)
                                        {
                                            centreX = "100%";
                                            centreY = "0%";
                                        }
                                        else
                                        {
                                            if (topIsOne && bottomIsOne)
                                            {
                                                centreX = "0%";
                                                centreY = "100%";
                                            }
                                            else
                                            {
                                                centreX = "0%";
                                                centreY = "0%";
                                            }
                                        }
                                    }
                                }
                                cssRule = string.Concat(new string[]
                                {
                                    ".",
                                    cssName,
                                    "{background:radial-gradient(farthest-corner at ",
                                    centreX,
                                    " ",
                                    centreY
                                });
                                colorStops = rectangularGradient.ColorStops;
                            }
                        }
                        // A gradient that is neither linear nor rectangular leaves cssRule null,
                        // so nothing is written.
                        if (!Information.IsNothing(cssRule))
                        {
                            if (!Information.IsNothing(colorStops))
                            {
                                int count = colorStops.Count;
                                // The ColorStops collection is 1-based. Only the stop colours are
                                // emitted, without their positions, giving for example
                                // ".s5{background:linear-gradient(90deg,<colour>,<colour>);}".
                                for (int i = 1; i <= count; i = checked(i + 1))
                                {
                                    cssRule = cssRule + "," + XmlCommon.toRGB(Conversions.ToLong(colorStops[i].Color));
                                }
                            }
                            cssRule += ");}";
                            // Opens the shared temp file in append mode for each rule, so earlier
                            // classes and rules stay in place.
                            using (TextWriter textWriter = new StreamWriter(this.GetTempPath(), true))
                            {
                                textWriter.WriteLine(cssRule);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Fills a stylepos element and a charformats element for one sheet, using 0-based
        /// coordinates. The table style is recorded at (-1,-1), column styles at (x,-1), row styles
        /// at (-1,y) and cell styles at (x,y). Before scanning, each grid and table with a Location
        /// has it moved into Position and cleared. The finally block then sets every grid's and
        /// table's Location from the cell at its Position, including those whose Location was
        /// already null, even on an early return or an exception.
        /// </summary>
        private void AddSheetStylePositions(Dictionary<string, string> dictStyles, XmlElement sheet, XmlElement PubSheetNode, long lMaxCol, long lMaxRow)
        {
            string sheetName = PubSheetNode.GetAttribute("name");
            XmlElement tableElement = (XmlElement)sheet.SelectSingleNode("./ss:Table", this.m_NsMgr);
            if (tableElement != null)
            {
                XmlElement stylePosElement = this.m_BookDoc.CreateElement("stylepos");
                XmlElement charFormatsElement = this.m_BookDoc.CreateElement("charformats");
                PubSheetNode.AppendChild(stylePosElement);
                PubSheetNode.AppendChild(charFormatsElement);
                Dictionary<string, XmlElement> styleNodes = new Dictionary<string, XmlElement>();
                Worksheet worksheet = (Worksheet)((_Workbook)this.m_oWorkBook).Worksheets[sheetName];
                TalmeVio.Model.Worksheet modelWorksheet = this.Workbook.Worksheets[sheetName];
                // Checked arithmetic makes overflows in the index calculations below throw instead
                // of wrapping.
                checked
                {
                    try
                    {
                        foreach (TalmeVio.Model.Grid grid in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Grid>)modelWorksheet.Grids))
                        {
                            if (grid.Location != null)
                            {
                                grid.Position = grid.Location.Location;
                                grid.Location = null;
                            }
                        }
                        foreach (TalmeVio.Model.Table table in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Table>)modelWorksheet.Tables))
                        {
                            if (table.Location != null)
                            {
                                table.Position = table.Location.Location;
                                table.Location = null;
                            }
                        }
                        string attributeText = null;
                        string spanText = null;
                        string styleAttribute = null;
                        if (this.TryGetAttributeValue(tableElement, "ss:StyleID", ref styleAttribute))
                        {
                            this.AddPosNode(stylePosElement, styleNodes, dictStyles, -1L, -1L, styleAttribute);
                        }
                        XmlNodeList columnNodes = tableElement.SelectNodes("./ss:Column", this.m_NsMgr);
                        XmlNodeList rowNodes = tableElement.SelectNodes("./ss:Row", this.m_NsMgr);
                        long row = 0L;
                        long column = 0L;
                        foreach (XmlElement columnElement in columnNodes)
                        {
                            // An ss:Index gives the absolute 1-based column, and otherwise the
                            // column follows the previous one. Span counts the extra columns, so
                            // Index 3 with Span 1 and StyleID s21 records positions x=2 and x=3.
                            // Only the starting column is checked against lMaxCol.
                            if (this.TryGetAttributeValue(columnElement, "ss:Index", ref attributeText))
                            {
                                column = Conversions.ToLong(attributeText);
                            }
                            else
                            {
                                column += 1L;
                            }
                            if (column > lMaxCol)
                            {
                                break;
                            }
                            long spanCount;
                            if (this.TryGetAttributeValue(columnElement, "ss:Span", ref spanText))
                            {
                                spanCount = Conversions.ToLong(spanText) + 1L;
                            }
                            else
                            {
                                spanCount = 1L;
                            }
                            if (this.TryGetAttributeValue(columnElement, "ss:StyleID", ref styleAttribute))
                            {
                                this.CheckNonSpreadsheetMLStyles(styleAttribute, worksheet, row, column, dictStyles);
                                long lastOffset = spanCount - 1L;
                                for (long offset = 0L; offset <= lastOffset; offset += 1L)
                                {
                                    this.AddPosNode(stylePosElement, styleNodes, dictStyles, column - 1L + offset, -1L, styleAttribute);
                                }
                            }
                        }
                        // The counters are reset because rows use their own sequence; column is
                        // reused for the cells inside each row.
                        row = 0L;
                        column = 0L;
                        foreach (XmlElement rowElement in rowNodes)
                        {
                            // Rows follow the same index and span rules as columns, and stop once
                            // the row number passes lMaxRow.
                            if (this.TryGetAttributeValue(rowElement, "ss:Index", ref attributeText))
                            {
                                row = Conversions.ToLong(attributeText);
                            }
                            else
                            {
                                row += 1L;
                            }
                            if (row > lMaxRow)
                            {
                                break;
                            }
                            long spanCount;
                            if (this.TryGetAttributeValue(rowElement, "ss:Span", ref spanText))
                            {
                                spanCount = Conversions.ToLong(spanText) + 1L;
                            }
                            else
                            {
                                spanCount = 1L;
                            }
                            if (this.TryGetAttributeValue(rowElement, "ss:StyleID", ref styleAttribute))
                            {
                                // Column is 0 at this point, so the gradient probe samples column
                                // 1 of this row.
                                this.CheckNonSpreadsheetMLStyles(styleAttribute, worksheet, row, column, dictStyles);
                                long lastOffset = spanCount - 1L;
                                for (long offset = 0L; offset <= lastOffset; offset += 1L)
                                {
                                    this.AddPosNode(stylePosElement, styleNodes, dictStyles, -1L, row - 1L + offset, styleAttribute);
                                }
                            }
                            // Each row starts its cells at column 0, so the first cell without an
                            // ss:Index is column 1.
                            column = 0L;
                            foreach (object cellNode in rowElement.ChildNodes)
                            {
                                XmlElement cellElement = (XmlElement)cellNode;
                                if (cellElement.NodeType == XmlNodeType.Element)
                                {
                                    if (this.TryGetAttributeValue(cellElement, "ss:Index", ref attributeText))
                                    {
                                        column = Conversions.ToLong(attributeText);
                                    }
                                    else
                                    {
                                        column += 1L;
                                    }
                                    if (column > lMaxCol)
                                    {
                                        break;
                                    }
                                    // A cell that lies under an embedded object without
                                    // LeaveUserFormatting gets neither a style position nor
                                    // character formats. The object's Intersects test receives
                                    // 0-based coordinates.
                                    bool coveredByObject = false;
                                    using (IEnumerator<IEmbeddedObject> objectEnumerator = modelWorksheet.EmbeddedObjects.GetEnumerator())
                                    {
                                        while (objectEnumerator.MoveNext())
                                        {
                                            IEmbeddedObject embeddedObject = objectEnumerator.Current;
                                            if (!embeddedObject.LeaveUserFormatting && embeddedObject.Intersects(new System.Drawing.Point((int)(column - 1L), (int)(row - 1L))))
                                            {
                                                coveredByObject = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (!coveredByObject)
                                    {
                                        if (this.TryGetAttributeValue(cellElement, "ss:StyleID", ref styleAttribute))
                                        {
                                            this.CheckNonSpreadsheetMLStyles(styleAttribute, worksheet, row, column, dictStyles);
                                            this.AddPosNode(stylePosElement, styleNodes, dictStyles, column - 1L, row - 1L, styleAttribute);
                                        }
                                        foreach (XmlElement dataElement in cellElement.ChildNodes)
                                        {
                                            // Only a Data element whose content is more than a
                                            // single text node counts as rich text. Such cells are
                                            // skipped when CellIsMicroChartsOutput judges them to
                                            // be in-cell chart output.
                                            if (dataElement.NodeType == XmlNodeType.Element && (Operators.CompareString(dataElement.Name, "Data", false) == 0 || Operators.CompareString(dataElement.Name, "ss:Data", false) == 0) && this.CellDataHasCharFormatting(dataElement))
                                            {
                                                if (this.CellIsMicroChartsOutput(sheetName, row, column))
                                                {
                                                    continue;
                                                }
                                                XmlElement charFormatElement = this.m_BookDoc.CreateElement("charformat");
                                                XmlCommon.SetAttribute(charFormatElement, "x", XmlCommon.LongToString(column - 1L));
                                                XmlCommon.SetAttribute(charFormatElement, "y", XmlCommon.LongToString(row - 1L));
                                                this.AddCharFormatLengths(charFormatElement, dataElement);
                                                charFormatsElement.AppendChild(charFormatElement);
                                            }
                                        }
                                    }
                                    // MergeAcross moves the column to the last merged cell. A cell
                                    // at column 2 with MergeAcross 2 leaves column at 4, so the
                                    // next cell without an ss:Index is column 5. This applies even
                                    // when the cell was covered by an object.
                                    if (this.TryGetAttributeValue(cellElement, "ss:MergeAcross", ref attributeText))
                                    {
                                        column = column + Conversions.ToLong(attributeText);
                                    }
                                }
                            }
                        }
                        // The return inside try still runs the finally block, which restores grid
                        // and table locations.
                        return;
                    }
                    finally
                    {
                        foreach (TalmeVio.Model.Grid grid in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Grid>)modelWorksheet.Grids))
                        {
                            grid.Location = modelWorksheet.Cells[grid.Position];
                        }
                        foreach (TalmeVio.Model.Table table in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Table>)modelWorksheet.Tables))
                        {
                            table.Location = modelWorksheet.Cells[table.Position];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores style IDs that are missing from the name map. For each ID it creates one style
        /// element per sheet, named with the CSS class, on first use, and appends the elements in
        /// first-use order. Every call then adds a pos child. A value of -1 in x or y stands for a
        /// whole row, a whole column or the whole table.
        /// </summary>
        private void AddPosNode(XmlElement StylePosNode, Dictionary<string, XmlElement> StyleNodes, Dictionary<string, string> StyleNames, long X, long Y, string StyleName)
        {
            string cssName = null;
            if (StyleNames.TryGetValue(StyleName, out cssName))
            {
                XmlElement styleElement;
                if (StyleNodes.ContainsKey(StyleName))
                {
                    styleElement = StyleNodes[StyleName];
                }
                else
                {
                    styleElement = this.m_BookDoc.CreateElement("style");
                    XmlCommon.SetAttribute(styleElement, "name", cssName);
                    StyleNodes.Add(StyleName, styleElement);
                    StylePosNode.AppendChild(styleElement);
                }
                XmlElement posElement = this.m_BookDoc.CreateElement("pos");
                XmlCommon.SetAttribute(posElement, "x", XmlCommon.LongToString(X));
                XmlCommon.SetAttribute(posElement, "y", XmlCommon.LongToString(Y));
                styleElement.AppendChild(posElement);
            }
        }

        private bool CellDataHasCharFormatting(XmlElement CellDataNode)
        {
            bool result;
            // No children means no formatting, and a single text child means plain text. A single
            // element child, or more than one node, counts as character formatting.
            switch (CellDataNode.ChildNodes.Count)
            {
                case 0:
                    result = false;
                    return result;
                case 1:
                    if (CellDataNode.ChildNodes[0].NodeType == XmlNodeType.Text)
                    {
                        result = false;
                        return result;
                    }
                    result = true;
                    return result;
                default:
                    result = true;
                    return result;
            }
        }

        /// <summary>
        /// When Font.Name comes back non-null, the whole cell has one font, and that font decides
        /// the result. Otherwise, if the cell has text, it samples four characters: the first, the
        /// ones at one third and two thirds, and the last. It returns true when more than two of
        /// them use a chart font. For 9 characters, the samples are at 1, 3, 6 and 9.
        /// </summary>
        private bool CellIsMicroChartsOutput(string sheetName, long Row, long col)
        {
            Worksheet worksheet = (Worksheet)((_Workbook)this.m_oWorkBook).Worksheets[sheetName];
            Range range = (Range)((_Worksheet)worksheet).Cells[Row, col];
            bool result;
            if (!XmlCommon.IsNull(range.Font.Name))
            {
                string fontName = Conversions.ToString(range.Font.Name);
                result = this.IsMicrochartFont(fontName);
            }
            else
            {
                if (Strings.Len(range.Text) > 0)
                {
                    long count = range.get_Characters(Missing.Value, Missing.Value).Count;
                    string firstFont = Conversions.ToString(range.get_Characters(1, 1).Font.Name);
                    string oneThirdFont = Conversions.ToString(range.get_Characters(count / 3.0, 1).Font.Name);
                    string twoThirdsFont = Conversions.ToString(range.get_Characters(checked(count * 2L) / 3.0, 1).Font.Name);
                    string lastFont = Conversions.ToString(range.get_Characters(count, 1).Font.Name);
                    long chartFontCount = 0L;
                    if (this.IsMicrochartFont(firstFont))
                    {
                        chartFontCount = checked(chartFontCount + 1L);
                    }
                    if (this.IsMicrochartFont(oneThirdFont))
                    {
                        chartFontCount = checked(chartFontCount + 1L);
                    }
                    if (this.IsMicrochartFont(twoThirdsFont))
                    {
                        chartFontCount = checked(chartFontCount + 1L);
                    }
                    if (this.IsMicrochartFont(lastFont))
                    {
                        chartFontCount = checked(chartFontCount + 1L);
                    }
                    result = (chartFontCount > 2L);
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Compares a lowercased prefix, including its trailing space. So "Micro Bars" and
        /// "TalmeVio InCell X" match, while "Microsoft Sans Serif" does not. A null name gives an
        /// empty prefix and returns false.
        /// </summary>
        private bool IsMicrochartFont(string FontName)
        {
            bool result;
            if (Operators.CompareString(Strings.LCase(Strings.Left(FontName, Strings.Len("talmevio incell "))), "talmevio incell ", false) == 0 | Operators.CompareString(Strings.LCase(Strings.Left(FontName, Strings.Len("micro "))), "micro ", false) == 0)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Walks the Data element depth-first in document order. Each non-empty text node is parsed
        /// as a length, and a chars element with that len is emitted when it is above zero. Text
        /// that is not a whole number makes Conversions.ToLong throw InvalidCastException.
        /// </summary>
        private void AddCharFormatLengths(XmlElement charformat, XmlElement currentNode)
        {
            foreach (XmlNode childNode in currentNode.ChildNodes)
            {
                if (childNode.NodeType == XmlNodeType.Text)
                {
                    if (Strings.Len(childNode.InnerText) > 0)
                    {
                        long length = Conversions.ToLong(childNode.InnerText);
                        if (length > 0L)
                        {
                            XmlElement charsElement = this.m_BookDoc.CreateElement("chars");
                            XmlCommon.SetAttribute(charsElement, "len", XmlCommon.LongToString(length));
                            charformat.AppendChild(charsElement);
                        }
                    }
                }
                else
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        this.AddCharFormatLengths(charformat, (XmlElement)childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a sheet name to its element in the publication document. Any name not present makes
        /// the indexer lookups throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, XmlElement> m_dictSheetNameToElement;

        /// <summary>
        /// The document that creates every new element. It must own m_BookNode and the sheet
        /// elements, because XmlNode.AppendChild rejects nodes created by another document.
        /// </summary>
        private XmlDocument m_BookDoc;

        private XmlElement m_BookNode;

        /// <summary>
        /// The SpreadsheetML source read for Style and Worksheet elements. It is queried only
        /// through m_NsMgr.
        /// </summary>
        private XmlDocument m_ExcelBook;

        private XmlNamespaceManager m_NsMgr;

        private string m_TempDir;

        private Microsoft.Office.Interop.Excel.Application m_oApp;

        private Microsoft.Office.Interop.Excel.Workbook m_oWorkBook;

        private string m_strOriginalBookName;

        /// <summary>
        /// With SelectionType.Range, m_strSelectionDetail is used as a cell address for the bounds.
        /// With any other value, the sheet's used range is used.
        /// </summary>
        private SelectionType m_eSelectionType;

        private string m_strSelectionDetail;

        private List<string> m_colSheetsForViewports;

        /// <summary>
        /// The class name given to the style whose ss:ID is "Default".
        /// </summary>
        private const string DEFAULT_STYLE_NAME = "sDef";

        /// <summary>
        /// The class name of the base cell style written first in the CSS file.
        /// </summary>
        private const string DEFAULT_CELL_STYLE_NAME = "sC";

        private const int EXCEL_DEFAULT_PADDING = 2;

        /// <summary>
        /// Pixels of padding added per indent level on top of EXCEL_DEFAULT_PADDING.
        /// </summary>
        private const int EXCEL_INDENT_PADDING = 12;

        private string m_HyperLinkStyle;

        private string m_LinkColour;

        private string m_FollowedLinkColour;

        private List<Pattern> m_Patterns;

        /// <summary>
        /// Set when the Default style is written. Only its font- and background- keys are later
        /// copied into styles that lack those sections.
        /// </summary>
        private Dictionary<string, string> m_WorkbookDefaultStyle;

        private string m_AppDir;

        /// <summary>
        /// A value type, so CheckAndAddPattern compares the ID and colour fields directly to detect
        /// duplicates.
        /// </summary>
        public struct Pattern
        {

            public int patternID;

            public string colour;
        }

        private TalmeVio.Excel.Model.Workbook _wb;
        /// <summary>
        /// The style IDs already probed for gradients. It lives as long as the instance, and
        /// CreateStyles does not clear it.
        /// </summary>
        private HashSet<string> m_stylesUpdatedFromExcelApi;
    }
}
