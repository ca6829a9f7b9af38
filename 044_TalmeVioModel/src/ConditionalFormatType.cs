namespace TalmeVio.Model {
    /// <summary>	Values that represent conditional format types.	</summary>
    public enum ConditionalFormatType {
        /// <summary>	The cell value.	</summary>
        CellValue,
        /// <summary>	The expression.	</summary>
        Expression,
        /// <summary>	The cell scale.	</summary>
        ColorScale,
        /// <summary>	The data bar.	</summary>
        Databar,
        /// <summary>	An enum constant representing the top 10 option.	</summary>
        Top10,
        /// <summary>	The icon sets.	</summary>
        IconSets,
        /// <summary>	The unique values.	</summary>
        UniqueValues,
        /// <summary>	List of texts.	</summary>
        TextString,
        /// <summary>	List of blanks.	</summary>
        BlanksCondition,
        /// <summary>	An enum constant representing the time period option.	</summary>
        TimePeriod,
        /// <summary>	An enum constant representing the above average option.	</summary>
        AboveAverageCondition,
        /// <summary>	An enum constant representing the no blanks option.	</summary>
        NoBlanksCondition,
        /// <summary>	An enum constant representing the errors option.	</summary>
        ErrorsCondition,
        /// <summary>	An enum constant representing the no errors option.	</summary>
        NoErrorsCondition,
        Text,
    }
}
