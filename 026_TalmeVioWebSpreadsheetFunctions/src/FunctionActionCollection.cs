/*
 * Defines event-argument payload classes that carry a worksheet, cell or range position, a hidden
 * or visible flag, a picture's alt text and URL, or another event's arguments. Every class except
 * FormulaActionArgs takes its values once through its constructor and exposes only getters, so a
 * receiver cannot reassign them. FormulaActionArgs is filled through settable properties after
 * construction. DynamicPictureChangeEventArgs builds on FunctionFiredEventArgs and so also carries
 * the function name and the calling sheet, column and row.
 */
using System;

namespace TalmeVio.Web.SpreadsheetFunctions
{
    internal class DoWritebackArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only this assembly can create it; the setters are private, so the three
        /// values stay as passed here.
        /// </summary>
        internal DoWritebackArgs(TalmeVio.Model.WritebackEventArgs write, string outputworksheet, string outputaddress)
        {
            Write = write;
            OutputWorksheet = outputworksheet;
            OutputAddress = outputaddress;
        }

        public TalmeVio.Model.WritebackEventArgs Write { get; private set; }
        public string OutputWorksheet { get; private set; }
        public string OutputAddress { get; private set; }
    }

    internal class FormulaActionArgs : EventArgs
    {
        public FormulaActionArgs() { }

        public string ResetWorksheet { get; set; }

        public string ResetLocation { get; set; }

        public object ResetValue { get; set; }

        /// <summary>
        /// A parameterless System.Action delegate that is null until a caller assigns it.
        /// </summary>
        public Action Action { get; set; }

        /// <summary>
        /// Defaults to true, so a caller that leaves it unset gets the overridable case and must
        /// set false explicitly otherwise.
        /// </summary>
        public bool CanOverride { get; set; } = true;
    }

    /// <summary>
    /// Holds one index with a hidden flag, and both its constructor and its getters are internal to
    /// this assembly.
    /// </summary>
    internal class CellHiddenEventArgs : EventArgs
    {
        readonly SpreadsheetGear.IWorksheet m_WorkSheet;
        readonly int m_Index;
        readonly bool m_Hidden;

        internal CellHiddenEventArgs(SpreadsheetGear.IWorksheet WorkSheet, int Index, bool Hidden)
        {
            m_WorkSheet = WorkSheet;
            m_Index = Index;
            m_Hidden = Hidden;
        }

        internal SpreadsheetGear.IWorksheet WorkSheet
        {
            get { return m_WorkSheet; }
        }
        
        internal int Index
        {
            get { return m_Index; }
        }

        internal bool Hidden
        {
            get { return m_Hidden; }
        }
    }

    /// <summary>
    /// Public, unlike CellHiddenEventArgs, and adds a Count alongside the index.
    /// </summary>
    public class RangeHiddenEventArgs : EventArgs
    {
        readonly SpreadsheetGear.IWorksheet m_WorkSheet;
        readonly int m_Index;
        readonly int m_Count;
        readonly bool m_Hidden;

        public RangeHiddenEventArgs(SpreadsheetGear.IWorksheet WorkSheet, int Index, int Count, bool Hidden)
        {
            m_WorkSheet = WorkSheet;
            m_Index = Index;
            m_Count = Count;
            m_Hidden = Hidden;
        }

        public SpreadsheetGear.IWorksheet WorkSheet
        {
            get { return m_WorkSheet; }
        }

        public int Index
        {
            get { return m_Index; }
        }

        public int Count
        {
            get { return m_Count; }
        }

        public bool Hidden
        {
            get { return m_Hidden; }
        }
    }

    public class SheetVisibleEventArgs : EventArgs
    {
        readonly string m_SheetName;
        readonly bool m_Visible;

        public SheetVisibleEventArgs(string sheetname, bool Visible)
        {
            m_SheetName = sheetname;
            m_Visible = Visible;
        }

        public string SheetName
        {
            get { return m_SheetName; }
        }

        public bool Visible
        {
            get { return m_Visible; }
        }
    }

    public class DynamicPictureChangeEventArgs : FunctionFiredEventArgs
    {
        private readonly string m_ImageAltText;
        private readonly string m_Url;
        private readonly bool m_Resize;

        /// <summary>
        /// The last four arguments go to the FunctionFiredEventArgs constructor that sets
        /// Parameters to null, so Parameters is always null for this type.
        /// </summary>
        public DynamicPictureChangeEventArgs(string ImageAltText, string Url, bool Resize, string function, string worksheet, int column, int row) : base(function, worksheet, column, row)
        {
            m_ImageAltText = ImageAltText;
            m_Url = Url;
            m_Resize = Resize;
         }

        public string ImageAltText
        {
            get { return m_ImageAltText; }
        }

        public string Url
        {
            get { return m_Url; }
        }

        public bool Resize
        {
            get { return m_Resize; }
        }
    }
    
        /// <summary>
        /// The constraint T : EventArgs lets OriginalArgs keep its concrete type, so handlers read
        /// it without a cast.
        /// </summary>
        public class ChartChangeEventArgs<T> : EventArgs where T : EventArgs
    {
        private readonly string m_worksheetName;
        private readonly T m_originalArgs;

        public ChartChangeEventArgs(string worksheetName, T originalArgs)
        {
            m_worksheetName = worksheetName;
            m_originalArgs = originalArgs;
        }

        public string WorksheetName
        {
            get { return m_worksheetName; }
        }

        public T OriginalArgs
        {
            get { return m_originalArgs; }
        }
    }

}
