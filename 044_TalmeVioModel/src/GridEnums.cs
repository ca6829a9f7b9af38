namespace TalmeVio.Model
{
    /// <summary>	Values that represent grid chart area types. </summary>
    public enum GridChartAreaTypes
    {
        /// <summary>	All. </summary>
        All = 0,
        /// <summary>	Lowest level. </summary>
        Lowest,
        /// <summary>	A specific level. </summary>
        Level,
        /// <summary>	Specific members. </summary>
        Members,
        /// <summary>	Highest level. </summary>
        Highest
    }

    /// <summary>	Values that represent grid event data types.	</summary>
    public enum GridFormatType
    {
        /// <summary>	The Axis Place Holder cell. </summary>
        AxisPlaceHolder,
        /// <summary>	A dimension label. </summary>
        DimensionLabel,
        /// <summary>	A filter member. </summary>
        FilterMember,
        /// <summary>	A column member. </summary>
        ColumnMember,
        /// <summary>	A row member. </summary>
        RowMember,
        /// <summary>	A row member alternate. </summary>
        RowMemberAlternate,
        /// <summary>	A writeable row member. </summary>
        WriteableRowMember,
        /// <summary>	A writeable column member. </summary>
        WriteableColumnMember,
        /// <summary>	A writeable filter member. </summary>
        WriteableFilterMember,
        /// <summary>	Data which can be overwritten by the writeback. </summary>
        WriteableData,
        /// <summary>	The data. </summary>
        Data,
        /// <summary>	A data alternate. </summary>
        DataAlternate,
        /// <summary>	The grid title. </summary>
        GridTitle,
        /// <summary>	A data point which has been updated and is also a member of the Data View of the model. </summary>
        UpdatedSelf,
        /// <summary>	A data point which has been updated, but is not a member of the Data View of the model. </summary>
        UpdatedOther,
        /// <summary>	Where a data has been aggregated up the hierarchy. This will be used to determine whether to highlight the data point.</summary>
        UpdatedSummary,
        /// <summary>	The slicer title. </summary>
        SlicerTitle,
        /// <summary>	The slicer item. </summary>
        SlicerItem,
        /// <summary>	The slicer button. </summary>
        SlicerButton,
        /// <summary>	The slicer button selected. </summary>
        SlicerButtonSelected,
        /// <summary>	The slicer button hover. </summary>
        SlicerButtonHover,
        /// <summary>	The slicer button background. </summary>
        SlicerButtonBackground,
        /// <summary>	The web customisation type. </summary>
        WebCustomisationType,
        /// <summary>	The web customisation name. </summary>
        WebCustomisationName,
        /// <summary>	The web customisation area. </summary>
        WebCustomisationArea,
        /// <summary>	The web customisation css class.	</summary>
        WebCustomisationCssClass,

        /// <summary> The filter dimension label formatting. </summary>
        FilterDimensionLabel,
        /// <summary> The row dimension label formatting. </summary>
        RowDimensionLabel,
        /// <summary> The column dimension label formatting. </summary>
        ColumnDimensionLabel,
        /// <summary> The first column member formatting </summary>
        FirstColumnMember,
        /// <summary> The middle column member formatting </summary>
        MiddleColumnMember,
        /// <summary> The last column member formatting </summary>
        LastColumnMember,
        /// <summary> The first row member formatting </summary>
        FirstRowMember,
        /// <summary> The middle row member formatting </summary>
        MiddleRowMember,
        /// <summary> The last row member formatting </summary>
        LastRowMember,
        /// <summary> The first row first col data cell formatting </summary>
        FirstRowFirstColData,
        /// <summary> The first row middle col data cell formatting </summary>
        FirstRowMiddleColData,
        /// <summary> The first row last col data cell formatting </summary>
        FirstRowLastColData,
        /// <summary> The middle row first col data cell formatting </summary>
        MiddleRowFirstColData,
        /// <summary> The middle row middle col data cell formatting </summary>
        MiddleRowMiddleColData,
        /// <summary> The middle row last col data cell formatting </summary>
        MiddleRowLastColData,
        /// <summary> The last row first col data cell formatting </summary>
        LastRowFirstColData,
        /// <summary> The last row middle col data cell formatting </summary>
        LastRowMiddleColData,
        /// <summary> The last row last col data cell formatting </summary>
        LastRowLastColData,
        /// <summary> The middle column formatting (Data cells) </summary>
        MiddleColumnData,
        /// <summary> The last column formatting (Data cells) </summary>
        LastColumnData,
        /// <summary> The first row formatting (Data cells) </summary>
        FirstRowData,
        /// <summary> The middle row formatting (Data cells) </summary>
        MiddleRowData,
        /// <summary> The last row formatting (Data cells) </summary>
        LastRowData,
        /// <summary> The first column alternate formatting (Data cells) </summary>
        FirstColumnDataAlternate,
        /// <summary> The middle column alternate formatting (Data cells) </summary>
        MiddleColumnDataAlternate,
        /// <summary> The last column alternate formatting (Data cells) </summary>
        LastColumnDataAlternate,

        /// <summary> The Active cell formatting - if supported (Data cells / member cells) </summary>
        ActiveCell,

        
        /// <summary> Grids with an updated summary or the calling of ClearSummaryHighlighting to clear it set certain cells with this formatting for the first row under the compact layout section </summary>
        CompactLayoutSectionFirstRowMember,

        /// <summary> Grids with an updated summary or the calling of ClearSummaryHighlighting to clear it set certain cells with this formatting for the first row under the compact layout section </summary>
        CompactLayoutSectionFirstRowData,

        /// <summary> Tabular Form entered member has been deleted </summary>
        DataEntryDeleted,
        /// <summary>
        /// Paired with DataEntryDeleted, this marks a member entered through the tabular form that
        /// has been added.
        /// </summary>
        DataEntryAdded,

        /// <summary> Colours the back cells red formatting for a failed validation</summary>
        DataEntryFailedValidation,
        /// <summary> The first column formatting (Data cells) </summary>
        FirstColumnData,
        TableDataEntryStyleChanged,
        TableDataEntryStyleDeletedRow,
        TableDataEntryStyleEmptyRow,
        None
    }
}
