namespace TalmeVio.Model
{
    /// <summary>	The order in which a find searches a range.	</summary>
    public enum SearchOrder
    {
        ByRows = 1,
        ByColumns = 2
    }

    /// <summary>	The direction in which a find searches a range.	</summary>
    public enum SearchDirection
    {
        Next = 1,
        Previous = 2
    }

    /// <summary>	Whether a find matches the whole cell or part of it.	</summary>
    public enum LookAt
    {
        Whole = 1,
        Part = 2
    }

    /// <summary>	What a paste-special copies.	</summary>
    public enum PasteType
    {
        All = 0,
        Formulas,
        Values,
        Formats,
        Comments,
        Validation,
        AllExceptBorders,
        ColumnWidths,
        FormulasAndNumberFormats,
        ValuesAndNumberFormats
    }

    /// <summary>	The arithmetic a paste-special applies to the destination.	</summary>
    public enum PasteOperation
    {
        None = 0,
        Add,
        Subtract,
        Multiply,
        Divide
    }
}
