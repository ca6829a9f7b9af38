/*
 * Carries the details of one spreadsheet function call: the function name and the sheet, column
 * and row of the calling cell, optionally with the call's parameter values. Two subclasses extend
 * this base. One adds query-table fields: the SQL text, the query table's sheet and name, a
 * parameter name, a value and a return value. The other adds a list of table names. The base
 * fields and the query-table identity fields cannot change after construction, but ParamName,
 * Value and ReturnValue have public setters, so any holder of the args object can change them.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Web.SpreadsheetFunctions
{
    public class FunctionFiredEventArgs : EventArgs
    {
        private readonly string m_FunctionName;
        private readonly string m_SheetName;
        private readonly int m_Column;
        private readonly int m_Row;
        private readonly object[] m_Parameters;

        /// <summary>
        /// Leaves Parameters null, so a reader of Parameters must allow for null when this overload
        /// was used.
        /// </summary>
        internal FunctionFiredEventArgs(string FunctionName, string sheetname, int Column, int Row)
        {
            m_FunctionName = FunctionName;
            m_SheetName = sheetname;
            m_Column = Column;
            m_Row = Row;
            m_Parameters = null;
        }

        /// <summary>
        /// Stores the array reference as given without copying it, so later changes to the caller's
        /// array show through Parameters.
        /// </summary>
        internal FunctionFiredEventArgs(string FunctionName, string sheetname, int Column, int Row, object[] Parameters)
        {
            m_FunctionName = FunctionName;
            m_SheetName = sheetname;
            m_Column = Column;
            m_Row = Row;
            m_Parameters = Parameters;
        }


        public string FunctionName
        {
            get { return m_FunctionName; }
        }

        public string SheetName
        {
            get { return m_SheetName; }
        }

        public int Column
        {
            get { return m_Column; }
        }

        public int Row
        {
            get { return m_Row; }
        }

        public object[] Parameters
        {
            get { return m_Parameters; }
        }

    }

    public class QueryTableFunctionFiredEventArgs : FunctionFiredEventArgs
    {
        private readonly string m_Sql;
        private readonly string m_QueryTableSheetName;
        private readonly string m_QueryTableName;
        private string m_ParamName;
        private object m_Value;
        private object m_ReturnValue;
        /// <summary>
        /// The ParmanName argument becomes ParamName; none of these values is checked for null.
        /// </summary>
        internal QueryTableFunctionFiredEventArgs(string FunctionName, string sheetname, int Column, int Row, string QueryTableSheetName, string QueryTableName, string Sql, string ParmanName, Object Value ,Object returnValue)
            : base(FunctionName, sheetname, Column, Row)
        {
            m_QueryTableName = QueryTableName;
            m_QueryTableSheetName = QueryTableSheetName;
            m_Sql = Sql;
            m_ParamName = ParmanName;
            m_Value = Value;
            m_ReturnValue = returnValue;
        }

        public string Sql
        {
            get { return m_Sql; }
        }

        public string QueryTableSheetName
        {
            get { return m_QueryTableSheetName; }
        }

        public string QueryTableName
        {
            get { return m_QueryTableName; }
        }

        public string ParamName
        {
            get { return m_ParamName; }
            set { m_ParamName = value; }
        }

        public object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public object ReturnValue
        {
            get { return m_ReturnValue; }
            set { m_ReturnValue = value; }
        }
    }

    public class TableFunctionFiredEventArgs : FunctionFiredEventArgs
    {
        private readonly List<String> m_tableNames;

        internal TableFunctionFiredEventArgs(string FunctionName, string sheetname, int Column, int Row, List<string> tableNames)
            :base(FunctionName, sheetname, Column, Row)
        {
            // Keeps the caller's list reference, and TableNames returns that same list, so adding
            // or removing names through either reference changes both.
            m_tableNames = tableNames;
        }

        public List<String> TableNames
        {
            get { return m_tableNames; }
        }
    }

    
}
