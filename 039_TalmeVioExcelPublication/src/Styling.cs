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
    /// Builds the CSS stylesheet from the workbook's SpreadsheetML styles and records in the
    /// publication document where each style is used, plus sheet sizes and hyperlink colours.
    /// </summary>
    public class Styling
    {

        public Styling()
        {
            this.m_stylesUpdatedFromExcelApi = new HashSet<string>();
        }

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

        public List<Pattern> Patterns
        {
            get
            {
                return this.m_Patterns;
            }
        }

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
        /// Returns the path of the temp CSS file. Style rules are written first so that
        /// AddStylePositions can map source style IDs to CSS class names and append gradient rules
        /// to the same file.
        /// </summary>
        public string CreateStyles(XmlDocument bookdoc, XmlElement booknode, Microsoft.Office.Interop.Excel.Application App, Microsoft.Office.Interop.Excel.Workbook oWorkbook, string OriginalBookName, SelectionType eSelectionType, string strSelectionDetail, List<string> colSheetsForViewports, Dictionary<string, XmlElement> dictSheetNameToElement, XmlDocument exceldoc, XmlNamespaceManager NsMgr)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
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
            this.m_Patterns = new List<Pattern>();
            this.m_TempDir = Path.GetTempPath();
            // Link colours start with fixed defaults and are replaced only when the workbook's
            // Hyperlink or Followed Hyperlink style sets a font colour.
            this.m_LinkColour = "#0000FF";
            this.m_FollowedLinkColour = "#800080";
            string result = this.CreateStyleSheet(ref dictionary);
            this.AddStylePositions(dictionary);
            this.AddLinkStyle();
            return result;
        }

        private string GetTempPath()
        {
            // The same file name is used on every run, so concurrent runs sharing a temp folder
            // would write into one file.
            string text = this.m_TempDir + "temp.css";
            return text;
        }

        private string CreateStyleSheet(ref Dictionary<string, string> styleNameMap)
        {
            XmlNodeList xmlNodeList = this.m_ExcelBook.DocumentElement.SelectNodes("./ss:Styles/ss:Style", this.m_NsMgr);
            string tempPath = this.GetTempPath();
            string result;
            // The temp CSS file is truncated here and later appended to by
            // CheckNonSpreadsheetMLStyles, so gradient rules always follow the plain style rules
            // and can override their background.
            using (TextWriter textWriter = new StreamWriter(tempPath, false))
            {
                Dictionary<string, string> defaultStyle = this.GetBlankStyle();
                Dictionary<string, Dictionary<string, string>> dictStylesByNewName = new Dictionary<string, Dictionary<string, string>>();
                // The class number counts every Style node, including ones skipped for lacking an
                // ID, so class names follow document order.
                long num = 0L;
                this.WriteDefaultCellStyle(textWriter);
                foreach (XmlElement xmlElement in xmlNodeList)
                {
                    this.WriteCssStyle(textWriter, xmlElement, num, styleNameMap, dictStylesByNewName, defaultStyle);
                    num = checked(num + 1L);
                }
                result = tempPath;
            }
            return result;
        }

        /// <summary>
        /// Writes the sC rule that every cell gets whatever its style, holding padding and overflow
        /// only.
        /// </summary>
        private void WriteDefaultCellStyle(TextWriter writer)
        {
            this.WriteCssStyleFromDictionary(writer, "sC", this.GetDefaultCellStyle());
        }

        /// <summary>
        /// Fallback values for any property a style leaves unset after its parent and the workbook
        /// default have been applied.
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
        /// Writes one CSS class for a SpreadsheetML Style element. A missing property comes first
        /// from the parent style, if it was already written, then from the workbook default for
        /// font and background, and last from BlankStyle.
        /// </summary>
        private void WriteCssStyle(TextWriter writer, XmlElement style, long styleIndex, Dictionary<string, string> styleNameMap, Dictionary<string, Dictionary<string, string>> dictStylesByNewName, Dictionary<string, string> BlankStyle)
        {
            XmlAttribute xmlAttribute = style.Attributes["ss:ID"];
            if (xmlAttribute == null)
            {
                return;
            }
            string value = xmlAttribute.Value;
            string parentName = null;
            this.TryGetAttributeValue(style, "ss:Parent", ref parentName);
            string text;
            bool flag;
            // The Default style is always named sDef; every other style becomes s plus its
            // position, e.g. the fifth Style node becomes s4.
            if (Operators.CompareString(value, "Default", false) == 0)
            {
                text = "sDef";
                flag = true;
            }
            else
            {
                text = "s" + XmlCommon.LongToString(styleIndex);
                flag = false;
            }
            // If the same ID appears twice, the first class name is reused.
            if (styleNameMap.ContainsKey(value))
            {
                text = styleNameMap[value];
            }
            else
            {
                styleNameMap.Add(value, text);
            }
            string text2 = "";
            if (this.TryGetAttributeValue(style, "ss:Name", ref text2))
            {
                if (Operators.CompareString(text2, "Hyperlink", false) == 0)
                {
                    this.m_HyperLinkStyle = text;
                    XmlElement xmlElement = (XmlElement)style.SelectSingleNode("Font");
                    if (xmlElement != null)
                    {
                        string text3 = null;
                        if (this.TryGetAttributeValue(xmlElement, "ss:Color", ref text3))
                        {
                            this.m_LinkColour = text3;
                        }
                    }
                }
                else
                {
                    if (Operators.CompareString(text2, "Followed Hyperlink", false) == 0)
                    {
                        XmlElement xmlElement = (XmlElement)style.SelectSingleNode("Font");
                        if (xmlElement != null)
                        {
                            string text3 = null;
                            if (this.TryGetAttributeValue(xmlElement, "ss:Color", ref text3))
                            {
                                this.m_FollowedLinkColour = text3;
                            }
                        }
                    }
                }
            }
            // These flags record which sections the style defines, in the order Interior, Font,
            // Borders, Alignment, so inheritance fills only the missing sections.
            bool flag2 = false;
            bool flag3 = false;
            bool flag4 = false;
            bool flag5 = false;
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string text4 = "left";
            string text5 = "bottom";
            foreach (XmlElement xmlElement in style.ChildNodes)
            {
                if (xmlElement.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                string name = xmlElement.Name;
                string text3 = null;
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
                            flag4 = true;
                            foreach (XmlElement xmlElement2 in xmlElement.ChildNodes)
                            {
                                if (xmlElement2.NodeType != XmlNodeType.Element)
                                {
                                    continue;
                                }
                                string text8 = null;
                                string text9 = null;
                                string text10 = null;
                                string text11 = null;
                                this.TryGetAttributeValue(xmlElement2, "ss:Position", ref text8);
                                if (!this.TryGetAttributeValue(xmlElement2, "ss:Color", ref text10))
                                {
                                    text10 = "#000000";
                                }
                                if (!this.TryGetAttributeValue(xmlElement2, "ss:LineStyle", ref text11))
                                {
                                    text11 = "Continuous";
                                }
                                // A border with no weight is drawn 1px, and a Continuous line
                                // without a weight is shown as dotted.
                                if (!this.TryGetAttributeValue(xmlElement2, "ss:Weight", ref text9))
                                {
                                    text9 = "1";
                                    if (Operators.CompareString(text11, "Continuous", false) == 0)
                                    {
                                        text11 = "Dot";
                                    }
                                }
                                text11 = this.ExcelLineStyleToCss(text11);
                                // The Position value is lower-cased into the property name, so
                                // Left becomes border-left; a repeated position throws on Add.
                                dictionary.Add("border-" + Strings.LCase(text8), text9 + "px " + text11 + " " + text10);
                            }
                            continue;
                        }
                        flag5 = true;
                        if (this.TryGetAttributeValue(xmlElement, "ss:Horizontal", ref text3))
                        {
                            string text17 = Strings.LCase(text3);
                            text4 = this.ExcelHAlignToCss(text17);
                            dictionary.Add("text-align", text4);
                            if (this.TryGetAttributeValue(xmlElement, "ss:Indent", ref text3))
                            {
                                // The indent pads on the side named by the horizontal alignment,
                                // e.g. Indent 2 with Left gives padding-left:26px.
                                dictionary.Add("padding-" + text17, this.ExcelIndentToCssPadding(text3) + "px");
                            }
                        }
                        if (this.TryGetAttributeValue(xmlElement, "ss:Vertical", ref text3))
                        {
                            text5 = this.ExcelVAlignToCss(Strings.LCase(text3));
                            dictionary.Add("vertical-align", text5);
                        }
                        int num;
                        if (this.TryGetAttributeValue(xmlElement, "ss:Rotate", ref text3) && int.TryParse(text3, NumberStyles.Any, CultureInfo.InvariantCulture, out num))
                        {
                            // The rotation sign is flipped; at plus or minus 90 both alignments
                            // are set to null, which WriteCssStyleFromDictionary leaves out and
                            // which also blocks a later inherited value.
                            num = checked(0 - num);
                            if (num == -90 || num == 90)
                            {
                                dictionary["text-align"] = null;
                                dictionary["vertical-align"] = null;
                            }
                        }
                        // Stacked vertical text swaps the axes: horizontal left/right becomes
                        // vertical top/bottom, and vertical top/bottom becomes left/right text
                        // alignment, with middle and center as defaults.
                        if (this.TryGetAttributeValue(xmlElement, "ss:VerticalText", ref text3) && Operators.CompareString(text3, "1", false) == 0)
                        {
                            dictionary.Add("writing-mode", "vertical-lr");
                            dictionary.Add("text-orientation", "upright");
                            string value2;
                            dictionary.TryGetValue("text-align", out value2);
                            string value3;
                            dictionary.TryGetValue("vertical-align", out value3);
                            string value4 = "middle";
                            if (Operators.CompareString(value2, "left", false) != 0)
                            {
                                if (Operators.CompareString(value2, "right", false) == 0)
                                {
                                    value4 = "bottom";
                                }
                            }
                            else
                            {
                                value4 = "top";
                            }
                            string value5 = "center";
                            if (Operators.CompareString(value3, "top", false) != 0)
                            {
                                if (Operators.CompareString(value3, "bottom", false) == 0)
                                {
                                    value5 = "right";
                                }
                            }
                            else
                            {
                                value5 = "left";
                            }
                            dictionary["text-align"] = value5;
                            dictionary["vertical-align"] = value4;
                            dictionary["letter-spacing"] = "0.5em";
                        }
                        continue;
                    }
                    flag3 = true;
                    if (this.TryGetAttributeValue(xmlElement, "ss:Color", ref text3))
                    {
                        dictionary.Add("color", text3);
                    }
                    if (this.TryGetAttributeValue(xmlElement, "ss:FontName", ref text3))
                    {
                        // Font names containing a space are quoted so the CSS font-family stays
                        // one name.
                        if (!string.IsNullOrEmpty(text3) && text3.IndexOf(' ') > -1)
                        {
                            text3 = "'" + text3 + "'";
                        }
                        dictionary.Add("font-family", text3);
                    }
                    if (this.TryGetAttributeValue(xmlElement, "ss:Size", ref text3))
                    {
                        dictionary.Add("font-size", text3 + "pt");
                    }
                    if (this.TryGetAttributeValue(xmlElement, "ss:Bold", ref text3) && Operators.CompareString(text3, "1", false) == 0)
                    {
                        dictionary.Add("font-weight", "bold");
                    }
                    if (this.TryGetAttributeValue(xmlElement, "ss:Italic", ref text3) && Operators.CompareString(text3, "1", false) == 0)
                    {
                        dictionary.Add("font-style", "italic");
                    }
                    string text6 = null;
                    string text7 = null;
                    if (this.TryGetAttributeValue(xmlElement, "ss:StrikeThrough", ref text3) && Operators.CompareString(text3, "1", false) == 0)
                    {
                        text6 = text6 + text7 + "line-through";
                        text7 = " ";
                    }
                    if (this.TryGetAttributeValue(xmlElement, "ss:Underline", ref text3))
                    {
                        if (Operators.CompareString(text3, "Single", false) == 0 || Operators.CompareString(text3, "SingleAccounting", false) == 0)
                        {
                            text6 = text6 + text7 + "underline";
                            text7 = " ";
                        }
                        else
                        {
                            if (Operators.CompareString(text3, "Double", false) == 0 || Operators.CompareString(text3, "DoubleAccounting", false) == 0)
                            {
                                text6 = text6 + text7 + "underline";
                                text7 = " ";
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(text6))
                    {
                        dictionary.Add("text-decoration", text6);
                    }
                    // Sub and superscript apply only when Alignment has not already set
                    // vertical-align in this style.
                    if (this.TryGetAttributeValue(xmlElement, "ss:VerticalAlign", ref text3) && !dictionary.ContainsKey("vertical-align"))
                    {
                        if (Operators.CompareString(text3, "Subscript", false) == 0)
                        {
                            dictionary.Add("vertical-align", "sub");
                        }
                        else
                        {
                            if (Operators.CompareString(text3, "Superscript", false) == 0)
                            {
                                dictionary.Add("vertical-align", "super");
                            }
                        }
                    }
                }
                else
                {
                    flag2 = true;
                    if (this.TryGetAttributeValue(xmlElement, "ss:Color", ref text3))
                    {
                        dictionary.Add("background-color", text3);
                    }
                    string text12 = null;
                    string text13 = null;
                    int num = 0;
                    // A pattern image is added only for a known pattern that also has a colour;
                    // Solid and unknown names keep just the background colour.
                    if (this.TryGetAttributeValue(xmlElement, "ss:Pattern", ref text12) && this.TryGetAttributeValue(xmlElement, "ss:PatternColor", ref text13) && this.PatternNameToConst(text12, ref num))
                    {
                        this.CheckAndAddPattern(num, text13);
                        dictionary.Add("background-image", "url('" + this.GetPatternUrl(num, text13) + "')");
                    }
                }
            }
            // The parent is used only when its style was written earlier, so a child listed before
            // its parent inherits nothing from it.
            if (Strings.Len(parentName) > 0 && styleNameMap.ContainsKey(parentName) && dictStylesByNewName.ContainsKey(styleNameMap[parentName]))
            {
                this.UpdateStyleFromParent(dictStylesByNewName[styleNameMap[parentName]], dictionary, flag2, flag3, flag4, flag5);
            }
            // The workbook default style is applied only after the Default style has been
            // processed, so styles before it fall straight back to BlankStyle.
            this.UpdateStyleDefaults(BlankStyle, dictionary, flag3, flag2);
            if (flag)
            {
                this.m_WorkbookDefaultStyle = dictionary;
            }
            this.WriteCssStyleFromDictionary(writer, text, dictionary);
            // The dictionary is stored under its class name for children that name this style as
            // parent.
            if (!dictStylesByNewName.ContainsKey(text))
            {
                dictStylesByNewName.Add(text, dictionary);
            }
        }

        private void ConvertAlignment(int rot, ref string halign, ref string valign)
        {
            string text = halign;
            string text2 = valign;
            if (rot == -90)
            {
                if (Operators.CompareString(text, "left", false) != 0)
                {
                    if (Operators.CompareString(text, "right", false) == 0)
                    {
                        valign = "bottom";
                    }
                }
                else
                {
                    valign = "top";
                }
                if (Operators.CompareString(text2, "top", false) != 0)
                {
                    if (Operators.CompareString(text2, "bottom", false) != 0)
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
                    if (Operators.CompareString(text, "left", false) != 0)
                    {
                        if (Operators.CompareString(text, "right", false) == 0)
                        {
                            valign = "top";
                        }
                    }
                    else
                    {
                        valign = "bottom";
                    }
                    if (Operators.CompareString(text2, "top", false) != 0)
                    {
                        if (Operators.CompareString(text2, "bottom", false) != 0)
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
        /// Maps a SpreadsheetML pattern name to its Excel pattern constant, which becomes part of
        /// the pattern image file name. Returns false for Solid and unknown names.
        /// </summary>
        private bool PatternNameToConst(string patName, ref int patID)
        {
            string text = patName;
            bool result;
            if (Operators.CompareString(text, "Gray75", false) == 0)
            {
                patID = -4126;
                result = true;
            }
            else
            {
                if (Operators.CompareString(text, "Gray50", false) == 0)
                {
                    patID = -4125;
                    result = true;
                }
                else
                {
                    if (Operators.CompareString(text, "Gray25", false) == 0)
                    {
                        patID = -4124;
                        result = true;
                    }
                    else
                    {
                        if (Operators.CompareString(text, "Gray125", false) == 0)
                        {
                            patID = 17;
                            result = true;
                        }
                        else
                        {
                            if (Operators.CompareString(text, "Gray0625", false) == 0)
                            {
                                patID = 18;
                                result = true;
                            }
                            else
                            {
                                if (Operators.CompareString(text, "HorzStripe", false) == 0)
                                {
                                    patID = -4128;
                                    result = true;
                                }
                                else
                                {
                                    if (Operators.CompareString(text, "VertStripe", false) == 0)
                                    {
                                        patID = -4166;
                                        result = true;
                                    }
                                    else
                                    {
                                        if (Operators.CompareString(text, "ReverseDiagStripe", false) == 0)
                                        {
                                            patID = -4121;
                                            result = true;
                                        }
                                        else
                                        {
                                            if (Operators.CompareString(text, "DiagStripe", false) == 0)
                                            {
                                                patID = -4162;
                                                result = true;
                                            }
                                            else
                                            {
                                                if (Operators.CompareString(text, "DiagCross", false) == 0)
                                                {
                                                    patID = 9;
                                                    result = true;
                                                }
                                                else
                                                {
                                                    if (Operators.CompareString(text, "ThickDiagCross", false) == 0)
                                                    {
                                                        patID = 10;
                                                        result = true;
                                                    }
                                                    else
                                                    {
                                                        if (Operators.CompareString(text, "ThinHorzStripe", false) == 0)
                                                        {
                                                            patID = 11;
                                                            result = true;
                                                        }
                                                        else
                                                        {
                                                            if (Operators.CompareString(text, "ThinVertStripe", false) == 0)
                                                            {
                                                                patID = 12;
                                                                result = true;
                                                            }
                                                            else
                                                            {
                                                                if (Operators.CompareString(text, "ThinReverseDiagStripe", false) == 0)
                                                                {
                                                                    patID = 13;
                                                                    result = true;
                                                                }
                                                                else
                                                                {
                                                                    if (Operators.CompareString(text, "ThinDiagStripe", false) == 0)
                                                                    {
                                                                        patID = 14;
                                                                        result = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Operators.CompareString(text, "ThinHorzCross", false) == 0)
                                                                        {
                                                                            patID = 15;
                                                                            result = true;
                                                                        }
                                                                        else
                                                                        {
                                                                            if (Operators.CompareString(text, "ThinDiagCross", false) == 0)
                                                                            {
                                                                                patID = 16;
                                                                                result = true;
                                                                            }
                                                                            else
                                                                            {
                                                                                if (Operators.CompareString(text, "Solid", false) == 0)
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
        /// Keeps one entry for each pattern and colour pair, so each image is listed once.
        /// </summary>
        private void CheckAndAddPattern(int patID, string patCol)
        {
            int num = checked(this.m_Patterns.Count - 1);
            for (int i = 0; i <= num; i = checked(i + 1))
            {
                Pattern pattern = this.m_Patterns[i];
                if (pattern.patternID == patID & Operators.CompareString(pattern.colour, patCol, false) == 0)
                {
                    return;
                }
            }
            Pattern pattern2 = default(Pattern);
            pattern2.patternID = patID;
            pattern2.colour = patCol;
            this.m_Patterns.Add(pattern2);
        }

        /// <summary>
        /// The colour's hash is replaced with an underscore in the file name, and when the app
        /// directory is the root no extra slash is added.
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
        /// Each indent level is 12px on top of the 2px default padding, e.g. 3 gives 38.
        /// </summary>
        private string ExcelIndentToCssPadding(string Indent)
        {
            string result = XmlCommon.LongToString(checked(Conversions.ToLong(Indent) * 12L + 2L));
            return result;
        }

        /// <summary>
        /// Copies from the parent only the sections the child lacks, and never overwrites a key the
        /// child set.
        /// </summary>
        private void UpdateStyleFromParent(Dictionary<string, string> dictFrom, Dictionary<string, string> dictTo, bool ChildHasInterior, bool ChildHasFont, bool ChildHasBorders, bool ChildHasAlignment)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (!ChildHasInterior)
            {
                dictionary.Add("background-color", "");
            }
            if (!ChildHasFont)
            {
                dictionary.Add("color", "");
                dictionary.Add("font-family", "");
                dictionary.Add("font-size", "");
                dictionary.Add("font-weight", "");
                dictionary.Add("font-style", "");
                dictionary.Add("text-decoration", "");
            }
            if (!ChildHasBorders)
            {
                dictionary.Add("border-top", "");
                dictionary.Add("border-bottom", "");
                dictionary.Add("border-left", "");
                dictionary.Add("border-right", "");
            }
            if (!ChildHasAlignment)
            {
                dictionary.Add("text-align", "");
                dictionary.Add("padding-left", "");
                dictionary.Add("padding-right", "");
                dictionary.Add("vertical-align", "");
            }
            using (Dictionary<string, string>.KeyCollection.Enumerator enumerator = dictionary.Keys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    object current = enumerator.Current;
                    if (dictFrom.ContainsKey(Conversions.ToString(current)) && !dictTo.ContainsKey(Conversions.ToString(current)))
                    {
                        dictTo.Add(Conversions.ToString(current), dictFrom[Conversions.ToString(current)]);
                    }
                }
            }
        }

        private void UpdateStyleDefaults(Dictionary<string, string> dictDefault, Dictionary<string, string> dictTo, bool HasFont, bool HasInterior)
        {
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
            using (Dictionary<string, string>.KeyCollection.Enumerator enumerator = dictDefault.Keys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string key = enumerator.Current;
                    if (!dictTo.ContainsKey(key))
                    {
                        dictTo.Add(key, dictDefault[key]);
                    }
                }
            }
        }

        /// <summary>
        /// Copies default-style keys with the given prefix, ignoring case, that the target does not
        /// have yet.
        /// </summary>
        private void CopyStyles(Dictionary<string, string> dictTo, string prefix)
        {
            using (Dictionary<string, string>.KeyCollection.Enumerator enumerator = this.m_WorkbookDefaultStyle.Keys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string text = enumerator.Current;
                    if (text.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase) & !dictTo.ContainsKey(text))
                    {
                        dictTo.Add(text, this.m_WorkbookDefaultStyle[text]);
                    }
                }
            }
        }

        private void OverwriteStyleDefaults(Dictionary<string, string> dictFrom, Dictionary<string, string> dictTo)
        {
            using (Dictionary<string, string>.KeyCollection.Enumerator enumerator = dictFrom.Keys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    object current = enumerator.Current;
                    dictTo[Conversions.ToString(current)] = dictFrom[Conversions.ToString(current)];
                }
            }
        }

        private void WriteCssStyleFromDictionary(TextWriter writer, string name, Dictionary<string, string> d)
        {
            writer.WriteLine("." + name + "{");
            using (Dictionary<string, string>.KeyCollection.Enumerator enumerator = d.Keys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    object obj = enumerator.Current;
                    string text = d[Conversions.ToString(obj)];
                    // Empty and null values are left out of the CSS, which is how a property is
                    // cleared.
                    if (text != null && Strings.Len(text) > 0)
                    {
                        writer.WriteLine(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(obj, ":"), text), ";"));
                    }
                }
            }
            writer.WriteLine("}");
        }

        /// <summary>
        /// On a missing attribute val is set to the empty string, not left unchanged.
        /// </summary>
        private bool TryGetAttributeValue(XmlElement node, string AttributeName, ref string val)
        {
            XmlAttribute xmlAttribute = node.Attributes[AttributeName];
            bool result;
            if (xmlAttribute == null)
            {
                val = "";
                result = false;
            }
            else
            {
                val = xmlAttribute.Value;
                result = true;
            }
            return result;
        }

        private string ExcelLineStyleToCss(string linestyle)
        {
            string text = linestyle;
            string result;
            if (Operators.CompareString(text, "Continuous", false) != 0)
            {
                if (Operators.CompareString(text, "Dot", false) != 0)
                {
                    if (Operators.CompareString(text, "DashDot", false) != 0)
                    {
                        if (Operators.CompareString(text, "DashDotDot", false) != 0)
                        {
                            if (Operators.CompareString(text, "Dash", false) != 0)
                            {
                                if (Operators.CompareString(text, "SlantDashDot", false) != 0)
                                {
                                    if (Operators.CompareString(text, "Double", false) != 0)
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
            // The link colours always start non-empty, so the styles element is always added.
            if (Strings.Len(this.m_HyperLinkStyle) > 0 | Strings.Len(this.m_LinkColour) > 0 | Strings.Len(this.m_FollowedLinkColour) > 0)
            {
                XmlElement xmlElement = this.m_BookDoc.CreateElement("styles");
                XmlElement xmlElement2 = this.m_BookDoc.CreateElement("hyperlink");
                XmlCommon.SetAttribute(xmlElement2, "style", this.m_HyperLinkStyle);
                XmlCommon.SetAttribute(xmlElement2, "color", this.m_LinkColour);
                XmlCommon.SetAttribute(xmlElement2, "followcolor", this.m_FollowedLinkColour);
                xmlElement.AppendChild(xmlElement2);
                this.m_BookNode.AppendChild(xmlElement);
            }
        }

        public void AddCellSizes(XmlDocument bookdoc, Dictionary<string, XmlElement> dictSheetNameToElement)
        {
            this.m_dictSheetNameToElement = dictSheetNameToElement;
            this.m_BookDoc = bookdoc;
            using (IEnumerator<TalmeVio.Model.Worksheet> enumerator = this._wb.Worksheets.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TalmeVio.Excel.Model.Worksheet worksheet = (TalmeVio.Excel.Model.Worksheet)enumerator.Current;
                    XmlElement xmlElement = this.m_dictSheetNameToElement[worksheet.Name];
                    TalmeVio.Excel.Model.Range range;
                    if (this.m_eSelectionType == SelectionType.Range)
                    {
                        range = (TalmeVio.Excel.Model.Range)worksheet.Cells[this.m_strSelectionDetail];
                    }
                    else
                    {
                        range = (TalmeVio.Excel.Model.Range)worksheet.UsedRange;
                    }
                    // This overload takes Column plus ColumnCount without subtracting 1, so it
                    // reaches one past the last selected column.
                    long lMaxCol = checked(range.Column + range.ColumnCount);
                    long lMaxRow = checked(range.Row + range.RowCount);
                    this.AddCellSizes(worksheet.ExcelWorksheet, xmlElement, lMaxCol, lMaxRow);
                }
            }
        }

        private void AddStylePositions(Dictionary<string, string> dictStyles)
        {
            XmlNodeList xmlNodeList = this.m_ExcelBook.DocumentElement.SelectNodes("./ss:Worksheet", this.m_NsMgr);
            foreach (XmlElement xmlElement in xmlNodeList)
            {
                string value = xmlElement.Attributes["ss:Name"].Value;
                if (this.AddStylesForWorksheet(value))
                {
                    Worksheet worksheet = (Worksheet)((_Workbook)this.m_oWorkBook).Worksheets[value];
                    XmlElement xmlElement2 = this.m_dictSheetNameToElement[value];
                    Range range;
                    if (this.m_eSelectionType == SelectionType.Range)
                    {
                        range = ((_Worksheet)worksheet).get_Range((object)this.m_strSelectionDetail, Missing.Value);
                    }
                    else
                    {
                        range = ((_Worksheet)worksheet).UsedRange;
                    }
                    // Both limits are inclusive and one-based: a range starting at column 3 with 4
                    // columns ends at column 6.
                    long lMaxCol = checked(range.Column + range.Columns.Count - 1);
                    long lMaxRow = checked(range.Row + range.Rows.Count - 1);
                    this.AddSheetStylePositions(dictStyles, xmlElement, xmlElement2, lMaxCol, lMaxRow);
                    this.AddCellSizes((Worksheet)((_Workbook)this.m_oWorkBook).Sheets[value], xmlElement2, lMaxCol, lMaxRow);
                }
            }
        }

        private bool AddStylesForWorksheet(string sheetName)
        {
            bool result;
            // The sheet with this name holds definitions and gets no style positions or sizes.
            if (Operators.CompareString(sheetName, "@@TALMEVIODEFS@@", false) == 0)
            {
                result = false;
            }
            else
            {
                TalmeVio.Excel.Model.WorksheetCollection worksheets = this.Workbook.Worksheets;
                // A sheet produced by any repeater on any worksheet is also skipped.
                IEnumerable<TalmeVio.Model.Repeater> enumerable = worksheets.SelectMany<TalmeVio.Model.Worksheet, TalmeVio.Model.Repeater, TalmeVio.Model.Repeater>(ws => ws.Repeaters, (ws, rep) => rep);
                using (IEnumerator<TalmeVio.Model.Repeater> enumerator = enumerable.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        if (Operators.CompareString(enumerator.Current.GetWorksheetName(), sheetName, false) == 0)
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

        private void AddCellSizes(Worksheet sheet, XmlElement PubSheetNode, long lMaxCol, long lMaxRow)
        {
            double height = (double)((_Worksheet)sheet).StandardHeight;
            double num = 48.0;
            // Scans from the last column back to find one still on the standard width; 48 is kept
            // if none is found.
            long num2 = (long)((_Worksheet)sheet).Columns.Count;
            while (num2 >= 1L)
            {
                Range range = (Range)((_Worksheet)sheet).Cells[1, num2];
                if (Conversions.ToBoolean(range.UseStandardWidth))
                {
                    num = Conversions.ToDouble(range.Width);
                    break;
                }
                num2 = checked(num2 + -1L);
            }
            XmlCommon.SetAttribute(PubSheetNode, "standardwidth", XmlCommon.DoubleToString(num));
            XmlCommon.SetAttribute(PubSheetNode, "standardheight", XmlCommon.DoubleToString(height));
            XmlElement xmlElement = this.m_BookDoc.CreateElement("columns");
            PubSheetNode.AppendChild(xmlElement);
            long num3 = lMaxCol;
            for (long num4 = 1L; num4 <= num3; num4 = checked(num4 + 1L))
            {
                Range range = (Range)((_Worksheet)sheet).Cells[1, num4];
                double num5 = Conversions.ToDouble(range.Width);
                // Only columns whose width differs from the standard width are written, with
                // zero-based indexes.
                if (num5 != num)
                {
                    XmlElement xmlElement2 = this.m_BookDoc.CreateElement("column");
                    XmlCommon.SetAttribute(xmlElement2, "index", XmlCommon.LongToString(checked(num4 - 1L)));
                    XmlCommon.SetAttribute(xmlElement2, "width", XmlCommon.VariantToString(num5));
                    xmlElement.AppendChild(xmlElement2);
                }
            }
            xmlElement = this.m_BookDoc.CreateElement("rows");
            PubSheetNode.AppendChild(xmlElement);
            long num6 = lMaxRow;
            for (long num4 = 1L; num4 <= num6; num4 = checked(num4 + 1L))
            {
                Range range = (Range)((_Worksheet)sheet).Cells[num4, 1];
                double num5 = Conversions.ToDouble(range.Height);
                // Only rows whose height differs from the sheet's standard height are written,
                // with zero-based indexes.
                if (num5 != height)
                {
                    XmlElement xmlElement2 = this.m_BookDoc.CreateElement("row");
                    XmlCommon.SetAttribute(xmlElement2, "index", XmlCommon.LongToString(checked(num4 - 1L)));
                    XmlCommon.SetAttribute(xmlElement2, "height", XmlCommon.VariantToString(num5));
                    xmlElement.AppendChild(xmlElement2);
                }
            }
        }

        /// <summary>
        /// Each source style ID is probed against Excel only once per Styling instance, using the
        /// first cell found with it, so a gradient that differs between cells sharing a style is
        /// taken from that first cell only.
        /// </summary>
        private void CheckNonSpreadsheetMLStyles(string style, Worksheet ws, long row, long col, Dictionary<string, string> dictStyles)
        {
            if (!this.m_stylesUpdatedFromExcelApi.Contains(style))
            {
                // The style is marked as handled before the Excel call, so a failure inside the
                // try is not retried for later cells with the same style.
                this.m_stylesUpdatedFromExcelApi.Add(style);
                try
                {
                    // Row and column loops pass zero when only a column or only a row is known;
                    // Excel cell indexes start at 1, so zero is clamped to the first row or
                    // column.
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
                        string text = null;
                        ColorStops colorStops = null;
                        if (!Information.IsNothing(linearGradient))
                        {
                            // Excel measures the gradient angle from a different origin than CSS
                            // linear-gradient, so 90 is added and the result wrapped into 0..359;
                            // for example a Degree of 300 becomes 390 and then 30deg.
                            double num = linearGradient.Degree;
                            num += 90.0;
                            if (num >= 360.0)
                            {
                                num -= 360.0;
                            }
                            text = "." + cssName + "{background:linear-gradient(" + num.ToString(CultureInfo.InvariantCulture) + "deg";
                            colorStops = linearGradient.ColorStops;
                        }
                        else
                        {
                            if (!Information.IsNothing(rectangularGradient))
                            {
                                string text2;
                                string text3;
                                // A rectangle left of 0.5 is treated as a centred radial fill;
                                // otherwise the corner is picked from which edges equal 1, with 0%
                                // 0% as the fallback.
                                if (rectangularGradient.RectangleLeft == 0.5)
                                {
                                    text2 = "50%";
                                    text3 = "50%";
                                }
                                else
                                {
                                    bool flag = rectangularGradient.RectangleLeft == 1.0;
                                    bool flag2 = rectangularGradient.RectangleRight == 1.0;
                                    bool flag3 = rectangularGradient.RectangleTop == 1.0;
                                    bool flag4 = rectangularGradient.RectangleBottom == 1.0;
                                    if (flag && flag2 && flag3 && flag4)
                                    {
                                        text2 = "100%";
                                        text3 = "100%";
                                    }
                                    else
                                    {
                                        if (flag && flag2)
                                        {
                                            text2 = "100%";
                                            text3 = "0%";
                                        }
                                        else
                                        {
                                            if (flag3 && flag4)
                                            {
                                                text2 = "0%";
                                                text3 = "100%";
                                            }
                                            else
                                            {
                                                text2 = "0%";
                                                text3 = "0%";
                                            }
                                        }
                                    }
                                }
                                text = string.Concat(new string[]
                                {
                                    ".",
                                    cssName,
                                    "{background:radial-gradient(farthest-corner at ",
                                    text2,
                                    " ",
                                    text3
                                });
                                colorStops = rectangularGradient.ColorStops;
                            }
                        }
                        if (!Information.IsNothing(text))
                        {
                            if (!Information.IsNothing(colorStops))
                            {
                                int count = colorStops.Count;
                                // ColorStops is a one-based COM collection, so the loop runs from
                                // 1 to Count inclusive.
                                for (int i = 1; i <= count; i = checked(i + 1))
                                {
                                    text = text + "," + XmlCommon.toRGB(Conversions.ToLong(colorStops[i].Color));
                                }
                            }
                            text += ");}";
                            // The rule is appended (second argument true) to the stylesheet
                            // written by CreateStyleSheet, so this must run after that file has
                            // been closed.
                            using (TextWriter textWriter = new StreamWriter(this.GetTempPath(), true))
                            {
                                textWriter.WriteLine(text);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void AddSheetStylePositions(Dictionary<string, string> dictStyles, XmlElement sheet, XmlElement PubSheetNode, long lMaxCol, long lMaxRow)
        {
            string value = PubSheetNode.GetAttribute("name");
            XmlElement xmlElement = (XmlElement)sheet.SelectSingleNode("./ss:Table", this.m_NsMgr);
            if (xmlElement != null)
            {
                XmlElement xmlElement2 = this.m_BookDoc.CreateElement("stylepos");
                XmlElement xmlElement3 = this.m_BookDoc.CreateElement("charformats");
                PubSheetNode.AppendChild(xmlElement2);
                PubSheetNode.AppendChild(xmlElement3);
                Dictionary<string, XmlElement> dictionary = new Dictionary<string, XmlElement>();
                Worksheet worksheet = (Worksheet)((_Workbook)this.m_oWorkBook).Worksheets[value];
                TalmeVio.Model.Worksheet worksheet2 = this.Workbook.Worksheets[value];
                checked
                {
                    try
                    {
                        // Grid and table Location refers to live cells; it is turned into a plain
                        // Position while the sheet is walked, and the finally block rebuilds
                        // Location from Position even if the walk throws.
                        foreach (TalmeVio.Model.Grid grid in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Grid>)worksheet2.Grids))
                        {
                            if (grid.Location != null)
                            {
                                grid.Position = grid.Location.Location;
                                grid.Location = null;
                            }
                        }
                        foreach (TalmeVio.Model.Table table in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Table>)worksheet2.Tables))
                        {
                            if (table.Location != null)
                            {
                                table.Position = table.Location.Location;
                                table.Location = null;
                            }
                        }
                        string text = null;
                        string text2 = null;
                        string styleAttribute = null;
                        if (this.TryGetAttributeValue(xmlElement, "ss:StyleID", ref styleAttribute))
                        {
                            // A style on the table itself is recorded with x and y both -1,
                            // meaning it applies to the whole sheet.
                            this.AddPosNode(xmlElement2, dictionary, dictStyles, -1L, -1L, styleAttribute);
                        }
                        XmlNodeList xmlNodeList = xmlElement.SelectNodes("./ss:Column", this.m_NsMgr);
                        XmlNodeList xmlNodeList2 = xmlElement.SelectNodes("./ss:Row", this.m_NsMgr);
                        long num = 0L;
                        long num2 = 0L;
                        foreach (XmlElement xmlElement4 in xmlNodeList)
                        {
                            if (this.TryGetAttributeValue(xmlElement4, "ss:Index", ref text))
                            {
                                // ss:Index is a one-based absolute position; without it the
                                // element follows straight on from the previous one.
                                num2 = Conversions.ToLong(text);
                            }
                            else
                            {
                                num2 += 1L;
                            }
                            // Elements are in ascending order, so once past the selection's last
                            // column the rest can be skipped.
                            if (num2 > lMaxCol)
                            {
                                break;
                            }
                            long num4;
                            if (this.TryGetAttributeValue(xmlElement4, "ss:Span", ref text2))
                            {
                                // ss:Span counts extra columns after the first, so a Span of 2
                                // covers 3 columns.
                                num4 = Conversions.ToLong(text2) + 1L;
                            }
                            else
                            {
                                num4 = 1L;
                            }
                            if (this.TryGetAttributeValue(xmlElement4, "ss:StyleID", ref styleAttribute))
                            {
                                // For column styles the row counter is still 0 here, which
                                // CheckNonSpreadsheetMLStyles clamps to row 1.
                                this.CheckNonSpreadsheetMLStyles(styleAttribute, worksheet, num, num2, dictStyles);
                                long num5 = num4 - 1L;
                                for (long num6 = 0L; num6 <= num5; num6 += 1L)
                                {
                                    // Column style positions are zero-based with y -1, meaning the
                                    // whole column.
                                    this.AddPosNode(xmlElement2, dictionary, dictStyles, num2 - 1L + num6, -1L, styleAttribute);
                                }
                            }
                        }
                        // The counters are reset because rows use their own sequence; num2 is
                        // reused as the column inside each row.
                        num = 0L;
                        num2 = 0L;
                        foreach (XmlElement xmlElement5 in xmlNodeList2)
                        {
                            if (this.TryGetAttributeValue(xmlElement5, "ss:Index", ref text))
                            {
                                num = Conversions.ToLong(text);
                            }
                            else
                            {
                                num += 1L;
                            }
                            if (num > lMaxRow)
                            {
                                break;
                            }
                            long num4;
                            if (this.TryGetAttributeValue(xmlElement5, "ss:Span", ref text2))
                            {
                                num4 = Conversions.ToLong(text2) + 1L;
                            }
                            else
                            {
                                num4 = 1L;
                            }
                            if (this.TryGetAttributeValue(xmlElement5, "ss:StyleID", ref styleAttribute))
                            {
                                this.CheckNonSpreadsheetMLStyles(styleAttribute, worksheet, num, num2, dictStyles);
                                long num7 = num4 - 1L;
                                for (long num8 = 0L; num8 <= num7; num8 += 1L)
                                {
                                    // Row style positions are zero-based with x -1, meaning the
                                    // whole row.
                                    this.AddPosNode(xmlElement2, dictionary, dictStyles, -1L, num - 1L + num8, styleAttribute);
                                }
                            }
                            // Cell indexes restart at the first column for every row.
                            num2 = 0L;
                            foreach (object obj in xmlElement5.ChildNodes)
                            {
                                XmlElement xmlElement6 = (XmlElement)obj;
                                if (xmlElement6.NodeType == XmlNodeType.Element)
                                {
                                    if (this.TryGetAttributeValue(xmlElement6, "ss:Index", ref text))
                                    {
                                        num2 = Conversions.ToLong(text);
                                    }
                                    else
                                    {
                                        num2 += 1L;
                                    }
                                    if (num2 > lMaxCol)
                                    {
                                        break;
                                    }
                                    bool coveredByObject = false;
                                    using (IEnumerator<IEmbeddedObject> enumerator4 = worksheet2.EmbeddedObjects.GetEnumerator())
                                    {
                                        while (enumerator4.MoveNext())
                                        {
                                            IEmbeddedObject embeddedObject = enumerator4.Current;
                                            // Cells under a placed object that does not keep user
                                            // formatting get neither a style position nor
                                            // rich-text runs; the point is zero-based (column,
                                            // row).
                                            if (!embeddedObject.LeaveUserFormatting && embeddedObject.Intersects(new System.Drawing.Point((int)(num2 - 1L), (int)(num - 1L))))
                                            {
                                                coveredByObject = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (!coveredByObject)
                                    {
                                        if (this.TryGetAttributeValue(xmlElement6, "ss:StyleID", ref styleAttribute))
                                        {
                                            this.CheckNonSpreadsheetMLStyles(styleAttribute, worksheet, num, num2, dictStyles);
                                            this.AddPosNode(xmlElement2, dictionary, dictStyles, num2 - 1L, num - 1L, styleAttribute);
                                        }
                                        foreach (XmlElement xmlElement7 in xmlElement6.ChildNodes)
                                        {
                                            if (xmlElement7.NodeType == XmlNodeType.Element && (Operators.CompareString(xmlElement7.Name, "Data", false) == 0 || Operators.CompareString(xmlElement7.Name, "ss:Data", false) == 0) && this.CellDataHasCharFormatting(xmlElement7))
                                            {
                                                // Cells drawn with a chart font are left out of the
                                                // rich-text output.
                                                if (this.CellIsMicroChartsOutput(value, num, num2))
                                                {
                                                    continue;
                                                }
                                                XmlElement xmlElement8 = this.m_BookDoc.CreateElement("charformat");
                                                XmlCommon.SetAttribute(xmlElement8, "x", XmlCommon.LongToString(num2 - 1L));
                                                XmlCommon.SetAttribute(xmlElement8, "y", XmlCommon.LongToString(num - 1L));
                                                this.AddCharFormatLengths(xmlElement8, xmlElement7);
                                                xmlElement3.AppendChild(xmlElement8);
                                            }
                                        }
                                    }
                                    // A merged cell spans MergeAcross extra columns, so the
                                    // counter is advanced past them and the next unindexed cell
                                    // lands after the merge.
                                    if (this.TryGetAttributeValue(xmlElement6, "ss:MergeAcross", ref text))
                                    {
                                        num2 = num2 + Conversions.ToLong(text);
                                    }
                                }
                            }
                        }
                        // Returning from inside the try still runs the finally block, which
                        // restores grid and table Location.
                        return;
                    }
                    finally
                    {
                        foreach (TalmeVio.Model.Grid grid2 in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Grid>)worksheet2.Grids))
                        {
                            grid2.Location = worksheet2.Cells[grid2.Position];
                        }
                        foreach (TalmeVio.Model.Table table2 in ((TalmeVio.Collections.OverridableList<TalmeVio.Model.Table>)worksheet2.Tables))
                        {
                            table2.Location = worksheet2.Cells[table2.Position];
                        }
                    }
                }
            }
        }

        private void AddPosNode(XmlElement StylePosNode, Dictionary<string, XmlElement> StyleNodes, Dictionary<string, string> StyleNames, long X, long Y, string StyleName)
        {
            string text = null;
            if (StyleNames.TryGetValue(StyleName, out text))
            {
                XmlElement xmlElement;
                if (StyleNodes.ContainsKey(StyleName))
                {
                    xmlElement = StyleNodes[StyleName];
                }
                else
                {
                    xmlElement = this.m_BookDoc.CreateElement("style");
                    XmlCommon.SetAttribute(xmlElement, "name", text);
                    StyleNodes.Add(StyleName, xmlElement);
                    StylePosNode.AppendChild(xmlElement);
                }
                XmlElement xmlElement2 = this.m_BookDoc.CreateElement("pos");
                XmlCommon.SetAttribute(xmlElement2, "x", XmlCommon.LongToString(X));
                XmlCommon.SetAttribute(xmlElement2, "y", XmlCommon.LongToString(Y));
                xmlElement.AppendChild(xmlElement2);
            }
        }

        private bool CellDataHasCharFormatting(XmlElement CellDataNode)
        {
            bool result;
            // Data with one text child is plain text; any element child, or several children,
            // means rich-text runs.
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
                // When the cell mixes fonts Font.Name is null, so the first, one-third, two-thirds
                // and last characters are sampled and at least three of the four must be a chart
                // font.
                if (Strings.Len(range.Text) > 0)
                {
                    long count = range.get_Characters(Missing.Value, Missing.Value).Count;
                    string fontName = Conversions.ToString(range.get_Characters(1, 1).Font.Name);
                    string text = Conversions.ToString(range.get_Characters(count / 3.0, 1).Font.Name);
                    string text2 = Conversions.ToString(range.get_Characters(checked(count * 2L) / 3.0, 1).Font.Name);
                    string text3 = Conversions.ToString(range.get_Characters(count, 1).Font.Name);
                    long num = 0L;
                    if (this.IsMicrochartFont(fontName))
                    {
                        num = checked(num + 1L);
                    }
                    if (this.IsMicrochartFont(text))
                    {
                        num = checked(num + 1L);
                    }
                    if (this.IsMicrochartFont(text2))
                    {
                        num = checked(num + 1L);
                    }
                    if (this.IsMicrochartFont(text3))
                    {
                        num = checked(num + 1L);
                    }
                    result = (num > 2L);
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        private bool IsMicrochartFont(string FontName)
        {
            bool result;
            // The match ignores case and compares only the prefix, trailing space included.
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
        /// Walks the run tree depth first; each non-empty text node is parsed as a whole number and
        /// must be numeric or ToLong throws, and only values above zero become a chars element.
        /// </summary>
        private void AddCharFormatLengths(XmlElement charformat, XmlElement currentNode)
        {
            foreach (XmlNode xmlNode in currentNode.ChildNodes)
            {
                if (xmlNode.NodeType == XmlNodeType.Text)
                {
                    if (Strings.Len(xmlNode.InnerText) > 0)
                    {
                        long num = Conversions.ToLong(xmlNode.InnerText);
                        if (num > 0L)
                        {
                            XmlElement xmlElement = this.m_BookDoc.CreateElement("chars");
                            XmlCommon.SetAttribute(xmlElement, "len", XmlCommon.LongToString(num));
                            charformat.AppendChild(xmlElement);
                        }
                    }
                }
                else
                {
                    if (xmlNode.NodeType == XmlNodeType.Element)
                    {
                        this.AddCharFormatLengths(charformat, (XmlElement)xmlNode);
                    }
                }
            }
        }

        private Dictionary<string, XmlElement> m_dictSheetNameToElement;

        private XmlDocument m_BookDoc;

        private XmlElement m_BookNode;

        private XmlDocument m_ExcelBook;

        private XmlNamespaceManager m_NsMgr;

        private string m_TempDir;

        private Microsoft.Office.Interop.Excel.Application m_oApp;

        private Microsoft.Office.Interop.Excel.Workbook m_oWorkBook;

        private string m_strOriginalBookName;

        private SelectionType m_eSelectionType;

        private string m_strSelectionDetail;

        private List<string> m_colSheetsForViewports;

        private const string DEFAULT_STYLE_NAME = "sDef";

        private const string DEFAULT_CELL_STYLE_NAME = "sC";

        private const int EXCEL_DEFAULT_PADDING = 2;

        private const int EXCEL_INDENT_PADDING = 12;

        private string m_HyperLinkStyle;

        private string m_LinkColour;

        private string m_FollowedLinkColour;

        private List<Pattern> m_Patterns;

        private Dictionary<string, string> m_WorkbookDefaultStyle;

        private string m_AppDir;

        public struct Pattern
        {

            public int patternID;

            public string colour;
        }

        private TalmeVio.Excel.Model.Workbook _wb;
        private HashSet<string> m_stylesUpdatedFromExcelApi;
    }
}
