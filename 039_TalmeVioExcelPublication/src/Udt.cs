/*
 * Declares a hook for adding XML to a publish document, plus enums for selection scope and script
 * runs.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace TalmeVio.Excel.Publication
{
    public interface IPublisherExtension
    {
        void AddExtensionXml(object app, object wb, TalmeVio.Excel.Model.WorkbookSet bookset, TalmeVio.Excel.Model.Workbook book, XmlDocument doc, Dictionary<string, XmlElement> sheetNodes);
    }

    public enum SelectionType
    {
        Workbook = 0,
        Worksheet = 1,
        Range = 2,
        /// <summary>
        /// Whole shares Workbook's value 0, so the two compare equal and ToString may return either
        /// name.
        /// </summary>
        Whole = Workbook
    }

    /// <summary>
    /// Which of the workbook's scripts a publish runs.
    /// </summary>
    public enum RunScriptType
    {
        /// <summary>
        /// The only member, value 0, so it is also default(RunScriptType).
        /// </summary>
        NoScripts
    }
}
