namespace TalmeVio.Model
{
    /// <summary>	The kinds of item a repository folder listing can return.	</summary>
    public enum RepositoryItemTypes
    {
        None = 0,
        Report,
        Grid,
        Connection,
        Schedule,
        Widget,
        Template,
        Messages,
        Powerpoint,
        Document,
        Folders,
        TableQueries,
        UserServer
    }

    /// <summary>	The kind of query behind a query table.	</summary>
    public enum QueryTableQueryType
    {
        XQueryTypeunknown = 0,
        XODBCQuery,
        XOLEDBQuery,
        XDAORecordset,
        XADORecordset,
        XWebQuery,
        XTextImport
    }

    /// <summary>	Where a query table parameter takes its value from.	</summary>
    public enum QueryTableParameterType
    {
        Prompt = 0,
        Constant,
        Cell
    }

    /// <summary>	The SQL data type of a query table parameter.	</summary>
    public enum QueryTableParameterDataType
    {
        Unknown = 0,
        Char,
        Numeric,
        Decimal,
        Integer,
        SmallInt,
        Float,
        Real,
        Double,
        VarChar,
        Date,
        Time,
        Timestamp,
        LongVarChar,
        Binary,
        VarBinary,
        LongVarBinary,
        BigInt,
        TinyInt,
        Bit,
        WChar,
        XChar
    }

    /// <summary>	The kind of connection string of a query table.	</summary>
    public enum QueryTableConnectionStringType
    {
        Odbc = 0,
        Oledb,
        MsSql
    }

    /// <summary>	How a query table's result is put into the sheet when it refreshes.	</summary>
    public enum QueryTableCellInsertionMode
    {
        InsertDeleteCells = 0,
        InsertEntireRows,
        OverwriteCells
    }

    /// <summary>	What clicking a picture link does.	</summary>
    public enum PictureLinkType
    {
        Navigate = 0,
        Submit,
        ExecuteMacro
    }

    /// <summary>	Vertical alignment of a paged viewport overlay.	</summary>
    public enum PagedViewportOverlayVerticalAlignment
    {
        Top = 0,
        Center,
        Bottom
    }

    /// <summary>	Horizontal alignment of a paged viewport overlay.	</summary>
    public enum PagedViewportOverlayHorizontalAlignment
    {
        Left = 0,
        Center,
        Right
    }

    /// <summary>	What clicking a paged viewport overlay does.	</summary>
    public enum PagedViewportOverlayAction
    {
        None = 0,
        LinkToViewport,
        LinkToUrl,
        UpdateRange
    }

    /// <summary>	How blank values are drawn in a chart.	</summary>
    public enum DisplayBlanksType
    {
        Zero = 0,
        Interpolate,
        Break
    }

    /// <summary>	The error values a spreadsheet cell can hold.	</summary>
    public enum SpreadsheetErrorCodes
    {
        None = 0,
        Null,
        Div0,
        Value,
        Reference,
        Name,
        Number,
        NA,
        GettingData
    }

    /// <summary>	How writeback values are entered.	</summary>
    public enum WritebackEntryMode
    {
        OnGrid = 0,
        OffGrid,
        Offline
    }

    /// <summary>	At which level of a hierarchy values may be written back.	</summary>
    public enum WritebackAtLevel
    {
        Any = 0,
        LowestOnly,
        Rule
    }
}
