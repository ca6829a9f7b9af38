/*
 * Converts a workbook by opening the source in Excel and unprotecting every protected sheet,
 * prompting for passwords where needed. It then saves a copy to an output path and reopens that
 * copy as a model workbook. If the copy holds a "@@XL3REPORTDEFS@@" sheet, its definitions are
 * read into the book, the sheet is renamed and the book is saved again. The one- and two-argument
 * overloads ask for the input and output paths and hand on to the three-argument overload, which
 * does the work. Batch import collects matching files under a chosen folder, maps each to a free
 * path under an export folder with the same relative subfolder, converts them one by one and lists
 * failures at the end. The static PromptForPassword and ProtectionPassword are shared across
 * calls, so within one batch the first password entered is reused for later protected sheets.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Excel;
using TalmeVio.Excel.Model;
using System.Runtime.InteropServices;
using TalmeVio.Excel.Controller;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using TalmeVio.Model;
using TalmeVio.Core;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;

namespace TalmeVio.Excel.Addin
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static class V5Import
    {
        private static bool ReadyForImport()
        {
            // Importing is possible only once Core.Instance exists, and every entry point returns
            // null before showing any dialog when it does not.
            return Core.Instance != null; 
        }

        #region Import routines

        internal static Workbook ImportV5Book(WorkbookSet workbookSet)
        {
            if (!ReadyForImport())
                return null; 

            // Stays null when the dialog is cancelled, and the next overload then returns null for
            // the empty name.
            string strFilename = null;
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "File to Convert";
                openFileDialog.Filter = "Excel Files (*.xls, *.xlsx)|*.xls;*.xlsx";
                openFileDialog.RestoreDirectory = true;
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                    strFilename = openFileDialog.FileName;
            }

            return ImportV5Book(workbookSet, strFilename);
        }
        internal static Workbook ImportV5Book(WorkbookSet workbookSet, string inputFileName)
        {
            // Reset on each interactive import, so the first protected sheet of this book asks
            // once for a password for the whole book.
            PromptForPassword = true;

            if (!ReadyForImport())
                return null;

            if (string.IsNullOrEmpty(inputFileName))
                return null;

            string outputFilename = null;
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                string extension = Path.GetExtension(inputFileName);

                // The filter offers only the source file's extension, so the converted copy keeps
                // the same file type.
                saveFileDialog.Filter = "Excel Files (*" + extension + ")|*" + extension;
                saveFileDialog.RestoreDirectory = true;

                // For example "Report.xlsx" is suggested as "Report_CONVERTED.xlsx" in the
                // last-used folder.
                string default_name = Path.GetFileNameWithoutExtension(inputFileName) + "_CONVERTED" + extension;
                saveFileDialog.FileName = default_name;

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    outputFilename = saveFileDialog.FileName;
            }

            return ImportV5Book(workbookSet, inputFileName, outputFilename); 
        }

        /// <summary>
        /// Password tried first on every protected sheet, set from the single book-wide prompt and
        /// left empty if that prompt is cancelled.
        /// </summary>
        static string ProtectionPassword { get; set; }
        /// <summary>
        /// True until the book-wide prompt has been shown once, after which later protected sheets,
        /// including those in later batch files, go straight to ProtectionPassword.
        /// </summary>
        static bool PromptForPassword { get; set; }

        /// <summary>
        /// Returns null without opening anything if the core is missing or either path is empty.
        /// Throws if a sheet stays protected, and otherwise returns the reopened output book, still
        /// open.
        /// </summary>
        internal static Workbook ImportV5Book(WorkbookSet workbookSet, string inputFileName, string outputFileName)
        {
           if (!ReadyForImport())
                return null;

            if (string.IsNullOrEmpty(inputFileName))
                return null;

            if (string.IsNullOrEmpty(outputFileName))
                return null;

            Excel.Workbook temp_book = null;
            try
            {
                // When Excel has no workbook open, a blank one is added here, and the finally
                // block closes it unsaved and releases its COM object.
                if (workbookSet.Application.Workbooks.Count == 0)
                    temp_book = workbookSet.Application.Workbooks.Add();



                using (ExcelSafeLocale.BeginSafeLocale())
                using (new ExcelHideUpdate(workbookSet.Application))
                {
                    // The grid overwrite check is off for the whole conversion and is set back to
                    // true in the finally block, even when an exception leaves this method.
                    ExcelGridSerialiser.CheckForGridOverwrite = false;
                    var converted_book = workbookSet.Application.Open(inputFileName, true);
                    
                    foreach (Excel.Worksheet sheet in converted_book.Worksheets)
                    {
                        if (sheet.ProtectContents)
                        {
                            // The book-wide prompt is shown with an empty sheet name.
                            // PromptForPassword is cleared whether the user confirms or cancels,
                            // so it is shown at most once per reset.
                            if (PromptForPassword)
                            {
                                ProtectionPassword = "";
                                using (var form = new TalmeVio.Excel.UserInterface.Forms.ConversionPasswordPrompt(converted_book.Name, ""))
                                {
                                    if (form.ShowDialog() == DialogResult.OK)
                                    {
                                        ProtectionPassword = form.Password;
                                    }
                                    PromptForPassword = false;
                                }
                            }

                            // Alerts are switched off only around Unprotect and then restored to
                            // their previous value. An exception from a wrong password is
                            // swallowed, and success is judged only by ProtectContents afterwards.
                            bool display_alerts = sheet.Application.DisplayAlerts;
                            try
                            {
                                sheet.Application.DisplayAlerts = false;
                                sheet.Unprotect(ProtectionPassword);
                            }
                            catch
                            { }
                            sheet.Application.DisplayAlerts = display_alerts;

                            bool go_for_again = true;
                            // Keeps asking for this sheet's own password until the sheet is
                            // unprotected or the user cancels the prompt.
                            while (sheet.ProtectContents & go_for_again)
                            {
                                using (var form = new TalmeVio.Excel.UserInterface.Forms.ConversionPasswordPrompt(converted_book.Name, sheet.Name))
                                {
                                    if (form.ShowDialog() == DialogResult.OK)
                                    {
                                        display_alerts = sheet.Application.DisplayAlerts;
                                        try
                                        {
                                            sheet.Application.DisplayAlerts = false;
                                            sheet.Unprotect(form.Password);
                                        }
                                        catch
                                        { }
                                        sheet.Application.DisplayAlerts = display_alerts;
                                    }
                                    else
                                        go_for_again = false;
                                }
                            }
                            // A sheet still protected at this point ends the conversion with an
                            // exception, which the batch loop records as that file's error.
                            if (sheet.ProtectContents)
                            {
                                throw new Exception("Unable to convert with protected worksheets.");
                            }
                        }
                    }
                    // When ExcelVersion is 15 or more, a copy is written with SaveCopyAs.
                    // Otherwise SaveAs is used with the book's current FileFormat.
                    if (WorkbookSet.ExcelVersion >= 15)
                        converted_book.SaveCopyAs(outputFileName);
                    else
                        converted_book.SaveAs(outputFileName, converted_book.FileFormat, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);


                    // The opened source is closed unsaved, and then the saved output is opened in
                    // its place, so all further changes go to the output file.
                    converted_book.Close(false);

                    Functions.EndCalculationPass(); 

                    converted_book = workbookSet.Application.Open(outputFileName, false); 

                    //Replace the "Unknown" cells created during the first load
                    workbookSet.ClearBookIsUnknownCells(converted_book.Name);
                    // The reopened book is wrapped as a model workbook and granted permission to
                    // be saved to Excel.
                    TalmeVio.Excel.Model.Workbook new_book = (TalmeVio.Excel.Model.Workbook)workbookSet.GetWorkbook(converted_book);
                    new_book.Permissions.IsAllowed[BookPermissions.SaveToExcel] = PermissionAllowed.Allowed; 

                    try
                    {
                        // A failure to create the format sheet is ignored, and the conversion goes
                        // on without it.
                        workbookSet.EnsureFormatSheetExists(new_book);
                    }
                    catch
                    { }


                    //.. check for old @@XL3REPORTDEFS@@ worksheet, read it in and delete the sheet
                    Worksheet v5_xl3reportdefs_sheet = (Worksheet)new_book.Worksheets["@@XL3REPORTDEFS@@"];
                    // Without this sheet, the book is returned as it was saved by the first save
                    // above.
                    if (v5_xl3reportdefs_sheet != null)
                    {
                        // The definitions are read from the sheet first and then applied by a full
                        // recalculation and a grid refresh.
                        new_book.ReadV5Xml(workbookSet, v5_xl3reportdefs_sheet);

                        //Calc now to get all the SureData sheets
                        workbookSet.Application.CalculateFull(); 
                        Core.Instance.RefreshAllGrids(); 

                        // Renamed rather than deleted, so a later import of the converted file
                        // will not find a sheet under the original name.
                        v5_xl3reportdefs_sheet.ExcelWorksheet.Name = "@@XL3REPORTDEFS@@_V5";

                        // The book is prepared for saving according to whether the workbook set's
                        // licence check is valid.
                        new_book.PrepareWorkbookForSave(Core.Instance.WorkbookSet.LicenseCheck.IsValid);

                        // SaveAs targets the file that already exists at outputFileName. With
                        // alerts off, Excel overwrites it without asking, and the previous alert
                        // setting is restored afterwards.
                        bool doAlerts = workbookSet.Application.DisplayAlerts;
                        workbookSet.Application.DisplayAlerts = false;
                        new_book.ExcelWorkbook.SaveAs(outputFileName, new_book.ExcelWorkbook.FileFormat, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        workbookSet.Application.DisplayAlerts = doAlerts;

                        // Calculating and refreshing again after the save brings the grids of the
                        // open book up to date.
                        workbookSet.Application.CalculateFull();
                        Core.Instance.RefreshAllGrids();
                    }

                    // The caller owns the returned open book, and the batch routine closes it
                    // after each file.
                    return new_book;
                }
            }
            finally
            {
                ExcelGridSerialiser.CheckForGridOverwrite = true;
                if (temp_book != null)
                {
                    temp_book.Close(false);
                    Marshal.FinalReleaseComObject(temp_book);
                }
            }
        }
        #endregion

        #region Batch import routines
        /// <summary>
        /// Asks for an import folder and an export folder, returning silently if either is
        /// cancelled or does not exist. Every file is collected before any conversion starts.
        /// Per-file failures are recorded and skipped, and any errors are shown in one list at the
        /// end.
        /// </summary>
        internal static void BatchImportV5Folder(WorkbookSet workbookSet)
        {
            // The book-wide password prompt appears once for the whole batch, because the
            // three-argument import called below never resets this flag.
            PromptForPassword = true;

            // existing folder from which to import V5 workbooks
            DirectoryInfo importFolder           = null;
            // folder in which to export V7 workbooks (not nec.essarily the same folder, especially when dealing with multiple access/version/whatever scenarios)
            DirectoryInfo exportFolder           = null;
            List<ErrorListForm.ErrorInfo> errors = null;

            // ask for importFolder
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = Resources.TextResources.GetString("v5ImportBatchGetImportFolderPrompt");
                folderBrowserDialog.ShowNewFolderButton = false;
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    importFolder = new DirectoryInfo(folderBrowserDialog.SelectedPath);
                }
            }
            // asked for importFolder -> abort if not
            if ((importFolder == null) || (!importFolder.Exists))
            {
                return;
            }

            // ask for exportFolder
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = Resources.TextResources.GetString("v5ImportBatchGetExportFolderPrompt");
                // display the import folder as a suggestion
                folderBrowserDialog.SelectedPath = importFolder.FullName;
                folderBrowserDialog.ShowNewFolderButton = true;
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    exportFolder = new DirectoryInfo(folderBrowserDialog.SelectedPath);
                }
            }
            if ((exportFolder == null) || (!exportFolder.Exists))
            {
                return;
            }

            // here we collect errors as they happen with converting individual files. If there are errors, we offer to show the
            // list with details to the user
            errors = new List<ErrorListForm.ErrorInfo>();
            try
            {
                // first gather ALL files that are about to be converted - allows to show a progress bar afterwards
                Dictionary<FileInfo, string> files = new Dictionary<FileInfo, string>();
                // The relative path starts empty for files directly in the import folder.
                GetBatchImportFiles_Recurse(errors, importFolder, "", files);

                // traverse the found files
                foreach (KeyValuePair<FileInfo, string> pair in files)
                {
                    // The status bar shows the name of the file being converted and is cleared
                    // after each file, whatever the outcome.
                    ExcelUserInterfaces.SetStatusBarText(workbookSet, string.Format(Resources.TextResources.GetString("v5ImportConvertingFormat"), pair.Key.Name));



                    // first check if we need to replace an existing file - or if there already is a file in the output folder,
                    // which is then only replaced if desired
                    string convertedFileFullName = GetUniqueConvertedName(pair.Key, pair.Value, importFolder, exportFolder);
                    // Null is returned only when no free numbered name could be found, and such a
                    // file is logged and skipped.
                    if (convertedFileFullName == null)
                    {
                        errors.Add(new ErrorListForm.ErrorInfo(pair.Key.Name, Resources.TextResources.GetString("v5ImportConvertedFileCantBeCreatedSummary"), 
                            string.Format(Resources.TextResources.GetString("v5ImportConvertedFileCantBeCreatedDetailFormat"), pair.Key.FullName)));
                    }
                    else
                    {
                        // convert the file
                        try
                        {
                            // create directories in case they don't exist
                            DirectoryInfo convertedDirectory = new FileInfo(convertedFileFullName).Directory;
                            // Create builds any missing nested folders, so the relative subfolder
                            // structure is reproduced under the export folder.
                            if (!convertedDirectory.Exists)
                                convertedDirectory.Create();

                            // convert
                            Workbook book = TalmeVio.Excel.Addin.V5Import.ImportV5Book(workbookSet, pair.Key.FullName, convertedFileFullName);
                            // close the book so that the next one can be edited
                            if (book != null)
                            {
                                // Closing unsaved is safe here because the import has already
                                // saved the output file.
                                book.ExcelWorkbook.Close(false);
                            }
                        }
                        catch (OutOfMemoryException) { throw; }
                        catch (Exception ex)
                        {
                            // Any exception other than OutOfMemoryException is recorded against
                            // this file, and the loop goes on with the next one.
                            errors.Add(new ErrorListForm.ErrorInfo(pair.Key.Name, ex));
                        }
                    }

                    ExcelUserInterfaces.ClearStatusBar(workbookSet);
                }
            }
            catch (OutOfMemoryException) { throw; }
            catch (Exception ex)
            {
                // Errors raised outside the per-file handler, for example during file enumeration,
                // stop the rest of the batch and are recorded under a general title.
                errors.Add(new ErrorListForm.ErrorInfo(Resources.TextResources.GetString("v5ImportGeneralErrorTitle"), ex));
            }

            // if errors occurred, show them to the user
            if (errors.Count > 0)
            {
                using (ErrorListForm form = new ErrorListForm(errors))
                {
                    form.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Recursive method to collect all files together that are about to be converted.
        /// </summary>
        /// <param name="importFolder">Folder that is analysed for import files.</param>
        /// <param name="files">at the end of the call, this contains the full list of all files that are about to be converted</param>
        private static void GetBatchImportFiles_Recurse(List<ErrorListForm.ErrorInfo> errors, DirectoryInfo importFolder, string currentPathSection, Dictionary<FileInfo, string> files)
        {
            // A null folder adds nothing. A folder that no longer exists is logged as an error and
            // not searched.
            if (importFolder == null) return;
            // check if the folder still exists
            if (!importFolder.Exists)
            {
                errors.Add(new ErrorListForm.ErrorInfo(importFolder.Name, Resources.TextResources.GetString("v5ImportFolderDoesntExistSummary"),
                    string.Format(Resources.TextResources.GetString("v5ImportFolderDoesntExistDetailFormat"), importFolder.FullName)));
                return;
            }

            // first import all files in this folder
            foreach (FileInfo file in importFolder.GetFiles())
            {
                // The check is a case-insensitive "contains", so .xls, .xlsx, .xlsm and .xlsb all
                // match, as would any extension containing those letters.
                if (file.Extension.ToLower().Contains("xls"))
                {
                    files[file] = currentPathSection; 
                }
            }
            // then recurse into subfolders
            foreach (DirectoryInfo subfolder in importFolder.GetDirectories())
            {
                // The relative path grows by one folder name per level, for example "" to "Sub" to
                // "Sub\Deeper" (on Windows), and is later joined to the export folder.
                GetBatchImportFiles_Recurse(errors, subfolder, System.IO.Path.Combine(currentPathSection, subfolder.Name), files);
            }
        }

        /// <summary>
        /// Tries the plain name, then "_CONVERTED", then "_CONVERTED2" upwards, and returns the
        /// first path that does not exist. For example, "Report.xls" with "Report.xls" and
        /// "Report_CONVERTED.xls" already present gives "Report_CONVERTED2.xls".
        /// </summary>
        private static string GetUniqueConvertedName(FileInfo sourceFile, string relativeFilePath, 
            DirectoryInfo importFolder, DirectoryInfo exportFolder)
        {
            // The relative path from the file collection places the output in the matching
            // subfolder of the export folder.
            string outputFolder = System.IO.Path.Combine(exportFolder.FullName, relativeFilePath);

            // if the export folder does not yet exist, we are free to name the file any way we want 
            if (!Directory.Exists(outputFolder))
                return System.IO.Path.Combine(outputFolder, sourceFile.Name);
            string potentialDestinationFile = System.IO.Path.Combine(outputFolder, sourceFile.Name);
            // if the exact same name is NOT used in the export folder, we can use the default name
            if (!File.Exists(potentialDestinationFile))
                return potentialDestinationFile;
            // if the exact same name is used in the export directory, we add a number that starts at 2
            string extension = sourceFile.Extension;

            // The extension kept from the source file is appended after the suffix and any number.
            string nameWithoutExtension = Path.GetFileNameWithoutExtension(sourceFile.Name);
            potentialDestinationFile = System.IO.Path.Combine(outputFolder, nameWithoutExtension + "_CONVERTED" + 
                extension);
            if (!File.Exists(potentialDestinationFile))
                return potentialDestinationFile;
            
            // start with 2 as 1 is our default approach and 1 + 1 = 2 seems more natural than 1+2
            for (int i = 2; i < int.MaxValue; i++)
            {
                potentialDestinationFile = System.IO.Path.Combine(outputFolder, nameWithoutExtension + "_CONVERTED" + i.ToString() + extension);
                if (!File.Exists(potentialDestinationFile))
                    return potentialDestinationFile;
            }

            // handle the unlikely scenario where even int.MaxValue didn't find an alternative name by returning null
            return null;
        }

        #endregion
    }
}
