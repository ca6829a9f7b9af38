/*
 * Publishes an open Excel book for the repository by saving a temporary copy, opening that copy in
 * the same Excel instance, and walking it to build one XML description of the book. The
 * description covers sheets, styles, shapes, controls, charts, dependencies, connections and
 * settings, and the run also produces the published workbook file and the images stored beside it.
 * GenerateFiles drives the whole run and stores the workbook set, model workbook, settings and
 * both Excel books in fields, so the private helpers only make sense during that call. Most
 * helpers add elements under per-sheet XML nodes found through a sheet-name dictionary built early
 * in the run. The paths of the files made are returned in a PublishedWorkbookResult, and the two
 * temporary XML files are deleted on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Controller;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Xml;
using TalmeVio.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Globalization;
using System.ComponentModel;

namespace TalmeVio.Excel.Publication
{
	public partial class RepositoryFileGenerator
    {
		/// <summary>
		/// Application folder given to the constructor and handed to the Styling helper when styles
		/// are generated.
		/// </summary>
		private System.String AppDir;

		/// <summary>
		/// Excel instance of the workbook set, captured at the start of GenerateFiles; the helpers
		/// use it for selection, clipboard copy mode, alerts, add-ins and the comment indicator.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Application App;

		/// <summary>
		/// Model of the book being published; set by GenerateFiles and read by the helpers for
		/// worksheets, repeaters, connections, parameters and permissions.
		/// </summary>
		private TalmeVio.Excel.Model.Workbook Wb;

		/// <summary>
		/// Workbook set passed to GenerateFiles; among the helpers, only the repeater fix-up reads
		/// it back, for its data engine.
		/// </summary>
		private TalmeVio.Excel.Model.WorkbookSet Wbs;

		/// <summary>
		/// Settings of the current run; the sheet-size check takes its row and column limits from
		/// here.
		/// </summary>
		private TalmeVio.Excel.Model.Settings.UserSettings Settings;

		// Original workbook prior to copy & save
		private Microsoft.Office.Interop.Excel.Workbook OriginalWorkbook;

		// After saving it to a temp, this is the actual book we want to publish from.
		private Microsoft.Office.Interop.Excel.Workbook WorkbookToPublish;

		internal const long OLE_COLOUR_WHITE = 0xFFFFFF;
		internal const long OLE_COLOUR_BLACK = 0;
		internal const long XL_AUTOMATIC2 = -2147483648L;

		/// <summary>
		/// Excel file-format codes for which the book is treated as the newer format: the published
		/// copy gets an .xlsx extension, comments are written, and header, footer and background
		/// images plus single-function sheets are read from the saved temp file.
		/// </summary>
		private const int XLFileFormat_Excel12 = 50;
		private const int XLFileFormat_Default = 51;

		// the file name of the copy we are using
		private string m_TempFileName;
		// the published file name
		private string m_PublishFileName;

		// Used to speed up Excel copies in publication
		private Dictionary<string, System.Xml.XmlElement> dictSheetNameToElement;

		/// <summary>
		/// Hidden sheet that CheckAutoReloadFixupNeeded creates, or reuses, to hold output cells
		/// for slicers that have none.
		/// </summary>
		private const string AutoReloadSheetName = "XL3AutoReloadParameters";

		/// <summary>
		/// Raised before slicer outputs and parameters are created automatically; a handler that
		/// sets Cancel to true leaves the model unchanged.
		/// </summary>
		public event CancelEventHandler AutoReloadFixupNeeded;

		public RepositoryFileGenerator(string AppDir)
		{
			this.AppDir = AppDir;
		}

		/// <summary>
		/// Publishes only the source book's TalmeVioFormats sheet. A new Excel book is created and
		/// trimmed to one sheet, that sheet is renamed to match and receives a copy of all cells,
		/// and the new book is wrapped as a model workbook and sent through GenerateFiles with no
		/// publisher extension and no extension XML. The temporary book is closed without saving in
		/// the finally block, even after an error; the source book must contain a sheet of that
		/// name.
		/// </summary>
		public PublishedWorkbookResult GenerateFormatSheetFiles(TalmeVio.Excel.Model.WorkbookSet wbs, 
			TalmeVio.Excel.Model.Workbook wb, Microsoft.Office.Interop.Excel.XlCalculation xlOriginalCalcMode, 
			TalmeVio.Excel.Model.Settings.UserSettings settings, string Name, string Description,
			SelectionType selectionType, string selectionDetail)
		{
			Microsoft.Office.Interop.Excel.Workbook newWorkbook = null;
			try
			{
				newWorkbook = wbs.Application.Workbooks.Add();
				// A new book can start with several sheets, depending on Excel's options; the last
				// one is deleted each time until only one is left.
				while (newWorkbook.Worksheets.Count > 1)
				{
					((dynamic)newWorkbook.Worksheets[newWorkbook.Worksheets.Count]).Delete();
				}
				Microsoft.Office.Interop.Excel.Worksheet wsnew = (Microsoft.Office.Interop.Excel.Worksheet) newWorkbook.Worksheets[1]; 
				wsnew.Name = "TalmeVioFormats";
				Microsoft.Office.Interop.Excel.Worksheet wsold = (Microsoft.Office.Interop.Excel.Worksheet)wb.ExcelWorkbook.Worksheets["TalmeVioFormats"];
				// Copying the whole Cells range carries values, formulas and formatting over in
				// one step.
				wsold.Cells.Copy(wsnew.Cells);

				// change the target of everything to wo
				TalmeVio.Excel.Model.Workbook wb2 = wbs.GetWorkbook(newWorkbook);
				// The wrapped single-sheet book is what GenerateFiles publishes, so the output
				// describes it and not the source book's other sheets.
				return GenerateFiles(wbs, wb2, xlOriginalCalcMode, null, settings, Name, Description, selectionType, selectionDetail, null);
			}
			finally
			{
				// Null only when Workbooks.Add itself failed; otherwise the temporary book is
				// discarded without a save prompt.
				if (newWorkbook != null)
					newWorkbook.Close(false);
			}
		}

		/// <summary>
		/// As below, with the settings an application context holds (the add-in's are its user settings); the
		/// selection detail and extensions may be left out, as for a whole workbook.
		/// </summary>
		public PublishedWorkbookResult GenerateFiles(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb, Microsoft.Office.Interop.Excel.XlCalculation xlOriginalCalcMode,
			IPublisherExtension adv, IUserSettings settings, string Name, string Description, SelectionType selectionType,
			string selectionDetail = null, Dictionary<Guid, System.Xml.XmlDocument> publishExtensions = null, RunScriptType runScript = RunScriptType.NoScripts)
			=> GenerateFiles(wbs, wb, xlOriginalCalcMode, adv, (TalmeVio.Excel.Model.Settings.UserSettings)settings, Name, Description, selectionType, selectionDetail, publishExtensions, runScript);

		/// <summary>
		/// Runs one publish and returns the paths and images of what it made, or null when the
		/// sheet-size check refuses the book. The steps run in a fixed order: the model XML is
		/// taken from the book first, then a temporary copy is saved and opened, and the cell,
		/// shape and chart edits made for publishing happen on that copy. Each Add helper appends
		/// to the same XmlDocument, which is saved as XL3Published.xml in the temp folder at the
		/// end.
		/// </summary>
		public PublishedWorkbookResult GenerateFiles(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb, Microsoft.Office.Interop.Excel.XlCalculation xlOriginalCalcMode,
		    IPublisherExtension adv, TalmeVio.Excel.Model.Settings.UserSettings settings, string Name, string Description,
			SelectionType selectionType, string selectionDetail, Dictionary<Guid, System.Xml.XmlDocument> publishExtensions, RunScriptType runScript = RunScriptType.NoScripts)
		{
			// A publish runs none of the workbook's scripts, which is all that runScript asks for.
			// "C:\Windows\Temp\XL3Temp.xml";
			System.String tempXMLPath = null;
			// "C:\Windows\Temp\XL3Temp2.xml";
			System.String tempXML2Path = null;
			// The temp XML paths are declared outside the try so the finally block can delete
			// whichever files were created, including after an early return or an exception.
			try
			{
				// These fields are the shared state the private helpers read; they stay set after
				// the call returns.
				Wbs = wbs;
				App = wbs.Application;
				Wb = wb;
				Settings = settings;

				// fill in the fields that gather local data
				Wb.VersionPublishedBy = TalmeVio.Reflection.Assembly.GetVersion();

				// The book the user has open; apart from its Saved flag below, it is only read and
				// copied from.
				OriginalWorkbook = wb.ExcelWorkbook;

				// Runs before the model is serialised, so any parameter or hidden sheet it adds to
				// the model is part of the published XML.
				CheckAutoReloadFixupNeeded();

	            string origXml;
	            Dictionary<int, string> connStringBackup = null;
	            using (SerialisableObject.BeginPersisting())
	            {
	                // Serialise is turned off on the query engine and offline cube servers are
	                // rewritten only for the moment Wb.Xml is read; the finally block restores
	                // both even if serialising throws.
	                try
	                {
	                    Wb.QueryEngine.Serialise = false;
	                    connStringBackup = UpdateOfflineCubeConnections();
	                    origXml = Wb.Xml;
	                }
	                finally
	                {
	                    Wb.QueryEngine.Serialise = true;
	                    UpdateOfflineCubeConnections(connStringBackup);
	                }
	            }
				
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				// Whitespace is preserved so text content in the model XML keeps its spacing when
				// the document is saved at the end.
				doc.PreserveWhitespace = true;
				doc.LoadXml(origXml);

				// Generate our dictionary of sheets that makes for faster lookup
				this.dictSheetNameToElement = this.GetSheetDict(doc, wb);

				// Starts as the caller's name and is cleaned below before it becomes a file name.
				string strPublishName = Name;

				// The extension follows the original book's format: .xls by default, .xlsx when
				// the format code is one of the two newer ones.
				string strFileExtension = ".xls";
				int iFileFormat = (int)OriginalWorkbook.FileFormat;
				bool bIsXlsx = false;
				if (iFileFormat == XLFileFormat_Excel12 || iFileFormat == XLFileFormat_Default)
				{
					bIsXlsx = true;
					strFileExtension += "x";
				}

				// cleanup file name
				char[] arrInvalid = System.IO.Path.GetInvalidFileNameChars();
				// Every character that is invalid in a file name becomes an underscore; for
				// example a name of Q1/Q2 Sales becomes Q1_Q2 Sales, so a newer-format book
				// publishes as Q1_Q2 Sales.xlsx.
				for (int i = 0; i < arrInvalid.Length; i++)
				{
					char c = arrInvalid[i];
					strPublishName = strPublishName.Replace(c.ToString(), "_");
				}
				
				// Logging is configured from the settings before the first log line is written.
				Logging.CheckLogging(settings);

				Logging.Log("starting publish");

				// setup file names
				m_TempFileName = "XL3TempCopy" + strFileExtension;
				// Kept in fields because the control node builders pass both names when rewriting
				// linked-cell and list-fill formulas.
				m_PublishFileName = strPublishName + strFileExtension;
				

				// get names of temporary files
				// C:\Windows\Temp
				System.String tempDir = System.IO.Path.GetTempPath();
				Logging.Log("temp:" + tempDir);
				// "C:\Windows\Temp\XL3TempCopy.xls";
				System.String tempXLFilePath = tempDir + m_TempFileName;
				// "C:\Windows\Temp\XL3TempCopy.xls.bak";
				System.String tempBackupPath = tempXLFilePath + ".bak";
				// Fixed names in the user's temp folder: Excel's XML spreadsheet save goes to the
				// first, the converted copy to the second, and both are deleted in the finally
				// block.
				tempXMLPath = tempDir + "XL3Temp.xml";
				tempXML2Path = tempDir + "XL3Temp2.xml";
				// C:\Windows\Temp\XL3Published.xls
				System.String publishXLFilePath = tempDir + m_PublishFileName;
				// Final model XML path; doc.Save overwrites a file already there.
				System.String publishDataFilePath = tempDir + "XL3Published.xml";

				Logging.Log("init settings");

				String oldName = OriginalWorkbook.Name;
				// Root of the model XML; publish info, extensions, add-ins, settings, connections
				// and the render area are added under it.
				System.Xml.XmlElement root = (System.Xml.XmlElement) doc.SelectSingleNode("book");
				Logging.Log("save copy");
				// SaveCopyAs writes the copy without changing the open book's file name or path;
				// the backup next to it is made from this first copy.
				OriginalWorkbook.SaveCopyAs(tempXLFilePath);
				Logging.Log("copy saved");
				// create a backup of the original copy
				System.IO.File.Copy(tempXLFilePath, tempBackupPath, true);

				// We've saved the book, but we don't want to reset the dirty settings.
				// The document can save these as true, but we'd rather not!
				bool bSaved = OriginalWorkbook.Saved;
				// Saved is recorded first and put back below if opening the copy changed it, so
				// the user's book keeps its unsaved-changes state.
				OriginalWorkbook.Saved = false;

				// From here on WorkbookToPublish is the opened temporary copy, and the Excel
				// changes made for publishing go to it.
				WorkbookToPublish = App.Workbooks.Open(tempXLFilePath);

				if (OriginalWorkbook.Saved != bSaved)
				{
					OriginalWorkbook.Saved = bSaved;
				}

				// Lets the workbook set adjust the copy, given the model book, before any helper
				// reads it.
				wbs.PrepareWorkbookForPublishing(wb, WorkbookToPublish);

				Logging.Log("delete labels");
				// delete grid labels
				DeleteGridLabels();

				Logging.Log("viewports");
				// work out which ranges are viewports so we dont convert them
				List<string> SheetsContainingViewports = null;
				Dictionary<string, List<TalmeVio.Excel.Model.Range>> ViewportRanges = null;
				// FindViewports creates both collections; FindRepeaters then adds the non-visible
				// sheets that repeater ranges sit on to the same list, which later steps pass on
				// when choosing which sheets to publish.
				FindViewports(ref ViewportRanges, ref SheetsContainingViewports);
				// ranges belonging to repeaters
				FindRepeaters(SheetsContainingViewports);

				Logging.Log("validate");
				// When a sheet is too large the user has already seen a message and the run stops
				// with null; the finally block still closes the copy and removes the temp XML
				// files.
				if (!ValidateBookForPublishing(this.WorkbookToPublish, selectionType, selectionDetail, SheetsContainingViewports))
				{
					return null;  // Aborted - user won't want to publish
				}
				
				// extra settings
				Logging.Log("settings2");
				// publishinfo holds the caller's name and description, a local timestamp, and
				// Excel's user name with invalid control characters replaced by question marks so
				// the text can be stored in XML.
				XmlElement elem = doc.CreateElement("publishinfo");
				elem.AppendChild(doc.CreateElement("name")).InnerText = Name;
				elem.AppendChild(doc.CreateElement("desc")).InnerText = Description;
				elem.AppendChild(doc.CreateElement("datepublished")).InnerText = this.GetFormattedDateTime();
				elem.AppendChild(doc.CreateElement("publishedby")).InnerText = Xml.Validation.ReplaceInvalidControlCharacters(App.UserName, '?');

				// Store the publish details, used by the scripting engine
				// for when a book is opened selecting a language
				if (Wb.PublicationDetails.Count > 0)
				{
					// One publishdetail per entry in the model's publication details, each with
					// language, name and description.
					XmlElement allDetails = doc.CreateElement("publishdetails");
					foreach (PublishDetail pd in Wb.PublicationDetails)
					{
						XmlElement p = doc.CreateElement("publishdetail");

						p.AppendChild(doc.CreateElement("language")).InnerText = pd.LanguageID;
						p.AppendChild(doc.CreateElement("name")).InnerText = pd.Name;
						p.AppendChild(doc.CreateElement("desc")).InnerText = pd.Description;
						allDetails.AppendChild(p);
					}

					elem.AppendChild(allDetails);
				}

				// publishinfo goes first under the root, ahead of anything the model XML already
				// contains.
				if (root.HasChildNodes)
				{
					root.InsertBefore(elem, root.ChildNodes[0]);
				}
				else
				{
					root.AppendChild(elem);
				}

				Logging.Log("add extensions xml");

				// Add extension data
				if (publishExtensions != null && publishExtensions.Count > 0)
				{
	                // Extension documents are copied under an extensions element, one per guid.
	                AddCustomerExtensions(publishExtensions, doc, root);
				}

				Logging.Log("add xml settings");
				// add publish elements
				AddAddinInfos(doc, root);
				// Add-in entries and the calculation and comment settings are appended after the
				// extensions; the calculation mode written is the one passed in, not the current
				// one.
				AddSettings(doc, root, xlOriginalCalcMode);

				Logging.Log("add excel connections");

				// Excel's own data connections of the copy are written as excelconnection
				// elements.
				AddExcelConnections(doc, root);

				// PowerPivot and SharePoint Analysis Services connections become records for the
				// caller to store, tied to the published file name.
				Logging.Log("get powerpivot connections");
				// PowerPivot connections
				IEnumerable<PublishedPowerPivotConnection> powerPivotConnections = GetPowerPivotConnections(Name, m_PublishFileName);

				// Dependancy information
				bool bBuildDependencies = !Wb.DependenciesFullManual;

				// The checker is built before the copy is changed further and is given the
				// original book, the sheet node dictionary and the viewport ranges; its
				// requirement maps are filled only when dependencies are not fully manual.
				DependencyChecker DepChecker = new DependencyChecker(wbs, Wb, dictSheetNameToElement, OriginalWorkbook, ViewportRanges);

				// Cell maps filled through ref by the checker; they stay null when dependency
				// building is off.
				Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> GridCells = null;
				Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> TableCells = null;
				Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> QueryGeneratorCells = null;
				Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> FreestyleReportCells = null;

				Dictionary<string, List<Guid>> GridRequirements = null;
				Dictionary<string, List<Guid>> TableRequirements = null;
				Dictionary<string, List<Guid>> QueryGeneratorRequirements = null;
				Dictionary<string, List<Guid>> FreestyleReportRequirements = null;

				if (bBuildDependencies)
				{

					Logging.Log("add grid requirements");
					// Grid, table, query-generator and freestyle-report requirements are gathered
					// here and passed to AddDependencyTree further down.
					GridRequirements = DepChecker.GetGridRequirements(ref GridCells);

					TableRequirements = DepChecker.GetTableRequirements(ref TableCells);

					QueryGeneratorRequirements = DepChecker.GetQueryGeneratorRequirements(ref QueryGeneratorCells);
					FreestyleReportRequirements = DepChecker.GetFreestyleReportRequirements(ref FreestyleReportCells);

					Logging.Log("got grid requirements");
				}

				Logging.Log("about to FixExcelTables");
				// special changes
				DataQueryTable oQueryTables = new DataQueryTable();
				// Runs on the copy before the XML spreadsheet save, so that save and the published
				// file both reflect the table changes.
				oQueryTables.FixExcelTables(WorkbookToPublish);


				// save the file to get it in an xmlss format.
				// adjust for different file types
				
				System.String strCSSPath = null;
				// Styling is created for both branches: CreateStyles needs the saved XML, while
				// the embedded-style case only adds cell sizes.
				Styling oStyling = new Styling();
				oStyling.AppDir = this.AppDir;
				oStyling.Workbook = Wb;
				
			
				// Always convert XLS files to XML, but allow direct use of
				// XLSX as output in case embedded
				if (Wb.UseEmbeddedStyles == false)
				{
					// need to save and/or make a copy. wait until after styles
					Logging.Log("Save as xmlss");
					// Saving in Excel's XML spreadsheet format renames the open copy to that file;
					// the next SaveAs returns it to the temp workbook path in the original format.
					WorkbookToPublish.SaveAs(tempXMLPath, XlFileFormat.xlXMLSpreadsheet,
						Missing.Value, Missing.Value, Missing.Value, Missing.Value,
						XlSaveAsAccessMode.xlNoChange, Missing.Value,
						Missing.Value, Missing.Value, Missing.Value, Missing.Value);

					Logging.Log("reset settings");
					// Micro and bullet formulas holding braces are turned into array formulas just
					// for the save that follows and turned back after the hidden sheet is removed,
					// so the temp workbook on disk keeps the array form while the open copy does
					// not.
					List<FormulaArrayCell> ReplacedFormulae = MakeFormulaArrays();

					Logging.Log("save copy to:" + tempXLFilePath);
					WorkbookToPublish.SaveAs(tempXLFilePath, iFileFormat, Missing.Value,
						Missing.Value, Missing.Value, Missing.Value,
						XlSaveAsAccessMode.xlNoChange, Missing.Value,
						Missing.Value, Missing.Value, Missing.Value, Missing.Value);
					
					// The hidden definitions sheet is deleted after the save, so it is still in
					// the temp file but not in the published copy saved later.
					RemoveHiddenSheet(WorkbookToPublish);
					
					UndoFormulaArrays(ReplacedFormulae);

					// convert back to unicode...
					Logging.Log("unicode");
					ExcelXmlHelper oExcelXml = new ExcelXmlHelper();
					// The XML spreadsheet Excel wrote is converted into a second file, and that
					// second file is the one loaded below.
					oExcelXml.ConvertExcelXml(tempXMLPath, tempXML2Path);

					Logging.Log("load sml");
					System.Xml.XmlDocument xmlXLSaveDoc = new System.Xml.XmlDocument();
					xmlXLSaveDoc.PreserveWhitespace = true;
					xmlXLSaveDoc.Load(tempXML2Path);
					
					// The spreadsheet namespace is bound both as the default and as ss; XPath
					// queries need a prefix such as ss, because an unprefixed name in XPath
					// matches only elements in no namespace.
					XmlNamespaceManager ns = new XmlNamespaceManager(xmlXLSaveDoc.NameTable);
					ns.AddNamespace("", "urn:schemas-microsoft-com:office:spreadsheet");
					ns.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
					ns.AddNamespace("x", "urn:schemas-microsoft-com:office:excel");
					ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
					ns.AddNamespace("html", "http://www.w3.org/TR/REC-html40");
					
					// Stores all render area information (soley using render area member variables)
					this.AddPublishArea(doc, root, selectionType, selectionDetail);

					Logging.Log("create sheets");

					// CreateStyles returns the path of the CSS file it made; that path and the
					// styling patterns go into the result only in this branch.
					Logging.Log("create styles");
					// This gets all the styling needed for the output
					strCSSPath = oStyling.CreateStyles(doc, root, App, WorkbookToPublish, 
						oldName, selectionType, selectionDetail, SheetsContainingViewports, this.dictSheetNameToElement, 
						xmlXLSaveDoc, ns);
					
					Logging.Log("create query tables");
					// Adds dependency information to the query tables
					DataQueryTable oQueryTablesObj = new DataQueryTable();
					// Query table nodes take their data from both the copy and the converted XML
					// spreadsheet.
					oQueryTablesObj.addQueryTablesNode(WorkbookToPublish, Wb, doc, root, this.dictSheetNameToElement,
						xmlXLSaveDoc, ns);
				}
				else
				{
					// we dont need the temp file, just add the cell sizes and backgrounds
					oStyling.AddCellSizes(doc, this.dictSheetNameToElement);
				}

				// Single-shape groups are ungrouped before shapes are written, so such a shape is
				// published as its own kind and not as a group.
				Logging.Log("ungroup shapes");
				// Now, since auto-grouping and rich-text-forcing articficially
				// groups shapes, we need to ungroup any shapes which are groups
				// of a single shape
				UngroupShapes(doc, root);

				// AddShapes returns the images made; for newer-format books the list also collects
				// header, footer and background images further down.
				Logging.Log("create shapes");
				// Adds shapes, creating viewport nodes for viewport shapes
				List<Image> ExcelImages = this.AddShapes(doc, root, selectionType, selectionDetail, SheetsContainingViewports);

				// The returned map from control key to guid is handed to the dependency tree so
				// combo boxes can be referred to by guid.
				Logging.Log("create combos");
				// Adds combos
				Dictionary<string, string> ComboBoxNames = this.AddComboBoxes(doc, root, selectionType, selectionDetail, SheetsContainingViewports);

				// Adds buttons
				this.AddButtons(doc, root, selectionType, selectionDetail, SheetsContainingViewports);

				//   "and radiobuttons
				this.AddCheckBoxes(doc, root, selectionType, selectionDetail, SheetsContainingViewports);
				this.AddRadioButtons(doc, root, selectionType, selectionDetail, SheetsContainingViewports);

				// ..AND first page headers
				this.AddFirstPageHeaders(doc, root, selectionType, selectionDetail, SheetsContainingViewports);

				// TM1 buttons are converted only when the model has at least one TM1 connection.
				if (wb.Connections.Any(c => c.Type == TalmeVio.Data.ConnectionType.TM1))
				{
					TM1Conversion converter = new TM1Conversion(this.WorkbookToPublish, this.dictSheetNameToElement, doc, root);
					converter.AddButtons();
				}

	            // Comments are written only for the newer formats; .xls books get none.
	            if (bIsXlsx)
	            {
	                Logging.Log("create comments");

	                // adds comments for Excel 2007
	                this.AddComments(doc, root, selectionType, selectionDetail, SheetsContainingViewports);
				}

				if (bBuildDependencies)
				{

					Logging.Log("create dependencies");

					// Creates dependency relations, from both the old way of calling SetProperty at the start of the sheet, and newer dependencies defined on shapes and gridspecs
					if (DepChecker.AddDependencyTree(doc, root, ComboBoxNames, GridRequirements, TableRequirements, QueryGeneratorRequirements, FreestyleReportRequirements)== false)
					{
						// A false result from building the dependency tree aborts the publish with
						// an exception; the finally block still cleans up.
						throw new System.Exception();
					}

					// Copies dependency information to sheets. Outputs an XML file for each sheet containing the objects on that sheet and the grids,tables,qg's and freestyles they depend on
					DepChecker.AddObjectRequirements(ref GridRequirements, ref TableRequirements, ref QueryGeneratorRequirements);

					DepChecker.CopyDependencyXml(doc, root, this.dictSheetNameToElement);

				}

				// Set-property and subtotal requirements are added whether or not dependencies are
				// built.
				Logging.Log("check for xl3setproperty");
				// Adds XL3Setproperty formulas to the sheet copy, and sheets xml for the client engine to process
				// This marks correct dependencies
				DepChecker.AddSetPropertyRequirements(doc, this.dictSheetNameToElement);
				DepChecker.AddSubtotalRequirements(doc, this.dictSheetNameToElement);

				Logging.Log("create charts");
				// Adds charting information
				Charting oCharts = new Charting(App, Wb, WorkbookToPublish);
				// Charts are described from the copy before automatic charts are converted below.
				oCharts.addChartsNode(doc, this.dictSheetNameToElement);

				// Replace and automatic charts 
				if (Wb.Permissions.IsPermissionAllowed(BookPermissions.AutomaticCharts, true))
				{
					// Conversion runs only when the permission allows it, with true passed as the
					// default, and any exception inside is ignored so chart conversion cannot stop
					// a publish.
					try
					{
						ChartingAutomaticConvertor oCharts2 = new ChartingAutomaticConvertor();
						oCharts2.DeAutomaticCharts(WorkbookToPublish);
					}
					catch (Exception ex)
					{
	                }
				}

				// Call out to the publish adaptor, if
				// one exists, allowing 3rd parties to add content
				if (adv != null)
				{
					// A publisher extension, when given, adds its own XML after the charts, with
					// access to both books and the sheet node dictionary.
					adv.AddExtensionXml(wbs.Application, OriginalWorkbook, wbs, Wb, doc, this.dictSheetNameToElement);
				}

				// we now have to allow users to manually specify ranges,
				// we need these range functions to reapply xlCell after publishing
				FixRepeaterFormulae();

				// Repeater formulas were rewritten on the copy just above; an existing file of the
				// published name is deleted before SaveCopyAs writes the copy there.
				Logging.Log("save back to:" + publishXLFilePath);
				// save the new file for .xls files, but not for .xmlss
				if (System.IO.File.Exists(publishXLFilePath))
				{
					System.IO.File.Delete(publishXLFilePath);
				}
				
				WorkbookToPublish.SaveCopyAs(publishXLFilePath);
				
				// close the temporary Excel workbook copy
				if (WorkbookToPublish != null)
				{
					// Set to null after closing so the finally block does not close it a second
					// time.
					WorkbookToPublish.Close(false);
					WorkbookToPublish = null;
				}

				if (bIsXlsx == true)
				{
					// The parser reads the temp workbook saved earlier, not the published file, so
					// it still holds the hidden sheet and the array formulas.
					XlsxParser oXlsxParser = new XlsxParser();
					List<Tuple<string, string, Image>> HeaderAndFooterImages = oXlsxParser.GetHeaderAndFooterImages(tempXLFilePath);
					if (HeaderAndFooterImages.Count > 0)
					{
						// Header, footer and background images join the returned images so they
						// are stored with the shape images.
						ExcelImages.AddRange(HeaderAndFooterImages.Select(x => x.Item3));
						AddHeaderAndFooterImages(doc, HeaderAndFooterImages);
					}

					List<Tuple<string, Image>> BackgroundImages = oXlsxParser.GetBackgroundImages(tempXLFilePath);
					if (BackgroundImages.Count > 0)
					{
						ExcelImages.AddRange(BackgroundImages.Select(x => x.Item2));
						AddBackgroundImages(doc, BackgroundImages);
					}

					// single function charts
					// sizes are sheet sizes, due to bug in excel image functions
					List<string> SheetsWithSingleFunctions = oXlsxParser.GetSingleFunctionSheets(tempXLFilePath);
					foreach (string Sheet in SheetsWithSingleFunctions)
					{
						// Each sheet the parser reports is marked through AddFunctionToSheet under
						// the _xlfnsingle name, with -1 for both positions and no further data.
						DependencyChecker.AddFunctionToSheet(doc, this.dictSheetNameToElement, Sheet, -1, -1, "", "_xlfnsingle", null);
					}
				}
				
				// save the doc we have just create.
				doc.Save(publishDataFilePath);

	            // The result holds the file paths; the backup of the first saved copy is left in
	            // place for the caller, who gets its path as ExcelFileBackup.
	            var res = new PublishedWorkbookResult
	            {
	                IsXlsx=bIsXlsx,
	                XmlFilePath = publishDataFilePath,
	                XlsFilePath = publishXLFilePath
	            };

	            if (strCSSPath != null)
	            {
	                res.CssFilePath = strCSSPath;
	                res.Patterns = oStyling.Patterns;
	            }

	            res.Images = ExcelImages;
	            res.PowerPivotConnections = powerPivotConnections;
	            res.ExcelFileBackup = tempBackupPath;

	            return res;
			}
			finally
			{
				// Reached on success, on the null return and on exceptions: closes a copy still
				// open without saving and deletes the temp XML files, while the temp workbook, its
				// backup and the published files are kept.
				if (WorkbookToPublish != null)
				{
					WorkbookToPublish.Close(false);
					WorkbookToPublish = null;
				}
				if (!string.IsNullOrEmpty(tempXMLPath) && System.IO.File.Exists(tempXMLPath))
				{
					System.IO.File.Delete(tempXMLPath);
				}
				if (!string.IsNullOrEmpty(tempXML2Path) && System.IO.File.Exists(tempXML2Path))
				{
					System.IO.File.Delete(tempXML2Path);
				}
			}
        }

		/// <summary>
		/// Applies each repeater's validated formulas to the copy, sheet by sheet of the model.
		/// </summary>
		private void FixRepeaterFormulae()
		{
			foreach (TalmeVio.Model.Worksheet sheet in Wb.Worksheets)
			{
				foreach (TalmeVio.Model.Repeater rep in sheet.Repeaters)
				{
					FixRepeaterFormulae(rep);
				}
			}
		}

		private void FixRepeaterFormulae(TalmeVio.Model.Repeater rep)
		{
			// Only repeaters with AutoFixCellReferences are touched. The controller returns
			// formulas keyed by zero-based point, X for column and Y for row, so adding 1 gives
			// Excel's one-based Cells index: Point(2,0) is written to C1 on the repeat range's
			// sheet in the copy.
			if (rep.AutoFixCellReferences)
			{
				// replace original ranges with hashed ones.
				TalmeVio.Excel.Controller.RepeaterController oRC = new TalmeVio.Excel.Controller.RepeaterController(Wbs.DataEngine, Wb, rep);
				Dictionary<System.Drawing.Point, string> Formulas = oRC.GetValidatedFormulae(rep.RepeatRange);

				Microsoft.Office.Interop.Excel.Worksheet wsWorkDestination = (Microsoft.Office.Interop.Excel.Worksheet)WorkbookToPublish.Worksheets[rep.RepeatRange.Worksheet.Name];
				foreach (KeyValuePair<System.Drawing.Point, string> p in Formulas)
				{
					((Microsoft.Office.Interop.Excel.Range)wsWorkDestination.Cells[p.Key.Y + 1, p.Key.X + 1]).Formula = p.Value;
				}
			}
		}

		/// <summary>
		/// Sets the bgimg attribute of each listed sheet's node to the image name; each sheet name
		/// from the parser must be a key in the sheet dictionary or the lookup throws.
		/// </summary>
		private void AddBackgroundImages(System.Xml.XmlDocument doc, List<Tuple<string, Image>> bgs)
		{
			foreach (Tuple<string, Image> bg in bgs)
			{
				Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Worksheets[bg.Item1];
				XmlElement sheetNode = dictSheetNameToElement[bg.Item1];
				sheetNode.SetAttribute("bgimg", bg.Item2.Name);
			}
		}

		private void AddHeaderAndFooterImages(System.Xml.XmlDocument doc, List<Tuple<string, string, Image>> hfs)
		{
			foreach (Tuple<string, string, Image> hf in hfs)
			{
				Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Worksheets[hf.Item1];
				XmlElement sheetNode = dictSheetNameToElement[hf.Item1];

				// One headerfooters element per sheet, created by that sheet's first image.
				XmlNode imagesNode = sheetNode.SelectSingleNode("headerfooters");
				if (imagesNode == null)
				{
					imagesNode = doc.CreateElement("headerfooters");
					sheetNode.AppendChild(imagesNode);
				}

				XmlElement hfnode = doc.CreateElement("headerfooter");
				// pos carries the parser's position code; the six codes map to the left, center
				// and right header and footer pictures, and any other code leaves the graphic null
				// so only pos and img are written.
				hfnode.SetAttribute("pos", hf.Item2);

				try
				{
					Microsoft.Office.Interop.Excel.Graphic g = null;
					switch (hf.Item2)
					{
					case "LH":
						g = ws.PageSetup.LeftHeaderPicture;
						break;
					case "CH":
						g = ws.PageSetup.CenterHeaderPicture;
						break;
					case "RH":
						g = ws.PageSetup.RightHeaderPicture;
						break;
					case "LF":
						g = ws.PageSetup.LeftFooterPicture;
						break;
					case "CF":
						g = ws.PageSetup.CenterFooterPicture;
						break;
					case "RF":
						g = ws.PageSetup.RightFooterPicture;
						break;
					}
					// Picture properties are written with invariant culture so decimals use a
					// point; a failing property read ends the attributes early, and the entry is
					// still added.
					if (g != null)
					{
						hfnode.SetAttribute("brightness", g.Brightness.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("colourtype", ((int)g.ColorType).ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("contrast", g.Contrast.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("cropleft", g.CropLeft.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("cropright", g.CropRight.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("croptop", g.CropTop.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("cropbottom", g.CropBottom.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("height", g.Height.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("width", g.Width.ToString(CultureInfo.InvariantCulture));
						hfnode.SetAttribute("lockaspectratio", XmlCommon.BooleanToString(g.LockAspectRatio));
					}
				}
				catch (Exception ex)
				{
					// graphic properties might fail, so ignore.
				}

				// The img child names the stored image, whether or not the picture properties
				// could be read.
				XmlElement pickx = doc.CreateElement("img");
				pickx.InnerText = hf.Item3.Name;
				hfnode.AppendChild(pickx);

				imagesNode.AppendChild(hfnode);
			}
		}

		/// <summary>
		/// Deletes, on the copy, each OLE object whose shape alternative text starts with
		/// XL3GRIDLABEL. The loop runs from the last index down because deleting shifts later
		/// items: with three objects, removing item 2 moves item 3 into slot 2, which a forward
		/// loop would skip.
		/// </summary>
		public void DeleteGridLabels()
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{				
				for (int i = Convert.ToInt32(((dynamic)ws.OLEObjects()).Count); i >= 1; i--)
				{
					OLEObject obj = (OLEObject)((dynamic)ws.OLEObjects()).Item(i);
					if (obj.ShapeRange.AlternativeText.StartsWith("XL3GRIDLABEL"))
					{
						obj.Delete();
					}

				}
			}

		}

		/// <summary>
		/// Pairs sheet nodes with model worksheets by position: the first book/sheets/sheet node
		/// goes with the first worksheet and so on, so the model XML must list sheets in the
		/// model's order. Two sheets with the same name would make Add throw.
		/// </summary>
		public Dictionary<string, System.Xml.XmlElement> GetSheetDict(System.Xml.XmlDocument doc, TalmeVio.Excel.Model.Workbook wb)
		{
			XmlNodeList xmlSheetNodes = doc.SelectNodes("book/sheets/sheet");
			Dictionary<string, System.Xml.XmlElement> ht = new Dictionary<string, System.Xml.XmlElement>();

			for (int i = 0; i <= xmlSheetNodes.Count - 1; i++)
			{
				ht.Add(wb.Worksheets[i].Name, (System.Xml.XmlElement) xmlSheetNodes[i]);
			}
			return ht;
		}

		/// <summary>
		/// Passes the sheet-size check's result through unchanged.
		/// </summary>
		private bool ValidateBookForPublishing(Microsoft.Office.Interop.Excel.Workbook wb, SelectionType eSelectionType, System.String strSelectionDetail, List<string> colSheetsForViewports)
		{
			if (!ValidateSheetSizes(wb, eSelectionType, strSelectionDetail, colSheetsForViewports))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// For each sheet XmlCommon.PublishSheet selects, measures the selected range (the same
		/// address on each such sheet) or the used range, and stops at the first sheet over a limit
		/// after a message box. Rows are tested before columns: with a row limit of 5000, a
		/// 6000-row sheet is refused for rows even if its columns are also too many.
		/// </summary>
		private bool ValidateSheetSizes(Microsoft.Office.Interop.Excel.Workbook wb, SelectionType eSelectionType, System.String strSelectionDetail, List<string> colSheetsForViewports)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
			{
				if (XmlCommon.PublishSheet(ws, eSelectionType, strSelectionDetail, colSheetsForViewports))
				{
					Microsoft.Office.Interop.Excel.Range rng = null;
					if (eSelectionType == SelectionType.Range)
					{
						rng = ws.get_Range(strSelectionDetail);
					}
					else
					{
						rng = ws.UsedRange;
					}

					long lRows = rng.Rows.Count;
					long lCols = rng.Columns.Count;

					if (lRows > Settings.MaxPublishedRows)
					{
						Interaction.MsgBox("The maximum number of rows that can be published is " + Settings.MaxPublishedRows
							+ ",\r\n\"" + ws.Name + "\" has " + lRows + " rows.");
						return false;
					}
					else if (lCols > Settings.MaxPublishedColumns)
					{
						Interaction.MsgBox("The maximum number of columns that can be published is " + Settings.MaxPublishedColumns
							+ ",\r\n\"" + ws.Name + "\" has " + lCols + " columns.");
						return false;
					}

				}
			}

			return true;
		}

		private string GetFormattedDateTime()
		{
			// Local time in a fixed 24-hour, zero-padded year-month-day form, with invariant
			// culture so the text does not depend on the user's locale.
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Adds render area node, which contains either the sheet name, or cell range
		/// </summary>
		private void AddPublishArea(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail)
		{
			// Worksheet and Range selections store the detail as a sheet or range attribute; a
			// whole-workbook publish writes no renderarea.
			switch (selectionType)
			{
				case SelectionType.Worksheet:
					XmlElement oSheet = doc.CreateElement("renderarea");
					oSheet.SetAttribute("sheet", selectionDetail);
					root.AppendChild(oSheet);
					break;
				case SelectionType.Range:
					XmlElement oRange = doc.CreateElement("renderarea");
					oRange.SetAttribute("range", selectionDetail);
					root.AppendChild(oRange);
					break;
				case SelectionType.Workbook:
					break;
			}
		}

		/// <summary>
		/// Names of addins to check before opening TalmeVio
		/// </summary>
		private void AddAddinInfos(System.Xml.XmlDocument doc, System.Xml.XmlElement root)
		{
			// The two add-in names are fixed; each entry records whether this Excel instance has
			// it installed.
			XmlElement oAddins = doc.CreateElement("addins");

			AddAddinInfo(doc, oAddins, "microcharts.xla");
			AddAddinInfo(doc, oAddins, "talmeviov2.xla");
			root.AppendChild(oAddins);
		}

		private void AddSettings(System.Xml.XmlDocument doc, System.Xml.XmlElement root, Microsoft.Office.Interop.Excel.XlCalculation origCalcMode)
		{
			XmlElement settings = doc.CreateElement("settings");
			XmlElement e_excel = doc.CreateElement("excel");

			// storing the calculation setting.
			string strCalcMode;
			// Manual and semi-automatic map to their own words; any other mode, automatic
			// included, is stored as auto.
			switch (origCalcMode)
			{
				case Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual:
					strCalcMode = "manual";
					break;
				case Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationSemiautomatic:
					strCalcMode = "semi";
					break;
				default:
					strCalcMode = "auto";
					break;
			}
			XmlElement calcNode = doc.CreateElement("calculation");
			calcNode.SetAttribute("originalmode", strCalcMode);
			e_excel.AppendChild(calcNode);

			XmlElement oComments = doc.CreateElement("comments");
			// The application-wide comment indicator setting is stored as its number.
			oComments.SetAttribute("display", XmlCommon.LongToString((int)App.DisplayCommentIndicator));
			e_excel.AppendChild(oComments);

			settings.AppendChild(e_excel);
			root.AppendChild(settings);
		}

		/// <summary>
		/// Collects cells whose formulas contain micro or bullet, converts each to an array formula
		/// and returns them for UndoFormulaArrays. A cell matching both words appears twice in the
		/// list.
		/// </summary>
		private List<FormulaArrayCell> MakeFormulaArrays()
		{
			List<FormulaArrayCell> ReplacedFormulae = new List<FormulaArrayCell>();

			ReplacedFormulae.AddRange(FindFormulaArrayCells("micro"));
			ReplacedFormulae.AddRange(FindFormulaArrayCells("bullet"));

			foreach (FormulaArrayCell oFormulaArray in ReplacedFormulae)
			{
				oFormulaArray.SetToArray();
			}

			return ReplacedFormulae;
		}

		/// <summary>
		/// Searches each sheet of the copy and returns the matching cells in search order.
		/// </summary>
		private List<Microsoft.Office.Interop.Excel.Range> FindFormulaCells(string searchFor)
		{
			List<Microsoft.Office.Interop.Excel.Range> outputList = new List<Microsoft.Office.Interop.Excel.Range>();

			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				FindFormulaCellsOnSheet(searchFor, ws, outputList);
			}

			return outputList;
		}

		private void FindFormulaCellsOnSheet(string searchFor, Microsoft.Office.Interop.Excel.Worksheet ws, List<Microsoft.Office.Interop.Excel.Range> outputList)
		{
			if (outputList == null)
			{
				outputList = new List<Microsoft.Office.Interop.Excel.Range>();
			}
			Microsoft.Office.Interop.Excel.Range rng;
			// Find looks in formulas for part-matches, ignoring case, row by row; searching starts
			// after A1, so a match in A1 is met last.
			rng = ws.Cells.Find(searchFor, ws.Cells[1, 1], Microsoft.Office.Interop.Excel.XlFindLookIn.xlFormulas, Microsoft.Office.Interop.Excel.XlLookAt.xlPart, Microsoft.Office.Interop.Excel.XlSearchOrder.xlByRows, Microsoft.Office.Interop.Excel.XlSearchDirection.xlNext, false, Missing.Value, Missing.Value);
			if (rng != null)
			{
				Microsoft.Office.Interop.Excel.Range origCell = rng;
				// Find wraps round, so the loop ends when it comes back to the first match or
				// finds nothing. Example: matches at B2 and C5 give B2, then C5, then B2 again,
				// which stops the loop with two cells.
				do
				{
					outputList.Add(rng);

					rng = ws.Cells.Find(searchFor, rng, Microsoft.Office.Interop.Excel.XlFindLookIn.xlFormulas, Microsoft.Office.Interop.Excel.XlLookAt.xlPart, Microsoft.Office.Interop.Excel.XlSearchOrder.xlByRows, Microsoft.Office.Interop.Excel.XlSearchDirection.xlNext, false, Missing.Value, Missing.Value);
				} while (FoundNextCell(rng, origCell));
			}
		}

		private List<FormulaArrayCell> FindFormulaArrayCells(string searchFor)
		{
			List<FormulaArrayCell> outputList;

			List<Microsoft.Office.Interop.Excel.Range> foundCellArray = FindFormulaCells(searchFor);
			List<FormulaArrayCell> tempList = new List<FormulaArrayCell>();
			{
				long loopTo = foundCellArray.Count - 1;
				for (long i = 0; i <= loopTo; i++)
				{
					Microsoft.Office.Interop.Excel.Range cell = foundCellArray[(int)i];
					string tmpText;
					// Cells without a formula get empty text and so never qualify.
					if (Convert.ToBoolean(cell.HasFormula))
					{
						tmpText = Convert.ToString(cell.Formula);
					}
					else
					{
						tmpText = "";
					}

					// Same as: If cell.HasArray = False AndAlso InStr(1, tmpText, "{", CompareMethod.Binary) > 0 Then
					if (!Convert.ToBoolean(cell.HasArray) && Strings.InStr(1, tmpText, "{", CompareMethod.Binary) > 0)
					{
						FormulaArrayCell formulaArray = new FormulaArrayCell();
						formulaArray.Cell = cell;
						tempList.Add(formulaArray);
					}
				}
			}
			outputList = tempList;

			return outputList;
		}

		/// <summary>
		/// True only when a cell was found and its address differs from the first match's, compared
		/// ordinally as absolute A1 text.
		/// </summary>
		private bool FoundNextCell(Microsoft.Office.Interop.Excel.Range oCell, Microsoft.Office.Interop.Excel.Range oOrigCell)
		{
			if (oCell == null || oOrigCell == null)
			{
				return false;
			}
			else if (String.CompareOrdinal(oCell.get_Address(), oOrigCell.get_Address()) == 0)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		private void UndoFormulaArrays(List<FormulaArrayCell> ReplacedFormulae)
		{
			foreach (FormulaArrayCell oValue in ReplacedFormulae)
			{
				oValue.SetToNormal();
			}
		}

		/// <summary>
		/// Reuses an extensions element already under the root or creates one, then adds an
		/// extension element per entry with the guid as text and a deep copy of that document's
		/// root element; ImportNode is needed because the node belongs to another XmlDocument.
		/// </summary>
		private void AddCustomerExtensions(Dictionary<Guid, XmlDocument> publishExtensions, XmlDocument doc, XmlElement RootNode)
		{
			XmlElement extensionsContainer;
			if (publishExtensions != null && publishExtensions.Count != 0)
			{
				extensionsContainer = (XmlElement)RootNode.SelectSingleNode("./extensions");
				if (extensionsContainer == null)
				{
					extensionsContainer = doc.CreateElement("extensions");
					RootNode.AppendChild(extensionsContainer);
				}

				foreach (KeyValuePair<Guid, XmlDocument> extension in publishExtensions)
				{
					XmlElement extNode = doc.CreateElement("extension");
					extNode.SetAttribute("guid", extension.Key.ToString());
					extensionsContainer.AppendChild(extNode);

					XmlElement extData = (XmlElement)doc.ImportNode(extension.Value.DocumentElement, true);
					extNode.AppendChild(extData);
				}

			}
		}

		/// <summary>
		/// Adds the viewport's range to the list of the sheet holding the picture, and records the
		/// sheet the range itself is on when that sheet is not visible, -1 being Excel's visible
		/// value. Duplicates are kept out of the sheet list only.
		/// </summary>
		private void AddViewportRange(ref Microsoft.Office.Interop.Excel.Range rng, ref Microsoft.Office.Interop.Excel.Worksheet ws,
			ref Dictionary<string, List<TalmeVio.Excel.Model.Range>> viewportRanges, ref List<string> hiddenSheets)
		{
			if (!viewportRanges.ContainsKey(ws.Name))
			{
				viewportRanges.Add(ws.Name, new List<TalmeVio.Excel.Model.Range>());
			}
			viewportRanges[ws.Name].Add(TalmeVio.Excel.Model.Range.CreateRange(Wb, rng));

			if ((int)rng.Worksheet.Visible != -1)
			{
				if (!hiddenSheets.Contains((string)rng.Worksheet.Name))
				{
					hiddenSheets.Add(rng.Worksheet.Name);
				}
			}
		}

		/// <summary>
		/// Adds to the same list the sheets of valid repeat ranges whose sheet is not marked
		/// Visible, skipping names already there.
		/// </summary>
		private void FindRepeaters(List<string> hiddenSheets)
		{
			foreach (TalmeVio.Model.Worksheet sheet in Wb.Worksheets)
			{
				foreach (TalmeVio.Model.Repeater rep in sheet.Repeaters)
				{
					if ((rep.RepeatRange != null) && rep.RepeatRange.IsValid && (rep.RepeatRange.Worksheet.Visible != TalmeVio.Model.Worksheet.Visibility.Visible)
							&& !hiddenSheets.Contains(rep.RepeatRange.Worksheet.Name))
					{
						hiddenSheets.Add(rep.RepeatRange.Worksheet.Name);
					}
				}
			}
		}

		/// <summary>
		/// Treats a picture as a viewport when one of three ways yields a non-empty formula: its
		/// drawing object's Formula, a selection test after activating the shape's sheet, or the
		/// sheet's Pictures entry of the same name. Each is tried only when the previous one
		/// failed, and any error counts as a failure. The second way changes the active sheet and
		/// selection in Excel.
		/// </summary>
		private bool IsShapeViewport(Microsoft.Office.Interop.Excel.Shape s, ref string Formula)
		{
			bool res = false;
			Formula = "";
			try
			{
				// Works in all but the activation sheet. Doesnt work on hidden sheets (which is sort of good)
				bool bWorked = false;
				try
				{
					Formula = Convert.ToString(((dynamic)s.DrawingObject).Formula);
					bWorked = true;
				}
				catch (Exception ex)
				{
				}

				// This works for active sheet style shapes and shapes designed for viewports.
				if (!bWorked)
				{
					try
					{
						((dynamic)s.Parent).Activate();
						s.Select(Missing.Value);
						if (Strings.StrComp(Information.TypeName(App.Selection), "Picture", CompareMethod.Binary) == 0)
						{
							Formula = Convert.ToString(((dynamic)App.Selection).Formula);
							bWorked = true;
						}
					}
					catch (Exception ex)
					{
					}
				}

				// This is a fast-ish alternative for picture styled shapes, which is our primary non-active sheet style shape.
				// Remove this bit to view what the slowdown is... it disables the last of the middle method and is quite slow.
				if (!bWorked)
				{
					try
					{
						dynamic parentSheet = s.Parent;
						parentSheet.Pictures(s.Name);
						Formula = Convert.ToString(parentSheet.Pictures(s.Name).Formula);
						bWorked = true;
					}
					catch (Exception ex)
					{
						// Was just a check, doesnt matter.
					}
				}

				// Trailing spaces are trimmed; an empty formula means the picture is an ordinary
				// image.
				if (Strings.Len(Formula) > 0)
				{
					Formula = Strings.RTrim(Formula);
					res = true;
				}

			}
			catch (Exception ex)
			{

			}
			return res;
		}

		/// <summary>
		/// Appends the text box node built by XmlCommon to the sheet's textboxes list, created on
		/// first use; nothing happens without a sheet node.
		/// </summary>
		private void AddTextBox(Microsoft.Office.Interop.Excel.Shape s, System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, System.Xml.XmlElement sheetNode)
		{
			if (sheetNode != null)
			{
				XmlElement textBoxes = (XmlElement)sheetNode.SelectSingleNode("./textboxes");
				if (textBoxes == null)
				{
					textBoxes = doc.CreateElement("textboxes");
					sheetNode.AppendChild(textBoxes);
				}

				XmlElement newShape = XmlCommon.CreateTextBoxShape(s, doc);
				textBoxes.AppendChild(newShape);
			}
		}

		/// <summary>
		/// Builds a model record of a group with its own rectangle plus the name, alternative text,
		/// type and rectangle of each member; AddShapes serialises it to XML.
		/// </summary>
		private TalmeVio.Model.Shapes.GroupedShape AddShapeGroup(Microsoft.Office.Interop.Excel.Shape s)
		{
			TalmeVio.Model.Shapes.GroupedShape grp = new TalmeVio.Model.Shapes.GroupedShape();
			grp.Name = s.Name;
			grp.AlternativeText = s.AlternativeText;
			CopyRectangle(s, grp);

			foreach(Microsoft.Office.Interop.Excel.Shape item in s.GroupItems)
			{
				TalmeVio.Model.Shapes.GroupedShape.GroupShapeItem grpshape = new TalmeVio.Model.Shapes.GroupedShape.GroupShapeItem();
				grpshape.Name = item.Name;
				grpshape.AlternativeText = item.AlternativeText;
				grpshape.Type = item.Type;
				CopyRectangle(item, grpshape);
				grp.GroupedItems.Add(grpshape);
			}

			return grp;
		}

		private void CopyRectangle(Microsoft.Office.Interop.Excel.Shape src, TalmeVio.Model.Shapes.IShape dest)
		{
			dest.Left = src.Left;
			dest.Top = src.Top;
			dest.Width = src.Width;
			dest.Height = src.Height;
		}

		/// <summary>
		/// Writes an auto shape with its type number, position, size, z-order and rotation, its
		/// adjustment values in order, and a border and fill record.
		/// </summary>
		private void AddAutoShape(Microsoft.Office.Interop.Excel.Shape s, System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, System.Xml.XmlElement sheetNode)
		{
			if (sheetNode != null)
			{
				XmlElement shapes = (XmlElement)sheetNode.SelectSingleNode("./shapes");
				if (shapes == null)
				{
					shapes = doc.CreateElement("shapes");
					sheetNode.AppendChild(shapes);
				}

				XmlElement curShape = doc.CreateElement("shape");
				curShape.SetAttribute("type", ((int)(s.AutoShapeType)).ToString());
				curShape.SetAttribute("left", XmlCommon.SingleToString(s.Left));
				curShape.SetAttribute("top", XmlCommon.SingleToString(s.Top));
				curShape.SetAttribute("width", XmlCommon.SingleToString(s.Width));
				curShape.SetAttribute("height", XmlCommon.SingleToString(s.Height));
				curShape.SetAttribute("zindex", XmlCommon.IntegerToString(s.ZOrderPosition));
				curShape.SetAttribute("rotation", XmlCommon.SingleToString(s.Rotation));

				// special bits of the shape
				if (s.Adjustments.Count > 0)
				{
					XmlElement adjs = doc.CreateElement("adjustments");
					int count = s.Adjustments.Count;
					// Adjustments are indexed from 1, so the loop runs from 1 to Count inclusive.
					for (int i = 1; i <= count; i++)
					{
						XmlElement adjust = doc.CreateElement("adjustment");
						adjust.InnerText = XmlCommon.SingleToString(s.Adjustments[i]);
						adjs.AppendChild(adjust);
					}
					curShape.AppendChild(adjs);
				}

				// For rectangles the drawing object's border and interior fill this format; other
				// types append it with nothing set.
				TalmeVio.Model.CellFormat borderAndFill = new TalmeVio.Model.CellFormat();

				// add colours, logicals and linestyles.
				switch (s.AutoShapeType)
				{
					case Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle:
						XmlCommon.addBorder((Microsoft.Office.Interop.Excel.Border)((dynamic)s.DrawingObject).Border, borderAndFill);
						XmlCommon.addInterior((Microsoft.Office.Interop.Excel.Interior)((dynamic)s.DrawingObject).Interior, borderAndFill);
						break;
				}

				System.Xml.XmlDocument borderAndFillXl = new System.Xml.XmlDocument();
				// The format's XML is parsed in a separate document and imported, since nodes
				// cannot be appended across documents.
				borderAndFillXl.LoadXml(borderAndFill.Xml);
				XmlElement borderAndFillXml = (XmlElement)doc.ImportNode(borderAndFillXl.DocumentElement, true);
				curShape.AppendChild(borderAndFillXml);
				XmlCommon.AddShapeCommonAttributes(doc, curShape, s);
				shapes.AppendChild(curShape);
			}
		}

		/// <summary>
		/// Drops camera-type viewport nodes from the sheet's XML whose guid is no longer among the
		/// model sheet's viewports; other viewport types stay. The loop runs backwards because
		/// removing a child shifts later indexes.
		/// </summary>
		private void RemoveCameraViewports(System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, System.Xml.XmlElement sheetNode)
		{
			// get the main sheet and match if the shape is still available
			TalmeVio.Excel.Model.Worksheet mainsheet = (TalmeVio.Excel.Model.Worksheet)((TalmeVio.Model.WorksheetCollection)Wb.Worksheets)[ws.Name];
			// get the exported worksheet and search for the all the camera viewports
			if (sheetNode != null)
			{
				XmlElement viewports = (XmlElement)sheetNode.SelectSingleNode("./viewports");
				if (viewports != null)
				{
					// delete camera style viewports from other users, since they stink.
					for (int c = viewports.ChildNodes.Count - 1; c >= 0; c--)
					{
						XmlElement viewport = (XmlElement)viewports.ChildNodes[c];
						Guid guid = new Guid(viewport.GetAttribute("guid"));
						if (int.Parse(viewport.GetAttribute("type")) == (int)TalmeVio.Model.Viewport.Types.Camera)
						{
							if (mainsheet.Viewports[guid] == null)
							{
								viewports.RemoveChild(viewport);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Only plain pictures are tested for being viewports; linked pictures always go through
		/// the image path.
		/// </summary>
		private void AddPicture(Microsoft.Office.Interop.Excel.Shape s, Imaging imager, 
			System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, System.Xml.XmlElement sheetNode, List<Image> images)
		{
			string formula = null;

			// is it a viewport
			if ((s.Type == Microsoft.Office.Core.MsoShapeType.msoPicture) && (IsShapeViewport(s, ref formula)))
			{
				AddViewportNode(s, formula, doc, sheetNode, ws);
				return;
			}

			// Will always save to a .png file
			System.Drawing.Imaging.ImageFormat ImageType = System.Drawing.Imaging.ImageFormat.Png;

			// attempt to save the image
			string FileName = System.Guid.NewGuid().ToString() + "." + ImageType.ToString();

			XmlElement item;


			// Filled only by PublishImage; on the embedded path it stays 0 by 0.
			Size size = new Size();

			// With the embedded-images permission the image record carries just the shape name;
			// otherwise the picture is captured through the clipboard.
			if (Wb.Permissions.IsAllowed[TalmeVio.Model.BookPermissions.UseEmbeddedImages] == TalmeVio.Model.PermissionAllowed.Allowed)
			{
				PublishEmbeddedImage(ws, s, images);
			}
			else
			{
				PublishImage(ws, s, imager, ref FileName, ImageType, images, ref size);
			}

			item = AddImageNode(s, doc, sheetNode, ws, FileName, size);

			// Let's try and add hyperlinks
			XmlCommon.AddHyperlink(s, item, doc);
		}

		/// <summary>
		/// Captures a picture as PNG through the clipboard and adds it to images when the imager
		/// saved a file. The first attempt copies the selected shape; if the imager neither saved
		/// nor pasted, a bitmap CopyPicture is tried up to two more times. The target size turns
		/// points into pixels at the screen's DPI: at 96 DPI the factor is 96/72, about 1.333, so a
		/// 150-point-wide shape is asked for at 200 pixels.
		/// </summary>
		private void PublishImage(Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Shape pic, Imaging imager, 
			ref string FileName, System.Drawing.Imaging.ImageFormat ImageType, List<Image> images, ref Size imageSize)
		{
			string tempFilePath;
			byte[] bytes;
			
			bool saved = false;
			bool pasted = false;

			// when quoting, use 72 dpi instead of 96
			double dpiAdjustment = ScreenMeasuring.Dpi / 72.0;

			// build temp file path
			tempFilePath = System.IO.Path.GetTempPath() + FileName;

			Random random = new Random();

			// stop any formula calculation errors when resizing
			string origName = pic.Name;
			// A disabled picture link is set up to display first, so the copy shows the picture.
			TalmeVio.Model.PictureLink link = Wb.FindPictureLink(origName);
			if ((link != null) && (link.Enabled == false))
			{
				// make sure the picture displays
				TalmeVio.Excel.Controller.PictureLinkController.SetupShape(true, pic);
			}

			// since this shape may be formatted to pictures, it may fail quite often. Needs a shape copy.
			pic.Name = "publishing" + random.Next(10000);
			// The shape carries a temporary name during the capture and gets its own name back at
			// the end.
			try
			{
				using (pic.SelectTemporarily())
				{
					// Copy mode and clipboard are cleared before each copy so no earlier content
					// is read back.
					App.CutCopyMode = (XlCutCopyMode)0;
					Clipboard.Clear();
					((dynamic)App.Selection).Copy();
					// first mehtod should work all the time.
					saved = imager.SaveImageFromClipboard(tempFilePath, ref FileName, ImageFormat.Png, (int)Math.Round(pic.Width * dpiAdjustment), (int)Math.Round(pic.Height * dpiAdjustment), ref pasted, ref imageSize);
				}
			}
			catch (Exception ex)
			{
			}

			if ((saved == false) && (pasted == false))
			{
				App.CutCopyMode = (XlCutCopyMode)0;
				Clipboard.Clear();
				pic.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlBitmap);
				saved = imager.SaveImageFromClipboard(tempFilePath, ref FileName, ImageFormat.Png, (int)Math.Round(pic.Width * dpiAdjustment), (int)Math.Round(pic.Height * dpiAdjustment), ref pasted, ref imageSize);


				// the method does fail occasionally. Ugh!
				if ((saved == false) && (pasted == false))
				{
					App.CutCopyMode = (XlCutCopyMode)0;
					Clipboard.Clear();
					pic.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlBitmap);
					saved = imager.SaveImageFromClipboard(tempFilePath, ref FileName, ImageFormat.Png, (int)Math.Round(pic.Width * dpiAdjustment), (int)Math.Round(pic.Height * dpiAdjustment), ref pasted, ref imageSize);
				}
			}


			// cleanup memory
			Clipboard.Clear();

			// A file is read only when it was saved and not pasted; its bytes become the image and
			// the temp file is deleted.
			if ((saved == true) && (pasted == false))
			{
				// read the file
				bytes = System.IO.File.ReadAllBytes(tempFilePath);
				// However, corner images do have a gamma error.
				if (!string.IsNullOrEmpty(origName) && origName.StartsWith("@XL3CORNER"))
				{
					// Pictures whose original name starts with @XL3CORNER have gamma information
					// removed from the bytes.
					bytes = DrawingExtensions.RemoveGamma(bytes);
				}
				// delete the file
				System.IO.File.Delete(tempFilePath);

				Image i = new Image();
				i.Name = FileName;
				i.Bitmap = bytes;
				images.Add(i);
			}
			// reset the name
			pic.Name = origName;
		}

		/// <summary>
		/// Records the picture by its shape name only; no bitmap is captured.
		/// </summary>
		private void PublishEmbeddedImage(Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Shape pic, List<Image> images)
		{
			Image i = new Image();
			i.Name = pic.Name;
			images.Add(i);
			
		}

		/// <summary>
		/// Writes a viewport element under the sheet's viewports list with the formula as its range
		/// and the shape's position, size, z-order and placement, plus print flag, border and back
		/// colour when they can be read.
		/// </summary>
		private void AddViewportNode(Microsoft.Office.Interop.Excel.Shape s, string ViewportFormula, System.Xml.XmlDocument doc, System.Xml.XmlElement sheetNode, Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			if (sheetNode != null)
			{
				XmlElement viewports = (XmlElement) sheetNode.SelectSingleNode("./viewports");

				if (viewports == null)
				{
					viewports = doc.CreateElement("viewports");
					sheetNode.AppendChild(viewports);
				}

				XmlElement viewport = doc.CreateElement("viewport");
				viewport.SetAttribute("name", s.Name);
				XmlElement newNode = doc.CreateElement("range");
				newNode.InnerText = ViewportFormula;
				viewport.AppendChild(newNode);
				newNode = doc.CreateElement("left");
				newNode.InnerText = XmlCommon.SingleToString(s.Left);
				viewport.AppendChild(newNode);
				newNode = doc.CreateElement("top");
				newNode.InnerText = XmlCommon.SingleToString(s.Top);
				viewport.AppendChild(newNode);
				newNode = doc.CreateElement("height");
				newNode.InnerText = XmlCommon.SingleToString(s.Height);
				viewport.AppendChild(newNode);
				newNode = doc.CreateElement("width");
				newNode.InnerText = XmlCommon.SingleToString(s.Width);
				viewport.AppendChild(newNode);
				newNode = doc.CreateElement("zindex");
				newNode.InnerText = XmlCommon.LongToString(s.ZOrderPosition);
				viewport.AppendChild(newNode);
				newNode = doc.CreateElement("placement");
				newNode.InnerText = XmlCommon.LongToString((int)s.Placement);
				viewport.AppendChild(newNode);

				// More advanced settings for other styled shapes. Slightly Slower.
				try
				{
					// Some drawing objects have no PrintObject; then the print element is not
					// appended.
					newNode = doc.CreateElement("print");
					newNode.InnerText = Convert.ToString(XmlCommon.BooleanToString(((dynamic)s.DrawingObject).PrintObject));
					viewport.AppendChild(newNode);
				}
				catch (Exception ex)
				{ }


				XmlCommon.AddShapeCommonAttributes(doc, viewport, s);

				Microsoft.Office.Interop.Excel.Picture p = s.DrawingObject as Microsoft.Office.Interop.Excel.Picture;
				if (p != null)
				{

					Microsoft.Office.Interop.Excel.Border border = p.Border;
					// An automatic colour index is written as black; otherwise the OLE colour is
					// converted, and the colour is stored as HTML text.
					Color bcol = Convert.ToInt32(border.ColorIndex) == (int)Microsoft.Office.Interop.Excel.Constants.xlColorIndexAutomatic ? Color.Black : TalmeVio.Model.CellFormat.FromOle(Convert.ToInt32(border.Color));
					viewport.SetAttribute("bordercolor", ColorTranslator.ToHtml(bcol));

					viewport.SetAttribute("borderwidth", XmlCommon.ConvertLineWeightToPx(Convert.ToInt32(border.Weight)).ToString());
					viewport.SetAttribute("borderstyle", System.Convert.ToInt32(XmlCommon.ConvertLineStyle(Convert.ToInt32(border.LineStyle))).ToString());

				}
				
				// Background colour - doesnt handle picture land as .ForeColor fails.
				if ((int)s.Fill.Visible == -1 || s.Fill.Visible == Microsoft.Office.Core.MsoTriState.msoCTrue)
				{
					// Back colour is added only for a visible fill, given as either -1 or
					// msoCTrue.
					newNode = doc.CreateElement("backcolor");
					newNode.InnerText = XmlCommon.toRGB(s.Fill.ForeColor.RGB);
					viewport.AppendChild(newNode);
				}

				viewports.AppendChild(viewport);
			}
		}

		/// <summary>
		/// For lines and rectangles whose width or height is under 2 points, rebuilds that side
		/// from the captured image's proportions, swapping image sides at 90 or 270 degrees.
		/// Example: width 0, height 50, image 4 by 100 pixels, no rotation: the ratio is 100/50 = 2
		/// and the new width 4/2 = 2 points. Other shapes keep their size.
		/// </summary>
		private System.Drawing.SizeF CalculateShapeImageSize(Microsoft.Office.Interop.Excel.Shape s, System.Drawing.Size imageSize)
		{
			float newWidth = s.Width;
			float newHeight = s.Height;

			if (AdjustShapeWidthAndHeight(s) == true)
			{
				if (newWidth < 2f)
				{
					// we have a problem with the width - zero
					// it happens with images that only have lines... used to find this easier, rely on an approximate size conversion
					float ratio = ((s.Rotation == 90f | s.Rotation == 270f) ? imageSize.Width : imageSize.Height) / s.Height;
					newWidth = ((s.Rotation == 90f | s.Rotation == 270f) ? imageSize.Height : imageSize.Width) / ratio;
				}
				else if (newHeight < 2f)
				{
					// we have a problem with the width - zero
					// it happens with images that only have lines... used to find this easier, rely on an approximate size conversion
					float ratio = ((s.Rotation == 90f | s.Rotation == 270f) ? imageSize.Height : imageSize.Width) / s.Width;
					newHeight = ((s.Rotation == 90f | s.Rotation == 270f) ? imageSize.Width : imageSize.Height) / ratio;
				}
			}
			return new System.Drawing.SizeF(newWidth, newHeight);
		}

		/// <summary>
		/// Decides by the drawing object's type name, Line or Rectangle, whether the size fix
		/// applies.
		/// </summary>
		private bool AdjustShapeWidthAndHeight(Microsoft.Office.Interop.Excel.Shape s)
		{
			if (Strings.StrComp(Information.TypeName(s.DrawingObject), typeof(Microsoft.Office.Interop.Excel.Line).Name, CompareMethod.Binary) == 0
				|| Strings.StrComp(Information.TypeName(s.DrawingObject), typeof(Microsoft.Office.Interop.Excel.Rectangle).Name, CompareMethod.Binary) == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}


		/// <summary>
		/// Key for combo boxes in the control map: sheet name, !, object name, _ and the per-sheet
		/// index, e.g. Sheet1!ComboBox1_0.
		/// </summary>
		internal static string GetComboDictionaryKey(Microsoft.Office.Interop.Excel.OLEObject oOleObject, int ComboIndex)
		{
			string strComboKey = Convert.ToString(((dynamic)oOleObject.Parent).Name) + "!" + oOleObject.Name + "_" + ComboIndex.ToString();
			return strComboKey;
		}

		/// <summary>
		/// Same key form for form drop-downs; drop-downs and combo boxes keep separate per-sheet
		/// counters, so both can end in _0.
		/// </summary>
		internal static string GetDropDownDictionaryKey(Microsoft.Office.Interop.Excel.DropDown dd, int ComboIndex)
		{
			string key = Convert.ToString(((dynamic)dd.Parent).Name) + "!" + dd.Name + "_" + ComboIndex.ToString();
			return key;
		}

		/// <summary>
		/// For sheets of the original book set to use a different first page, records the six
		/// first-page header and footer texts on the sheet's pagesetup element, creating it when
		/// absent. Each sheet must be a key in the sheet dictionary.
		/// </summary>
		private void AddFirstPageHeaders(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet oSheet in OriginalWorkbook.Worksheets)
			{
				// get the XML for this sheet
				XmlElement item = dictSheetNameToElement[oSheet.Name];

				// add differetn first page header
				if (oSheet.PageSetup.DifferentFirstPageHeaderFooter)
				{
					XmlElement pageSetup = (XmlElement)item.SelectSingleNode("./pagesetup");
					if (pageSetup == null)
					{
						pageSetup = doc.CreateElement("pagesetup");
						item.AppendChild(pageSetup);
					}

					pageSetup.SetAttribute("firstpagedifferent", "True");
					pageSetup.SetAttribute("firstleftfooter", oSheet.PageSetup.FirstPage.LeftFooter.Text);
					pageSetup.SetAttribute("firstleftheader", oSheet.PageSetup.FirstPage.LeftHeader.Text);
					pageSetup.SetAttribute("firstcenterfooter", oSheet.PageSetup.FirstPage.CenterFooter.Text);
					pageSetup.SetAttribute("firstcenterheader", oSheet.PageSetup.FirstPage.CenterHeader.Text);
					pageSetup.SetAttribute("firstrightfooter", oSheet.PageSetup.FirstPage.RightFooter.Text);
					pageSetup.SetAttribute("firstrightheader", oSheet.PageSetup.FirstPage.RightHeader.Text);
				}
			}
		}

		/// <summary>
		/// True only when the value's type name is Boolean and it converts to true.
		/// </summary>
		private bool VariantToBool(object v)
		{
			bool result = String.Compare(Strings.LCase(Information.TypeName(v)), "boolean", false) == 0 & Convert.ToBoolean(v);
			return result;
		}

		/// <summary>
		/// Builds a combobox element with the guid attribute and the common control elements, then
		/// linkedcell, listfillrange, listindex and outputtype in that order. Empty link and list
		/// ranges still produce empty elements; non-empty ones are rewritten by XmlCommon using the
		/// temp and published file names and this sheet's name.
		/// </summary>
		private XmlElement CreateDropDownNode(System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, string Guid, string name,
		double height, double width,
		double top, double left,
		long zindex, string topleftcell, string althtml,
		string linkedcell, string listfillrange,
		bool visible, bool enabled, long backcolour, long forecolour, string font, double fontsize, bool bold,
		bool italic, bool underline,
		long listindex, string outputtype,
		Microsoft.Office.Interop.Excel.XlPlacement placement,
		Microsoft.Office.Interop.Excel.Range tl, Microsoft.Office.Interop.Excel.Range br)
		{
			System.Xml.XmlElement combo = doc.CreateElement("combobox");
			combo.SetAttribute("guid", Guid);
			AddControlCommonAttributes(doc, combo, name, height, width, top, left, zindex, topleftcell, althtml,
				visible, enabled, backcolour, forecolour, font, fontsize, bold, italic, underline, placement, tl, br);

			System.Xml.XmlElement linkedItem = doc.CreateElement("linkedcell");
			if (Strings.Len(linkedcell) > 0)
			{
				linkedItem.InnerText = XmlCommon.FixFormulaBookNameWithSheetName(linkedcell, m_TempFileName, m_PublishFileName, ws.Name);
			}
			combo.AppendChild(linkedItem);
			linkedItem = doc.CreateElement("listfillrange");
			if (Strings.Len(listfillrange) > 0)
			{
				linkedItem.InnerText = XmlCommon.FixFormulaBookNameWithSheetName(listfillrange, m_TempFileName, m_PublishFileName, ws.Name);
			}
			combo.AppendChild(linkedItem);
			linkedItem = doc.CreateElement("listindex");
			linkedItem.InnerText = listindex.ToString();
			combo.AppendChild(linkedItem);
			linkedItem = doc.CreateElement("outputtype");
			linkedItem.InnerText = outputtype;
			combo.AppendChild(linkedItem);

			return combo;
		}

		/// <summary>
		/// Builds a checkbox element: the common control elements, then text, checked and
		/// linkedcell, with the linked cell rewritten as for drop-downs.
		/// </summary>
		private XmlElement CreateCheckboxNode(System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, string name, string Text,
		double height, double width,
		double top, double left,
		long zindex, string topleftcell, string althtml,
		string linkedcell, bool @checked,
		bool visible, bool enabled, long backcolour, long forecolour, string font, double fontsize, bool bold,
		bool italic, bool underline,
		Microsoft.Office.Interop.Excel.XlPlacement placement,
		Microsoft.Office.Interop.Excel.Range tl, Microsoft.Office.Interop.Excel.Range br)
		{
			System.Xml.XmlElement check = doc.CreateElement("checkbox");
			AddControlCommonAttributes(doc, check, name, height, width, top, left, zindex, topleftcell, althtml,
				visible, enabled, backcolour, forecolour, font, fontsize, bold, italic, underline, placement, tl, br);

			System.Xml.XmlElement ex = doc.CreateElement("text");
			ex.InnerText = Text;
			check.AppendChild(ex);

			ex = doc.CreateElement("checked");
			ex.InnerText = XmlCommon.BooleanToString(@checked);
			check.AppendChild(ex);

			ex = doc.CreateElement("linkedcell");
			if (Strings.Len(linkedcell) > 0)
			{
				ex.InnerText = XmlCommon.FixFormulaBookNameWithSheetName(linkedcell, m_TempFileName, m_PublishFileName, ws.Name);
			}
			check.AppendChild(ex);

			return check;
		}

		/// <summary>
		/// Builds a radiobutton element: the common control elements, then text, groupname,
		/// checked, linkedcell and outputtype, with the linked cell rewritten as for drop-downs.
		/// </summary>
		private XmlElement CreateRadioButtonNode(System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, string name,
		string groupName, string outputtype, string Text,
		double height, double width,
		double top, double left,
		long zindex, string topleftcell, string althtml,
		string linkedcell, bool @checked,
		bool visible, bool enabled, long backcolour, long forecolour, string font, double fontsize, bool bold,
		bool italic, bool underline,
		Microsoft.Office.Interop.Excel.XlPlacement placement,
		Microsoft.Office.Interop.Excel.Range tl, Microsoft.Office.Interop.Excel.Range br)
		{
			System.Xml.XmlElement radioButton = doc.CreateElement("radiobutton");
			AddControlCommonAttributes(doc, radioButton, name, height, width, top, left, zindex, topleftcell, althtml,
				visible, enabled, backcolour, forecolour, font, fontsize, bold, italic, underline, placement, tl, br);

			System.Xml.XmlElement ex = doc.CreateElement("text");
			ex.InnerText = Text;
			radioButton.AppendChild(ex);

			ex = doc.CreateElement("groupname");
			ex.InnerText = groupName;
			radioButton.AppendChild(ex);

			ex = doc.CreateElement("checked");
			ex.InnerText = XmlCommon.BooleanToString(@checked);
			radioButton.AppendChild(ex);

			ex = doc.CreateElement("linkedcell");
			if (Strings.Len(linkedcell) > 0)
			{
				ex.InnerText = XmlCommon.FixFormulaBookNameWithSheetName(linkedcell, m_TempFileName, m_PublishFileName, ws.Name);
			}
			radioButton.AppendChild(ex);

			ex = doc.CreateElement("outputtype");
			ex.InnerText = outputtype;
			radioButton.AppendChild(ex);

			return radioButton;
		}

		/// <summary>
		/// Builds a button element from the common control elements and its caption text; being
		/// static, it uses no state of the generator.
		/// </summary>
		internal static System.Xml.XmlElement CreateButtonNode(System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, string name, string 
			Text,
		double height, double width,
		double top, double left,
		long zindex, string topleftcell, string althtml,
		bool visible, bool enabled, long backcolour, long forecolour, string font, double fontsize, bool bold,
		bool italic, bool underline,
		Microsoft.Office.Interop.Excel.XlPlacement placement,
		Microsoft.Office.Interop.Excel.Range tl, Microsoft.Office.Interop.Excel.Range br)
		{
			System.Xml.XmlElement button = doc.CreateElement("button");
			AddControlCommonAttributes(doc, button, name, height, width, top, left, zindex, topleftcell, althtml,
				visible, enabled, backcolour, forecolour, font, fontsize, bold, italic, underline, placement, tl, br);

			System.Xml.XmlElement buttonText = doc.CreateElement("text");
			buttonText.InnerText = Text;
			button.AppendChild(buttonText);

			return button;
		}

		/// <summary>
		/// Writes the elements every control shares. Visible and enabled become 1 or 0, colours go
		/// through OleColorToLong, and bold, italic and underline elements appear only when set, so
		/// an absent element means off.
		/// </summary>
		private static void AddControlCommonAttributes(System.Xml.XmlDocument doc, System.Xml.XmlElement objectElement, string name, double height, double width,
		double top, double left,
		long zindex, string topleftcell, string althtml,
		bool visible, bool enabled, long backcolour, long forecolour, string font, double fontsize, bool bold,
		bool italic, bool underline, Microsoft.Office.Interop.Excel.XlPlacement placement,
		Microsoft.Office.Interop.Excel.Range tl, Microsoft.Office.Interop.Excel.Range br)
		{

			XmlCommon.AddShapeCommonAttributes(doc, objectElement, tl, br);

			System.Xml.XmlElement oParent = doc.CreateElement("name");
			oParent.InnerText = name;
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("height");
			oParent.InnerText = XmlCommon.DoubleToString(height);
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("width");
			oParent.InnerText = XmlCommon.DoubleToString(width);
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("top");
			oParent.InnerText = XmlCommon.DoubleToString(top);
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("left");
			oParent.InnerText = XmlCommon.DoubleToString(left);
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("zindex");
			oParent.InnerText = XmlCommon.LongToString(zindex);
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("topleftcell");
			oParent.InnerText = topleftcell;
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("althtml");
			oParent.InnerText = althtml;
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("visible");
			oParent.InnerText = Convert.ToString(Interaction.IIf(visible, "1", "0"));
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("enabled");
			oParent.InnerText = Convert.ToString(Interaction.IIf(enabled, "1", "0"));
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("backcolor");
			oParent.InnerText = XmlCommon.LongToString(XmlCommon.OleColorToLong(backcolour));
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("forecolor");
			oParent.InnerText = XmlCommon.LongToString(XmlCommon.OleColorToLong(forecolour));
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("font");
			oParent.InnerText = font;
			objectElement.AppendChild(oParent);
			oParent = doc.CreateElement("fontsize");
			oParent.InnerText = XmlCommon.DoubleToString(fontsize);
			objectElement.AppendChild(oParent);

			if (bold)
			{
				oParent = doc.CreateElement("fontbold");
				oParent.InnerText = "1";
				objectElement.AppendChild(oParent);
			}
			if (italic)
			{
				oParent = doc.CreateElement("fontitalic");
				oParent.InnerText = "1";
				objectElement.AppendChild(oParent);
			}
			if (underline)
			{
				oParent = doc.CreateElement("fontunderline");
				oParent.InnerText = "1";
				objectElement.AppendChild(oParent);
			}

			oParent = doc.CreateElement("placement");
			oParent.InnerText = XmlCommon.LongToString((int)placement);
			objectElement.AppendChild(oParent);

		}

		/// <summary>
		/// Returns the one-based row holding the shape's top edge by summing row heights until they
		/// pass it. Example: rows 15 points high and a top of 40 give 15, 30, 45; 45 passes 40 at
		/// the third row, so 3.
		/// </summary>
		private string getRow(Microsoft.Office.Interop.Excel.Shape shape, Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			double totalHeight = shape.Top;
			double currentHeight = 0;
			long rowCount = 0;
			foreach (Microsoft.Office.Interop.Excel.Range rng in sheet.Rows)
			{
				rowCount = rowCount + 1;
				currentHeight = currentHeight + Convert.ToDouble(rng.Height);
				if (currentHeight > totalHeight)
					break;
			}
			return XmlCommon.LongToString(rowCount);
		}

		/// <summary>
		/// Same walk over column widths for the left edge: widths of 48 and a left of 100 give 48,
		/// 96, 144, so column 3.
		/// </summary>
		private string getColumn(Microsoft.Office.Interop.Excel.Shape shape, Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			double currentWidth = 0;
			long colCount = 0;

			foreach (Microsoft.Office.Interop.Excel.Range rng in sheet.Columns)
			{
				colCount = colCount + 1;
				currentWidth = currentWidth + Convert.ToDouble(rng.Width);
				if (currentWidth > shape.Left)
					break;
			}
			return XmlCommon.LongToString(colCount);
		}

		private void AddCustomProperties(System.Xml.XmlDocument doc)
		{

			// Do nothing. Download seems only appropriate as we dont use custom properties any more

		}

		/// <summary>
		/// For each sheet of the original book, writes a comments list with each comment's text at
		/// its zero-based row and column, e.g. a comment in C5 gets col 2 and row 4. SpecialCells
		/// raises an error when a sheet has no comments; that is treated as none, and no list is
		/// written.
		/// </summary>
		private void AddComments(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			XmlElement sheetNode;
			XmlElement comments;
			foreach (Microsoft.Office.Interop.Excel.Worksheet oSheet in OriginalWorkbook.Worksheets)
			{
				sheetNode = dictSheetNameToElement[oSheet.Name];

				Microsoft.Office.Interop.Excel.Range CommentedCells = null;
				try
				{
					CommentedCells = oSheet.Cells.SpecialCells(XlCellType.xlCellTypeComments);
				}
				catch (Exception ex)
				{
					CommentedCells = null;
				}

				if (CommentedCells != null && CommentedCells.Count > 0)
				{
					comments = doc.CreateElement("comments");
					sheetNode.AppendChild(comments);

					foreach (Microsoft.Office.Interop.Excel.Range cell in CommentedCells)
					{
						Microsoft.Office.Interop.Excel.Comment Comment = cell.Comment;
						if (Comment != null)
						{
							XmlElement commentNode = doc.CreateElement("comment");
							commentNode.SetAttribute("col", (cell.Column - 1).ToString(CultureInfo.InvariantCulture));
							commentNode.SetAttribute("row", (cell.Row - 1).ToString(CultureInfo.InvariantCulture));
							commentNode.InnerText = Comment.Text();
							comments.AppendChild(commentNode);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns an empty list when the model has no connection collection; otherwise one record
		/// per PowerPivot connection, built at once by ToList.
		/// </summary>
		private IEnumerable<PublishedPowerPivotConnection> GetPowerPivotConnections(string publishName, string workbookName)
		{
			if (Wb.Connections == null)
				return new List<PublishedPowerPivotConnection>();
			return Wb.Connections.Where(c => ConnectionIsPowerPivot(c)).Select(c => TransformPowerPivotConnectionToPublishedFile(c, publishName, workbookName)).ToList();
		}

		/// <summary>
		/// SharePoint-hosted Analysis Services connections are handled as PowerPivot too.
		/// </summary>
		private bool ConnectionIsPowerPivot(TalmeVio.Data.Connection connection)
		{
			return connection.Type == TalmeVio.Data.ConnectionType.PowerPivot || connection.Type == TalmeVio.Data.ConnectionType.AnalysisServicesSharepoint;
		}

		/// <summary>
		/// Converts a PowerPivot connection into a <see cref="PublishedFile"/>. This object
		/// can then be passed to a <see cref="PublishedFileReposit.CreatePublishedFile"/>
		/// </summary>
		/// <param name="con">PowerPivot connection to transform</param>
		/// <param name="publishName">Name of publish</param>
		/// <param name="workbookName">Name of workbook file to store against the PublishedFile record</param>
		private PublishedPowerPivotConnection TransformPowerPivotConnectionToPublishedFile(TalmeVio.Data.Connection con, string publishName, string workbookName)
		{
			// DatabaseId replaces each character outside A-Z, a-z and 0-9 in the publish name with
			// an underscore and appends the connection id: a name of Q1 Sales and id 7 give
			// Q1_Sales_7.
			var file = new PublishedPowerPivotConnection()
			{
				DatabaseId = Regex.Replace(publishName, @"[^A-Za-z0-9]", "_") + "_" + con.Id.ToString(),
				WorkbookName = workbookName,
				XmlConfigName = publishName + ".xml",
				ConnectionId = con.Id
			};

			file.PublicationInfo = new PublishInfo();
			file.PublicationInfo.Name = publishName;
			file.PublicationInfo.DatePublished = DateTime.Now;
			// PublishedBy here is the Windows account name, whereas publishinfo stores Excel's
			// user name.
			file.PublicationInfo.PublishedBy = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

			return file;
		}

		/// <summary>
		/// Gets a default dependency tree
		/// </summary>
		public void GenerateDefaultDependencyTree(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb)
		{
			DependencyChecker DepChecker = new DependencyChecker(wbs, wb);
			// we only want the xml
			DepChecker.GetDefaultDependencyRelationsXml();
		}

		/// <summary>
		/// When the book allows new parameters, finds slicers whose output cell is unset or has no
		/// cell parameter on it. Unless a handler of AutoReloadFixupNeeded cancels, slicers without
		/// an output get the first free cell down the first column of the hidden parameter sheet,
		/// and each slicer still without a parameter gets one named sheet-address on its output
		/// cell.
		/// </summary>
		public void CheckAutoReloadFixupNeeded()
		{
			if (Wb.Permissions.IsAllowed[TalmeVio.Model.BookPermissions.AddNewParameter] == TalmeVio.Model.PermissionAllowed.Allowed)
			{
				List<TalmeVio.Model.DimensionSlicer> problemSlicers = new List<TalmeVio.Model.DimensionSlicer>();
				foreach (TalmeVio.Model.Worksheet sheet in Wb.Worksheets)
				{
					foreach (TalmeVio.Model.DimensionSlicer slicer in sheet.AllDimensionSlicers)
					{
						// An output range that is no longer valid is cleared first, so it is
						// handled like one never set.
						if (slicer.OutputRange != null && !slicer.OutputRange.IsValid)
						{
							// If the cell left the book, invalidate it.
							slicer.OutputRange = null;
						}
						if (slicer.OutputRange == null || !HasParameterForCell(slicer.OutputRange))
						{
							problemSlicers.Add(slicer);
						}
					}
				}

				if (problemSlicers.Count > 0)
				{
					// we have a problem
					if (!OnAutoReloadFixupNeeded())
					{
						TalmeVio.Model.Worksheet sheet = null;
						foreach (TalmeVio.Model.DimensionSlicer slicer in problemSlicers)
						{
							if (slicer.OutputRange == null)
							{
								// Find a sheet
								if (sheet == null)
								{
									// The sheet is looked up once and created hidden only when
									// absent; later slicers reuse it.
									sheet = ((TalmeVio.Model.WorksheetCollection)Wb.Worksheets)[AutoReloadSheetName];
									if (sheet == null)
									{
										// Create the sheet
										sheet = ((TalmeVio.Model.WorksheetCollection)Wb.Worksheets).Add(AutoReloadSheetName);
										sheet.Visible = TalmeVio.Model.Worksheet.Visibility.Hidden;
									}
								}

								// Find space on the sheet
								TalmeVio.Model.Range searchCell = sheet.Cells[0, 0];
								// Walks down from the first cell past cells a parameter already
								// covers: if the first two are taken the slicer gets the third.
								// Each slicer's parameter is added before the next slicer is
								// placed, so the next search moves one cell further down.
								while (HasParameterForCell(searchCell))
								{
									searchCell = searchCell.Offset(1, 0);
								}
								slicer.OutputRange = searchCell;
							}

							// The parameter's name is the sheet name, a hyphen and the cell
							// address.
							if (!HasParameterForCell(slicer.OutputRange))
							{
								// Create a new parameter for our slicer
								TalmeVio.Model.CellParameter param = new TalmeVio.Model.CellParameter(slicer.OutputRange.Worksheet.Name + "-" + slicer.OutputRange.GetAddress(), slicer.OutputRange);
								((TalmeVio.Model.Workbook)Wb).Parameters.Add(param);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Raises the event with Cancel false and returns Cancel, so with no handler the fixup goes
		/// ahead.
		/// </summary>
		protected bool OnAutoReloadFixupNeeded()
		{
			CancelEventArgs eventArgs = new CancelEventArgs(false);

			CancelEventHandler handler = AutoReloadFixupNeeded;
			if (handler != null)
			{
				handler(this, eventArgs);
			}
			return eventArgs.Cancel;
		}

		/// <summary>
		/// True when any valid cell parameter's range intersects the given cell; other parameter
		/// kinds are ignored.
		/// </summary>
		private bool HasParameterForCell(TalmeVio.Model.Range cell)
		{
			bool found = false;
			foreach (TalmeVio.Model.Parameter oparam in ((TalmeVio.Model.Workbook)Wb).Parameters)
			{
				if ((oparam is TalmeVio.Model.CellParameter))
				{
					TalmeVio.Model.CellParameter cellParam = (TalmeVio.Model.CellParameter)oparam;
					if (cellParam.Range != null && cellParam.Range.IsValid && cellParam.Range.Intersect(cell) != null)
					{
						found = true;
						break;
					}
				}
			}

			return found;
		}
	

		#region Book parts written from their callers

		/// <summary>Name of the add-in's hidden sheet of refresh definitions, which is not published.</summary>
		private const string HiddenDefinitionsSheetName = "@@TALMEVIODEFS@@";

		/// <summary>
		/// Offline cube connections (servers that are local .cub files) are pointed at the cube file's name alone, so
		/// the published book finds the cube next to it. Given the backup this returned, puts the servers back.
		/// </summary>
		private Dictionary<int, string> UpdateOfflineCubeConnections(Dictionary<int, string> backup = null)
		{
			// With no backup, each server ending in .cub, in any case, is cut to its file name and
			// its old value saved under the connection id, e.g. cubes\Sales.cub becomes Sales.cub;
			// with a backup, the listed connections get their saved servers back and the same
			// backup is returned.
			var changed = new Dictionary<int, string>();
			foreach (TalmeVio.Data.Connection conn in Wb.Connections)
			{
				string server = conn.Server?.Value;
				if (backup != null)
				{
					if (backup.TryGetValue(conn.Id, out string original))
						conn.Server = new TalmeVio.StringVariable(original);
				}
				else if (server != null && server.EndsWith(".cub", StringComparison.OrdinalIgnoreCase))
				{
					changed.Add(conn.Id, server);
					conn.Server = new TalmeVio.StringVariable(System.IO.Path.GetFileName(server));
				}
			}
			return backup ?? changed;
		}

		/// <summary>
		/// Finds the pictures that show a range (viewports), by sheet, and the hidden sheets their ranges are on.
		/// </summary>
		private void FindViewports(ref Dictionary<string, List<TalmeVio.Excel.Model.Range>> viewportRanges, ref List<string> sheetsContainingViewports)
		{
			// Both collections are created fresh here, so the ref arguments may come in null.
			viewportRanges = new Dictionary<string, List<TalmeVio.Excel.Model.Range>>();
			sheetsContainingViewports = new List<string>();
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				foreach (Microsoft.Office.Interop.Excel.Shape s in ws.Shapes)
				{
					string formula = null;
					if (s.Type != Microsoft.Office.Core.MsoShapeType.msoPicture || !IsShapeViewport(s, ref formula))
						continue;
					Microsoft.Office.Interop.Excel.Range rng = null;
					try
					{
						// The viewport formula is evaluated on the picture's sheet without its
						// leading =; a formula that errors or does not give a range is skipped.
						rng = ws.Evaluate(formula.TrimStart('=')) as Microsoft.Office.Interop.Excel.Range;
					}
					catch
					{
					}
					if (rng == null)
						continue;
					Microsoft.Office.Interop.Excel.Worksheet sheet = ws;
					AddViewportRange(ref rng, ref sheet, ref viewportRanges, ref sheetsContainingViewports);
				}
			}
		}

		/// <summary>Writes the book's Excel data connections (name, description and connection details).</summary>
		private void AddExcelConnections(System.Xml.XmlDocument doc, System.Xml.XmlElement root)
		{
			XmlElement connections = doc.CreateElement("excelconnections");
			// Writes name, description and type of each of the copy's connections; type 2 reads
			// the ODBC details, other types the OLE DB details, and when those cannot be read the
			// two extra attributes are left out.
			foreach (dynamic conn in (System.Collections.IEnumerable)((dynamic)WorkbookToPublish).Connections)
			{
				XmlElement el = doc.CreateElement("excelconnection");
				el.SetAttribute("name", Convert.ToString(conn.Name));
				el.SetAttribute("description", Convert.ToString(conn.Description));
				el.SetAttribute("type", Convert.ToInt32(conn.Type).ToString(CultureInfo.InvariantCulture));
				try
				{
					// OLE DB and ODBC connections carry a connection string and a command; other kinds have neither.
					dynamic details = Convert.ToInt32(conn.Type) == 2 ? conn.ODBCConnection : conn.OLEDBConnection;
					el.SetAttribute("connectionstring", Convert.ToString(details.Connection));
					el.SetAttribute("commandtext", Convert.ToString(details.CommandText));
				}
				catch
				{
				}
				connections.AppendChild(el);
			}
			root.AppendChild(connections);
		}

		/// <summary>Deletes the add-in's hidden definitions sheet from the book being published.</summary>
		private void RemoveHiddenSheet(Microsoft.Office.Interop.Excel.Workbook wb)
		{
			// Alerts are switched off so Excel deletes without asking, then restored in finally;
			// the sheet is made visible first, and the loop stops after the first match.
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets)
			{
				if (ws.Name != HiddenDefinitionsSheetName)
					continue;
				bool alerts = App.DisplayAlerts;
				App.DisplayAlerts = false;
				try
				{
					// a very hidden sheet can be deleted only once it is visible
					ws.Visible = XlSheetVisibility.xlSheetVisible;
					ws.Delete();
				}
				finally
				{
					App.DisplayAlerts = alerts;
				}
				return;
			}
		}

		/// <summary>Groups of a single shape (left by auto-grouping and rich-text forcing) are ungrouped.</summary>
		private void UngroupShapes(System.Xml.XmlDocument doc, System.Xml.XmlElement root)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				// Groups are gathered first and ungrouped afterwards, since ungrouping inside the
				// loop would change the Shapes collection being enumerated.
				var groups = new List<Microsoft.Office.Interop.Excel.Shape>();
				foreach (Microsoft.Office.Interop.Excel.Shape s in ws.Shapes)
				{
					if (s.Type == Microsoft.Office.Core.MsoShapeType.msoGroup && s.GroupItems.Count == 1)
						groups.Add(s);
				}
				foreach (var s in groups)
					((dynamic)s).Ungroup();
			}
		}

		/// <summary>
		/// Writes each sheet's pictures (viewport pictures as viewports), text boxes, auto shapes and shape groups;
		/// returns the images published.
		/// </summary>
		private List<Image> AddShapes(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			var images = new List<Image>();
			var imager = new Imaging(Wb);
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				// Sheets without a node in the model XML are skipped; camera viewports no longer
				// in the model are removed before the sheet's shapes are written.
				if (!dictSheetNameToElement.TryGetValue(ws.Name, out XmlElement sheetNode))
					continue;
				RemoveCameraViewports(doc, ws, sheetNode);
				foreach (Microsoft.Office.Interop.Excel.Shape s in ws.Shapes)
				{
					// Shape kinds not listed here are not published.
					switch (s.Type)
					{
						case Microsoft.Office.Core.MsoShapeType.msoPicture:
						case Microsoft.Office.Core.MsoShapeType.msoLinkedPicture:
							AddPicture(s, imager, doc, ws, sheetNode, images);
							break;
						case Microsoft.Office.Core.MsoShapeType.msoTextBox:
							AddTextBox(s, doc, ws, sheetNode);
							break;
						case Microsoft.Office.Core.MsoShapeType.msoAutoShape:
							AddAutoShape(s, doc, ws, sheetNode);
							break;
						case Microsoft.Office.Core.MsoShapeType.msoGroup:
							XmlElement groups = (XmlElement)sheetNode.SelectSingleNode("./groupedshapes");
							if (groups == null)
							{
								groups = doc.CreateElement("groupedshapes");
								sheetNode.AppendChild(groups);
							}
							// The group record is serialised through its Xml text and imported
							// into the main document.
							var groupXml = new System.Xml.XmlDocument();
							groupXml.LoadXml(AddShapeGroup(s).Xml);
							groups.AppendChild(doc.ImportNode(groupXml.DocumentElement, true));
							break;
					}
				}
			}
			return images;
		}

		/// <summary>The image record of a published picture: its file, name, placing, crop and rotation.</summary>
		private XmlElement AddImageNode(Microsoft.Office.Interop.Excel.Shape s, System.Xml.XmlDocument doc, System.Xml.XmlElement sheetNode, Microsoft.Office.Interop.Excel.Worksheet ws, string FileName, Size size)
		{
			XmlElement images = (XmlElement)sheetNode.SelectSingleNode("./images");
			if (images == null)
			{
				images = doc.CreateElement("images");
				sheetNode.AppendChild(images);
			}
			// Width and height come from CalculateShapeImageSize, so lines and rectangles with a
			// near-zero side get a size from the captured image.
			SizeF shapeSize = CalculateShapeImageSize(s, size);
			XmlElement image = doc.CreateElement("image");
			image.SetAttribute("name", s.Name);
			image.SetAttribute("originalname", s.Name);
			image.SetAttribute("alttext", Convert.ToString(s.AlternativeText));
			image.SetAttribute("filename", FileName);
			image.SetAttribute("left", XmlCommon.SingleToString(s.Left));
			image.SetAttribute("top", XmlCommon.SingleToString(s.Top));
			image.SetAttribute("width", XmlCommon.SingleToString(shapeSize.Width));
			image.SetAttribute("height", XmlCommon.SingleToString(shapeSize.Height));
			image.SetAttribute("rotation", XmlCommon.SingleToString(s.Rotation));
			image.SetAttribute("zindex", XmlCommon.IntegerToString(s.ZOrderPosition));
			image.SetAttribute("placement", XmlCommon.LongToString((int)s.Placement));
			image.SetAttribute("hidden", XmlCommon.BooleanToString(s.Visible == Microsoft.Office.Core.MsoTriState.msoFalse));
			// Crop values are written only when the shape exposes PictureFormat.
			try
			{
				dynamic crop = ((dynamic)s).PictureFormat;
				image.SetAttribute("croptop", XmlCommon.SingleToString((float)crop.CropTop));
				image.SetAttribute("cropbottom", XmlCommon.SingleToString((float)crop.CropBottom));
				image.SetAttribute("cropleft", XmlCommon.SingleToString((float)crop.CropLeft));
				image.SetAttribute("cropright", XmlCommon.SingleToString((float)crop.CropRight));
			}
			catch
			{
				// shapes without picture formatting are not cropped
			}
			XmlCommon.AddShapeCommonAttributes(doc, image, s);
			images.AppendChild(image);
			return image;
		}

		/// <summary>Writes the book's drop-downs and combo boxes; returns each one's key (see GetComboDictionaryKey) with the guid it was published under.</summary>
		private Dictionary<string, string> AddComboBoxes(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			// Each control gets a new guid on every publish; the key built from sheet, name and
			// index maps to it.
			var names = new Dictionary<string, string>();
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				int index = 0;
				// Form drop-downs pass zero colours, no font and outputtype index.
				foreach (Microsoft.Office.Interop.Excel.DropDown dd in (System.Collections.IEnumerable)((dynamic)ws).DropDowns())
				{
					string guid = System.Guid.NewGuid().ToString();
					dynamic d = dd;
					AddControlNode(doc, ws, "comboboxes", CreateDropDownNode(doc, ws, guid, d.Name, d.Height, d.Width, d.Top, d.Left, (long)d.ZOrder,
						TopLeftAddress(d), "", Convert.ToString(d.LinkedCell), Convert.ToString(d.ListFillRange), d.Visible, d.Enabled,
						0L, 0L, "", 0.0, false, false, false, (long)d.ListIndex, "index", (XlPlacement)Convert.ToInt32(d.Placement), d.TopLeftCell, d.BottomRightCell));
					names.Add(GetDropDownDictionaryKey(dd, index++), guid);
				}
				index = 0;
				foreach (Microsoft.Office.Interop.Excel.OLEObject ole in (System.Collections.IEnumerable)ws.OLEObjects())
				{
					// Among OLE objects only Forms combo boxes are published here, with their own
					// colours and font and outputtype value.
					if (Convert.ToString(ole.progID) != "Forms.ComboBox.1")
						continue;
					string guid = System.Guid.NewGuid().ToString();
					dynamic o = ole;
					dynamic combo = o.Object;
					AddControlNode(doc, ws, "comboboxes", CreateDropDownNode(doc, ws, guid, o.Name, o.Height, o.Width, o.Top, o.Left, (long)o.ZOrder,
						TopLeftAddress(o), Convert.ToString(o.AltHTML), Convert.ToString(o.LinkedCell), Convert.ToString(o.ListFillRange), o.Visible, o.Enabled,
						(long)combo.BackColor, (long)combo.ForeColor, Convert.ToString(combo.Font.Name), Convert.ToDouble(combo.Font.Size), (bool)combo.Font.Bold,
						(bool)combo.Font.Italic, (bool)combo.Font.Underline, (long)combo.ListIndex, "value", (XlPlacement)Convert.ToInt32(o.Placement), o.TopLeftCell, o.BottomRightCell));
					names.Add(GetComboDictionaryKey(ole, index++), guid);
				}
			}
			return names;
		}

		/// <summary>Writes the book's form buttons.</summary>
		private void AddButtons(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				foreach (dynamic b in (System.Collections.IEnumerable)((dynamic)ws).Buttons())
				{
					// Form buttons count as underlined for any underline style other than none;
					// their colours are passed as zero.
					AddControlNode(doc, ws, "buttons", CreateButtonNode(doc, ws, b.Name, Convert.ToString(b.Caption), b.Height, b.Width, b.Top, b.Left, (long)b.ZOrder,
						TopLeftAddress(b), "", b.Visible, b.Enabled, 0L, 0L, Convert.ToString(b.Font.Name), Convert.ToDouble(b.Font.Size), (bool)b.Font.Bold,
						(bool)b.Font.Italic, Convert.ToInt32(b.Font.Underline) != (int)XlUnderlineStyle.xlUnderlineStyleNone, (XlPlacement)Convert.ToInt32(b.Placement), b.TopLeftCell, b.BottomRightCell));
				}
			}
		}

		/// <summary>Writes the book's form check boxes.</summary>
		private void AddCheckBoxes(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				foreach (dynamic c in (System.Collections.IEnumerable)((dynamic)ws).CheckBoxes())
				{
					// A check box is written as checked when its value is 1.
					AddControlNode(doc, ws, "checkboxes", CreateCheckboxNode(doc, ws, c.Name, Convert.ToString(c.Caption), c.Height, c.Width, c.Top, c.Left, (long)c.ZOrder,
						TopLeftAddress(c), "", Convert.ToString(c.LinkedCell), Convert.ToInt32(c.Value) == 1 /* xlOn */, c.Visible, c.Enabled,
						0L, 0L, "", 0.0, false, false, false, (XlPlacement)Convert.ToInt32(c.Placement), c.TopLeftCell, c.BottomRightCell));
				}
			}
		}

		/// <summary>Writes the book's form option buttons; a group box names their group, else the sheet does.</summary>
		private void AddRadioButtons(System.Xml.XmlDocument doc, System.Xml.XmlElement root, SelectionType selectionType, string selectionDetail, List<string> colViewportSheets)
		{
			foreach (Microsoft.Office.Interop.Excel.Worksheet ws in WorkbookToPublish.Worksheets)
			{
				foreach (dynamic r in (System.Collections.IEnumerable)((dynamic)ws).OptionButtons())
				{
					// The group box's name is used when it can be read; the sheet name is the
					// fallback.
					string group = ws.Name;
					try
					{
						group = Convert.ToString(r.GroupBox.Name);
					}
					catch
					{
						// not in a group box: all the sheet's loose option buttons form one group
					}
					AddControlNode(doc, ws, "radiobuttons", CreateRadioButtonNode(doc, ws, r.Name, group, "index", Convert.ToString(r.Caption), r.Height, r.Width, r.Top, r.Left, (long)r.ZOrder,
						TopLeftAddress(r), "", Convert.ToString(r.LinkedCell), Convert.ToInt32(r.Value) == 1 /* xlOn */, r.Visible, r.Enabled,
						0L, 0L, "", 0.0, false, false, false, (XlPlacement)Convert.ToInt32(r.Placement), r.TopLeftCell, r.BottomRightCell));
				}
			}
		}

		/// <summary>
		/// A1-style address of the control's top-left cell, absolute by default, e.g. $B$3.
		/// </summary>
		private static string TopLeftAddress(dynamic control) =>
			Convert.ToString(control.TopLeftCell.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing));

		/// <summary>Appends a control's node to the sheet's list of that kind (created with the first one).</summary>
		private void AddControlNode(System.Xml.XmlDocument doc, Microsoft.Office.Interop.Excel.Worksheet ws, string listName, XmlElement node)
		{
			// Controls on sheets absent from the sheet dictionary are dropped.
			if (!dictSheetNameToElement.TryGetValue(ws.Name, out XmlElement sheetNode))
				return;
			XmlNode list = sheetNode.SelectSingleNode("./" + listName);
			if (list == null)
			{
				list = doc.CreateElement(listName);
				sheetNode.AppendChild(list);
			}
			list.AppendChild(node);
		}

		/// <summary>Names an add-in the book expects and whether it is installed here.</summary>
		private void AddAddinInfo(System.Xml.XmlDocument doc, System.Xml.XmlElement addins, string name)
		{
			bool installed = false;
			// Names are compared ignoring case; with several matches the last one decides, and no
			// match gives false.
			foreach (dynamic addin in (System.Collections.IEnumerable)((dynamic)App).AddIns)
			{
				if (string.Equals(Convert.ToString(addin.Name), name, StringComparison.OrdinalIgnoreCase))
					installed = Convert.ToBoolean(addin.Installed);
			}
			XmlElement el = doc.CreateElement("addin");
			el.SetAttribute("name", name);
			el.SetAttribute("installed", XmlCommon.BooleanToString(installed));
			addins.AppendChild(el);
		}

		#endregion
	}
}
