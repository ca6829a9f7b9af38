/*
 * Turns the TM1 action buttons in an Excel workbook into XML button nodes and adds them under each
 * worksheet's element in a shared XmlDocument. AddButtons walks every shape on every sheet. OLE
 * controls whose type name is TIButton are read property by property through late binding into a
 * new ActionButton. TextBox or Button shapes named with the "TM1Button" prefix are matched against
 * ActionButton definitions deserialized from each sheet's "TM1Actions" custom property. For the
 * named shapes, any existing button element and textbox element with that name are removed first.
 * Both paths build a node with RepositoryFileGenerator.CreateButtonNode, append the button's own
 * XML beneath it, and attach it to a "buttons" child of the worksheet element.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Model;
using System.Windows.Forms;
using Newtonsoft.Json;
using TalmeVio.Model.TM1;
using System.Drawing;

#endregion

namespace TalmeVio.Excel.Publication
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class TM1Conversion
    {
        /// <summary>
        /// Workbook whose worksheets, shapes and custom properties are scanned. It is only read;
        /// nothing here writes back to Excel.
        /// </summary>
        private Excel.Workbook wb;
        /// <summary>
        /// Maps a worksheet name to that sheet's element in doc, and is looked up by ws.Name.
        /// Button nodes are appended to and removed from these elements, so the caller's tree is
        /// changed in place.
        /// </summary>
        private Dictionary<string, XmlElement> dictSheetNameToElement;
        /// <summary>
        /// Owner document for every node created here. Nodes parsed from ActionButton.Xml live in a
        /// separate XmlDocument and must be imported into this one before they can be appended.
        /// </summary>
        private XmlDocument doc;
        private XmlElement RootNode;
        /// <summary>
        /// Shape of one element in the JSON array stored in a sheet's TM1Actions property. Json.NET
        /// fills the public fields by name, and only Value is read when searching for a button.
        /// </summary>
        private class TIButtonDictionaryEntry
        {
            public string Key;
            public ActionButton Value;
        }
        /// <summary>
        /// AxHost is subclassed only to reach its protected static GetPictureFromIPicture, which
        /// turns a COM picture into a System.Drawing image.
        /// </summary>
        private class ImageConvertor : AxHost
        {
            // No ActiveX control is ever created: the class id only satisfies AxHost's constructor.
            public ImageConvertor() : base(Guid.Empty.ToString())
            {
            }

            /// <summary>
            /// Converts the COM picture object in o to an Image, then re-encodes it as PNG and
            /// returns the bytes. Failures are not handled here; the only caller catches them.
            /// </summary>
            public byte[] GetImage(object o)
            {
                var pictureFromIPicture = AxHost.GetPictureFromIPicture(o);
                byte[] ret;

                // The stream is disposed once its bytes have been copied out by ToArray, so the
                // returned array does not depend on it.
                using (var ms = new System.IO.MemoryStream())
                {
                    pictureFromIPicture.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ret = ms.ToArray();
                }

                return ret;
            }
        }

        /// <summary>
        /// Keeps references to the caller's workbook, sheet map and document without copying them.
        /// Every change AddButtons makes therefore lands directly in the caller's XML tree.
        /// </summary>
        public TM1Conversion(Excel.Workbook wb, Dictionary<string, XmlElement> dictSheetNameToElement, XmlDocument doc, XmlElement RootNode)
        {
            this.wb = wb;
            this.dictSheetNameToElement = dictSheetNameToElement;
            this.doc = doc;
            this.RootNode = RootNode;
        }

        /// <summary>
        /// Entry point. Shapes are handled in worksheet order, then shape order, and button nodes
        /// are appended in that same order. A shape whose type matches neither branch is ignored.
        /// </summary>
        public void AddButtons()
        {
            // All TM1Actions definitions are parsed once, before any shape is visited. The
            // per-shape lookups then search arrays already in memory, and any JSON error throws
            // here, before any XML is changed.
            var allPaxButtons = GetPaxButtons();

            foreach (Excel.Worksheet ws in wb.Worksheets)
            {
                foreach (Excel.Shape shp in ws.Shapes)
                {
                    // DrawingObject is late-bound. TypeName returns its COM type name, and
                    // CompareString with false makes a binary, case-sensitive comparison.
                    var obj = shp.DrawingObject;
                    if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(Microsoft.VisualBasic.CompilerServices.Versioned.TypeName(obj), "OLEObject", false) == 0)
                    {
                        Excel.OLEObject oleObj = (Excel.OLEObject)obj;
                        // Object is the control hosted inside the OLE container. Its own type name
                        // decides whether it is a TIButton.
                        object oleObjObj = oleObj.Object;
                        if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(Microsoft.VisualBasic.CompilerServices.Versioned.TypeName(oleObjObj), "TIButton", false) == 0)
                        {
                            // Unlike the shape path, this one does not call RemoveExistingObject
                            // first. An element already holding this name stays in place next to
                            // the new one.
                            AddButton(ws, oleObj, oleObjObj);
                        }
                    }
                    else if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(Microsoft.VisualBasic.CompilerServices.Versioned.TypeName(obj), "TextBox", false) == 0 ||
                             Microsoft.VisualBasic.CompilerServices.Operators.CompareString(Microsoft.VisualBasic.CompilerServices.Versioned.TypeName(obj), "Button", false) == 0)
                    {
                        // Only shapes whose name starts with "TM1Button" are considered.
                        // StartsWith is case-sensitive, so "tm1button1" is skipped.
                        if (shp.Name.StartsWith("TM1Button"))
                        {
                            var paxButton = FindPaxButton(allPaxButtons, ws, shp.Name);
                            // A prefixed shape with no matching definition on any sheet is skipped
                            // silently, and its existing XML is left untouched.
                            if (!Microsoft.VisualBasic.Information.IsNothing(paxButton))
                            {
                                // Removal runs before creation so that a repeated publish of the
                                // same shape replaces its element instead of adding a second one.
                                RemoveExistingObject(ws, shp.Name);      //Remove anything in the xml definition before recreating
                                AddButton(ws, shp, paxButton);                  //Create the object
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a map from sheet name to that sheet's parsed TIButtonDictionaryEntry array.
        /// Sheets without a TM1Actions property get no entry. Excel sheet names are unique within a
        /// workbook, so Add never meets a duplicate key.
        /// </summary>
        private Dictionary<string, TIButtonDictionaryEntry[]> GetPaxButtons()
        {
            var results = new Dictionary<string, TIButtonDictionaryEntry[]>();

            foreach (Excel.Worksheet ws in wb.Worksheets)
            {
                foreach (Excel.CustomProperty customProp in ws.CustomProperties)
                {
                    // Only the first TM1Actions property on a sheet is used, because the break
                    // stops the scan. The name comparison is exact and case-sensitive.
                    if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(customProp.Name, "TM1Actions", false) == 0)
                    {
                        // The property value must be a JSON array of objects carrying Key and
                        // Value, with Value shaped as an ActionButton. There is no try here, so
                        // malformed JSON throws out of AddButtons.
                        var dict = JsonConvert.DeserializeObject<TIButtonDictionaryEntry[]>(customProp.Value.ToString());
                        results.Add(ws.Name, dict);
                        break;
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// Looks for a definition whose Value.Name equals the shape name, first on the shape's own
        /// sheet and then on all sheets. For example, shape "TM1Button3" on Sheet2 with its
        /// definition stored only in Sheet1's property is found by the fallback loop. Returns null
        /// when no sheet defines it.
        /// </summary>
        private ActionButton FindPaxButton(Dictionary<string, TIButtonDictionaryEntry[]> allButtons, Excel.Worksheet ws, string name)
        {
            TIButtonDictionaryEntry[] entries;
            ActionButton found = null;
            //Look here first
            if (allButtons.TryGetValue(ws.Name, out entries))
            {
                found = FindPaxButton(name, entries);
            }

            //Look on the other sheets
            if (Microsoft.VisualBasic.Information.IsNothing(found))
            {
                // The fallback also searches the current sheet again, which is harmless because it
                // has already failed to match. Dictionary enumeration order is not guaranteed, so
                // if two other sheets define the same name, which one wins is not fixed.
                foreach (var entry in allButtons.Values)
                {
                    found = FindPaxButton(name, entry);
                    if (!Microsoft.VisualBasic.Information.IsNothing(found))
                    {
                        break;
                    }
                }
            }
            return found;
        }
        /// <summary>
        /// Returns the Value of the first entry whose button name equals name under a binary
        /// comparison, or null when none does, through FirstOrDefault.
        /// </summary>
        private static ActionButton FindPaxButton(string name, TIButtonDictionaryEntry[] entries)
        {
            return entries.Where(entry => Microsoft.VisualBasic.CompilerServices.Operators.CompareString(entry.Value.Name, name, false) == 0).Select(entry => entry.Value).FirstOrDefault();
        }
        /// <summary>
        /// Publishes a TIButton ActiveX control. Every property is fetched by name through
        /// InvokeMember and converted with the VB Conversions helpers, and only then are the node
        /// and the model built. A missing property, a failed conversion or any later error drops
        /// the whole button into the catch, which logs it, so nothing is attached for that control.
        /// </summary>
        private void AddButton(Excel.Worksheet ws, Excel.OLEObject oleObj, object obj)
        {
            try
            {
                // The assignments below write straight into Appearance, Appearance.Font, TiAction
                // and NavigationAction. The ActionButton constructor must therefore create those
                // sub-objects, or a NullReferenceException lands in the catch.
                var paxBtn = new ActionButton();

                // AutoRecalc
                var t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("AutoRecalc", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool autoRecalc = t_bool;

                // AutoTitles
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("AutoTitles", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool autoTitles = t_bool;

                // BackColor
                var backColor = Microsoft.VisualBasic.CompilerServices.Conversions.ToUInteger((object)obj.GetType().InvokeMember("BackColor", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // Caption
                string caption = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("Caption", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // CaptionNotEval
                string captionNotEval = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("CaptionNotEval", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ConfirmMessage
                string confirmMessage = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ConfirmMessage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // DisplayHyperlink
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("DisplayHyperlink", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool displayHyperlink = t_bool;

                // DoNavigate
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("DoNavigate", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool doNavigate = t_bool;

                // DoReCalcOnly
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("DoReCalcOnly", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool doRecalcOnly = t_bool;

                // DoRunTI
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("DoRunTI", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool doRunTI = t_bool;

                // FailureMessage
                string failureMessage = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("FailureMessage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // Font
                // Font.Name, Font.Size, Font.Bold, Font.Underline
                object fontObj = obj.GetType().InvokeMember("Font", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { });

                string fontName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)fontObj.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                // Size is read as a decimal and converted to double twice: once for
                // CreateButtonNode and once for the model's Font.Size.
                decimal fontSize = Microsoft.VisualBasic.CompilerServices.Conversions.ToDecimal((object)fontObj.GetType().InvokeMember("Size", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                bool fontBold = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)fontObj.GetType().InvokeMember("Bold", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                int fontCharset = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger((object)fontObj.GetType().InvokeMember("Charset", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                bool fontItalic = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)fontObj.GetType().InvokeMember("Italic", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                bool fontStrikethrough = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)fontObj.GetType().InvokeMember("Strikethrough", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                bool fontUnderline = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)fontObj.GetType().InvokeMember("Underline", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));
                int fontWeight = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger((object)fontObj.GetType().InvokeMember("Weight", System.Reflection.BindingFlags.GetProperty, null, fontObj, new object[] { }));

                // ForeColor
                var fore = Microsoft.VisualBasic.CompilerServices.Conversions.ToUInteger((object)obj.GetType().InvokeMember("ForeColor", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ImageName
                string imageName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ImageName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // IsMappingFormula
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("IsMappingFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool isMappingFormula = t_bool;

                // OrigContainerHeight
                double origContainerHeight = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble((object)obj.GetType().InvokeMember("OrigContainerHeight", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // OrigContainerWidth
                double origContainerWidth = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble((object)obj.GetType().InvokeMember("OrigContainerWidth", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // OrigHeight
                double origHeight = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble((object)obj.GetType().InvokeMember("OrigHeight", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // OrigWidth
                double origWidth = Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble((object)obj.GetType().InvokeMember("OrigWidth", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ParameterName
                string parameterName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ParameterName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ParameterPrompt
                string parameterPrompt = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ParameterPrompt", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ParameterType
                string parameterType = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ParameterType", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ParameterValue
                string parameterValue = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ParameterValue", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // PreRecalc
                var preRecalc = Microsoft.VisualBasic.CompilerServices.Conversions.ToShort((object)obj.GetType().InvokeMember("PreRecalc", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ProcessImage
                object processImage = obj.GetType().InvokeMember("ProcessImage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { });

                // ProcessName
                string processName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ProcessName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ProcessNameFormula
                string processNameFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ProcessNameFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ProcessParamFormula
                string processParamFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ProcessParamFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ProcessRecalc
                var processRecalc = Microsoft.VisualBasic.CompilerServices.Conversions.ToShort((object)obj.GetType().InvokeMember("ProcessRecalc", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ReplaceWindow
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("ReplaceWindow", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool replaceWindow = t_bool;

                // ResizeButtonToCaption
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("ResizeButtonToCaption", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool resizeButtonToCaption = t_bool;

                // ServerName
                string serverName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("ServerName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // ShowConfirmMessage;
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("ShowConfirmMessage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool showConfirmMessage = t_bool;

                // ShowFailureMessage;
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("ShowFailureMessage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool showFailureMessage = t_bool;

                // ShowSuccessMessage
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("ShowSuccessMessage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool showSuccessMessage = t_bool;

                // SourceObjects
                string sourceObjects = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("SourceObjects", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // SourceObjectsFormula
                string sourceObjectsFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("SourceObjectsFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // SourceTypes
                string sourceTypes = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("SourceTypes", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // SourceTypesFormula
                string sourceTypesFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("SourceTypesFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // SuccessMessage
                string successMessage = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("SuccessMessage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetAliases
                string targetAliases = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetAliases", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetAliasesFormula
                string targetAliasesFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetAliasesFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetObjects
                string targetObjects = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetObjects", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetObjectsFormula
                string targetObjectsFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetObjectsFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetSubsets
                string targetSubsets = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetSubsets", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetSubsetsFormula
                string targetSubsetsFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetSubsetsFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetTypes
                string targetTypes = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetTypes", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetTypesFormula
                string targetTypesFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetTypesFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetValues
                string targetValues = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetValues", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetValuesFormula
                string targetValuesFormula = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetValuesFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetWorkbookName
                string targetWorkbookName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetWorkbookName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // TargetWorksheetName
                string targetWorksheetName = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("TargetWorksheetName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // UseApporg
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("UseApporg", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool useApporg = t_bool;

                // UseFormula
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("UseFormula", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool useFormula = t_bool;

                // UseImage
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("UseImage", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool useImage = t_bool;

                // UseReferenceForServerName
                t_bool = Microsoft.VisualBasic.CompilerServices.Conversions.ToBoolean((object)obj.GetType().InvokeMember("UseReferenceForServerName", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                bool useReferenceForServerName = t_bool;

                // Version
                string version = Microsoft.VisualBasic.CompilerServices.Conversions.ToString((object)obj.GetType().InvokeMember("Version", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));

                // WorkSheetRecalc
                var workSheetRecalc = Microsoft.VisualBasic.CompilerServices.Conversions.ToShort((object)obj.GetType().InvokeMember("WorkSheetRecalc", System.Reflection.BindingFlags.GetProperty, null, obj, new object[] { }));
                // The container node takes geometry, z-order and visibility from the OLE
                // container, and caption and colors from the control. The top-left cell address
                // uses Excel's defaults for the omitted arguments, which give an absolute A1
                // reference such as "$B$3". Placement is converted to an integer and then cast to
                // XlPlacement.
                var objNode = RepositoryFileGenerator.CreateButtonNode(doc, ws, oleObj.Name, caption, oleObj.Height, oleObj.Width,
                    oleObj.Top, oleObj.Left, oleObj.ZOrder, oleObj.TopLeftCell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing),
                    oleObj.AltHTML, oleObj.Visible, oleObj.Enabled, backColor, fore, fontName, Convert.ToDouble(fontSize), fontBold, fontItalic, fontUnderline, (Excel.XlPlacement)
                    Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(oleObj.Placement), oleObj.TopLeftCell, oleObj.BottomRightCell);
                // The values read above are copied into the model. Each one goes into the group it
                // belongs to: Appearance, TiAction, NavigationAction, or the button itself.
                paxBtn.AutoRecalc = autoRecalc;
                paxBtn.NavigationAction.AutoTitles = autoTitles;
                paxBtn.Appearance.BackColor = backColor;
                paxBtn.Appearance.Caption = caption;
                paxBtn.Appearance.CaptionNotEval = captionNotEval;
                paxBtn.TiAction.ConfirmMessage = confirmMessage;
                paxBtn.Appearance.DisplayHyperlink = displayHyperlink;
                paxBtn.DoNavigate = doNavigate;
                paxBtn.DoReCalcOnly = doRecalcOnly;
                paxBtn.DoRunTI = doRunTI;
                paxBtn.TiAction.FailureMessage = failureMessage;
                paxBtn.Appearance.Font.Bold = fontBold;
                paxBtn.Appearance.Font.Charset = fontCharset;
                paxBtn.Appearance.Font.Italic = fontItalic;
                paxBtn.Appearance.Font.Name = fontName;
                paxBtn.Appearance.Font.Size = Convert.ToDouble(fontSize);
                paxBtn.Appearance.Font.Strikethrough = fontStrikethrough;
                paxBtn.Appearance.Font.Underline = fontUnderline;
                paxBtn.Appearance.Font.Weight = fontWeight;
                paxBtn.Appearance.ForeColor = fore;
                paxBtn.NavigationAction.IsMappingFormula = isMappingFormula;
                paxBtn.Appearance.OrigContainerHeight = origContainerHeight;
                paxBtn.Appearance.OrigContainerWidth = origContainerWidth;
                paxBtn.Appearance.OrigHeight = origHeight;
                paxBtn.Appearance.OrigWidth = origWidth;
                paxBtn.TiAction.ParameterName = parameterName;
                paxBtn.TiAction.ParameterPrompt = parameterPrompt;
                paxBtn.TiAction.ParameterType = parameterType;
                paxBtn.TiAction.ParameterValue = parameterValue;
                paxBtn.PreRecalc = preRecalc;
                paxBtn.Appearance.ImageName = imageName;
                // The image is converted only when ImageName passes the emptiness check. Without a
                // name, ProcessImage keeps its default even if the control holds a picture.
                if (!paxBtn.Appearance.ImageName.IsNullOrEmpty())
                {
                    try
                    {
                        using (var cvt = new ImageConvertor())
                        {
                            paxBtn.Appearance.ProcessImage = cvt.GetImage(processImage);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed image conversion is swallowed on purpose so that the button is
                        // still published. ProcessImage then stays at its default, and the message
                        // is not logged.
                        string strError = ex.Message;
                    }
                }
                paxBtn.TiAction.ProcessName = processName;
                paxBtn.TiAction.ProcessNameFormula = processNameFormula;
                paxBtn.TiAction.ProcessParamFormula = processParamFormula;
                paxBtn.TiAction.ProcessRecalc = processRecalc;
                paxBtn.NavigationAction.ReplaceWindow = replaceWindow;
                paxBtn.Appearance.ResizeButtonToCaption = resizeButtonToCaption;
                paxBtn.TiAction.ServerName = serverName;
                paxBtn.TiAction.ShowConfirmMessage = showConfirmMessage;
                paxBtn.TiAction.ShowFailureMessage = showFailureMessage;
                paxBtn.TiAction.ShowSuccessMessage = showSuccessMessage;
                paxBtn.NavigationAction.SourceObjects = sourceObjects;
                paxBtn.NavigationAction.SourceObjectsFormula = sourceObjectsFormula;
                paxBtn.NavigationAction.SourceTypes = sourceTypes;
                paxBtn.NavigationAction.SourceTypesFormula = sourceTypesFormula;
                paxBtn.TiAction.SuccessMessage = successMessage;
                paxBtn.NavigationAction.TargetAliases = targetAliases;
                paxBtn.NavigationAction.TargetAliasesFormula = targetAliasesFormula;
                paxBtn.NavigationAction.TargetObjects = targetObjects;
                paxBtn.NavigationAction.TargetObjectsFormula = targetObjectsFormula;
                paxBtn.NavigationAction.TargetSubsets = targetSubsets;
                paxBtn.NavigationAction.TargetSubsetsFormula = targetSubsetsFormula;
                paxBtn.NavigationAction.TargetTypes = targetTypes;
                paxBtn.NavigationAction.TargetTypesFormula = targetTypesFormula;
                paxBtn.NavigationAction.TargetValues = targetValues;
                paxBtn.NavigationAction.TargetValuesFormula = targetValuesFormula;
                paxBtn.NavigationAction.TargetWorkbookName = targetWorkbookName;
                paxBtn.NavigationAction.TargetWorksheetName = targetWorksheetName;
                paxBtn.NavigationAction.UseApporg = useApporg;
                paxBtn.TiAction.UseFormula = useFormula;
                paxBtn.Appearance.UseImage = useImage;
                paxBtn.TiAction.UseReferenceForServerName = useReferenceForServerName;
                paxBtn.Version = version;
                paxBtn.NavigationAction.WorkSheetRecalc = workSheetRecalc;

                // We can copy over the paxBtn xml rather than recreate it
                var node = new XmlDocument();
                node.LoadXml(paxBtn.Xml);
                XmlNode docNode = doc.ImportNode(node.DocumentElement, true);

                // Copy over our paxBtn xml document into the new one
                objNode.AppendChild(docNode);

                // Now we need to attach it to the button node group assigned to the worksheet.
                // Create the buttons node as well if it doesn't exist
                XmlElement worksheet = dictSheetNameToElement[ws.Name];
                // Only a direct child named "buttons" counts, and the first one found is used.
                // Later buttons on the same sheet reuse the container created here.
                XmlNode buttons = worksheet.SelectSingleNode("./buttons");
                if (Microsoft.VisualBasic.Information.IsNothing(buttons))
                {
                    buttons = doc.CreateElement("buttons");
                    worksheet.AppendChild(buttons);
                }

                buttons.AppendChild(objNode);
            }
            catch (Exception ex)
            {
                Logging.Log("Error publishing TM1 Button");
                Logging.Log(ex.Message);
                Logging.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Publishes a form-control or textbox shape that has a stored ActionButton definition.
        /// Size, position and visibility come from the shape; caption, colors and font come from
        /// the definition. Alt text is always empty and Enabled is always true. The definition's
        /// own XML is attached unchanged.
        /// </summary>
        private void AddButton(Excel.Worksheet ws, Excel.Shape shp, ActionButton paxBtn)
        {
            try
            {
                // The z-order is read late-bound from DrawingObject, and Visible is true unless
                // the shape reports msoFalse. The top-left cell address is given as an absolute A1
                // reference.
                var objNode = RepositoryFileGenerator.CreateButtonNode(doc, ws, shp.Name, paxBtn.Appearance.Caption, shp.Height, shp.Width,
                    shp.Top, shp.Left, Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(shp.DrawingObject.GetType().InvokeMember("ZOrder", System.Reflection.BindingFlags.GetProperty, null, shp.DrawingObject, new object[] { })), shp.TopLeftCell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing),
                    "", shp.Visible != Microsoft.Office.Core.MsoTriState.msoFalse, true, paxBtn.Appearance.BackColor, paxBtn.Appearance.ForeColor, paxBtn.Appearance.Font.Name, paxBtn.Appearance.Font.Size, paxBtn.Appearance.Font.Bold, paxBtn.Appearance.Font.Italic, paxBtn.Appearance.Font.Underline, shp.Placement, shp.TopLeftCell, shp.BottomRightCell);

                // We can copy over the paxBtn xml rather than recreate it
                var node = new XmlDocument();
                // Xml comes from the definition read from the TM1Actions property. It is imported
                // into doc for the same reason as in the OLE path.
                node.LoadXml(paxBtn.Xml);
                XmlNode docNode = doc.ImportNode(node.DocumentElement, true);

                // Copy over our paxBtn xml document into the new one
                objNode.AppendChild(docNode);

                // Now we need to attach it to the button node group assigned to the worksheet.
                // Create the buttons node as well if it doesn't exist
                XmlElement worksheet = dictSheetNameToElement[ws.Name];
                XmlNode buttons = worksheet.SelectSingleNode("./buttons");
                if (Microsoft.VisualBasic.Information.IsNothing(buttons))
                {
                    buttons = doc.CreateElement("buttons");
                    worksheet.AppendChild(buttons);
                }

                buttons.AppendChild(objNode);
            }
            catch (Exception ex)
            {
                // The logging matches the OLE path. A failed shape leaves its old element already
                // removed and no new one added.
                Logging.Log("Error publishing TM1 Button");
                Logging.Log(ex.Message);
                Logging.Log(ex.StackTrace);
            }
        }

        // Removes any existing definition of the object so that it gets recreated
        private void RemoveExistingObject(Excel.Worksheet ws, string name)
        {
            //Remove the appropriate node. Button or Input box
            XmlElement worksheet = dictSheetNameToElement[ws.Name];
            // Button elements are found through their "name" child, with an exact, case-sensitive
            // text match. Only the first match is removed, so any duplicates sharing the name
            // stay.
            XmlNode node = null;
            foreach (XmlNode candidate in worksheet.SelectNodes("./buttons/button/name"))
            {
                if (candidate.InnerText == name)
                {
                    node = candidate;
                    break;
                }
            }
            if (!Microsoft.VisualBasic.Information.IsNothing(node))
            {
                // The matched "name" node's parent is the button element, and that element is
                // removed from its "buttons" container. The container itself stays, even if it is
                // now empty.
                node = node.ParentNode;
                node.ParentNode.RemoveChild(node);
            }

            // The variable is reset so that a button found above cannot be mistaken for a textbox
            // match below.
            node = null;
            // Textbox elements carry their name as an attribute rather than a child element.
            // Candidates without a name attribute are skipped, and only the first match is
            // removed.
            foreach (XmlNode candidate in worksheet.SelectNodes("./textboxes/textbox"))
            {
                XmlAttribute nameAttribute = candidate.Attributes["name"];
                if (nameAttribute != null && nameAttribute.Value == name)
                {
                    node = candidate;
                    break;
                }
            }
            if (!Microsoft.VisualBasic.Information.IsNothing(node))
            {
                // The textbox element is removed directly, because the match is the textbox node
                // itself and not a child of it.
                node.ParentNode.RemoveChild(node);
            }
        }

    }
}
