namespace TalmeVio.Model
{
    /// <summary>
    /// Abstract description of a cell data-validation rule; the members follow the spreadsheet's
    /// own validation settings.
    /// </summary>
    public abstract class Validation
    {
        #region Enums

        /// <summary>
        /// Options in this enumeration are mapped to the XlDVAlertStyle Enumeration in
        /// the AlertStyles property.
        /// </summary>
        public enum AlertStyles
        {
            /// <summary>
            /// [Sets AlertStyle to xlValidAlertStop.] An error alert, which has only 
            /// the OK and Cancel command buttons, lets the user stop (cancel) or continue 
            /// (OK) data entry. This is the default alert type.
            /// </summary>
            Stop,

            /// <summary>
            /// [Sets AlertStyle to xlValidAlertWarning.] An error alert, which has the command 
            /// buttons Yes, No, and Cancel, lets the user stop (cancel), continue (Yes), 
            /// or display the previously invalid data again for editing (No).
            /// </summary>
            Warning,

            /// <summary>
            /// [Sets AlertStyle to xlValidAlertInformation.] An error alert, which has OK 
            /// and Cancel command buttons, lets the user continue (OK) or go back to the 
            /// previously invalid data and change your entry (Cancel).
            /// </summary>
            Information
        };

        /// <summary>
        /// This enumeration specifies how the validation is applied to a range of cells, 
        /// such as the cells specified in the Formula1 and Formula2 properties.
        /// 
        /// Use the XlFormatConditionOperator enumeration for database-style criteria.
        /// </summary>
        public enum Operators
        {
            /// <summary>
            /// [Sets Operator to xlBetween] Between.
            /// </summary>
            Default = 0,
            /// <summary>
            /// [Sets Operator to xlBetween] Between.
            /// </summary>
            Between = 0,
            /// <summary>
            /// [Sets Operator to xlNotBetween.] Not between.
            /// </summary>
            NotBetween,

            /// <summary>
            /// [Sets Operator to xlEqual.] Equal.
            /// </summary>
            Equal,

            /// <summary>
            /// [Sets Operator to xlNotEqual.] Not equal.
            /// </summary>
            NotEqual,

            /// <summary>
            /// [Sets Operator to xlGreater.] Greater than.
            /// </summary>
            Greater,

            /// <summary>
            /// [Sets Operator to xlLess.] Less than.
            /// </summary>
            Less,

            /// <summary>
            /// [Sets Operator to xlGreaterEqual.] Greater than or equal to.
            /// </summary>
            GreaterEqual,

            /// <summary>
            /// [Sets the Operator to xlLessEqual.] Less than or equal to.
            /// </summary>
            LessEqual
        }

        /// <summary>
        /// Available Types
        /// 
        /// This enumeration represents the type of validation.
        /// </summary>
        public enum Types
        {
            /// <summary>
            /// Any entry is valid. 
            /// </summary>
            InputOnly,

            /// <summary>
            /// The value of a cell must be a whole number within the values represented
            /// by the SetFormula1 and SetFormula2 values. 
            /// </summary>
            WholeNumber,

            /// <summary>
            /// The value of a cell must be a decimal number within the range represented
            /// by the SetFormula1 and SetFormula2 values.
            /// </summary>
            Decimal,

            /// <summary>
            /// The value of a cell must be selected from a list of valid values separated
            /// by commas, or a cell range that represents the list's source. 
            /// </summary>
            List,

            /// <summary>
            /// The value of the cell must be a date within the range represented by the 
            /// SetFormula1 and SetFormula2 values. 
            /// </summary>
            Date,

            /// <summary>
            /// The value of a cell must be a time within the values represented by 
            /// the SetFormula1 and SetFormula2 values. 
            /// </summary>
            Time,

            /// <summary>
            /// Evaluates the length of the text in the validating cell against the validation
            /// criteria set. 
            /// </summary>
            TextLength,

            /// <summary>
            /// Validates the entry by evaluating a custom formula that returns a logical
            /// value (true or false). 
            /// </summary>
            Custom
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Specifies how the error alert displays invalid data. 
        /// </summary>
        public abstract AlertStyles AlertStyle { get; }

        /// <summary>
        /// Specifies the text of the error message.
        /// </summary>
        /// <remarks>
        /// The default text is "The value you entered is not valid. A user has
        /// restricted values that can be entered into this cell."
        /// </remarks>
        public abstract string ErrorMessage { get; set; }
        
        /// <summary>
        /// Specifies the title of the error message.
        /// </summary>
        /// <remarks>
        /// The default is "Microsoft Excel". 
        /// </remarks>
        public abstract string ErrorTitle { get; set; }

        /// <summary>
        /// Required.
        /// Returns the first part of the validation criteria.
        /// </summary>
        /// <remarks>
        /// The contents of this string depend on the value of the XlDVType
        /// enumeration used for the Type argument.
        /// </remarks>
        public abstract string Formula1 { get; }

        /// <summary>
        /// Optional.
        /// Returns the second part of the validation criteria.
        /// </summary>
        /// <remarks>
        /// The contents of this string depend on the value of the XlDVType
        /// enumeration used for the Type argument. Ignore this argument if specifying
        /// validation for a list.
        /// </remarks>
        public abstract string Formula2 { get; }

        /// <summary>
        /// True if blank entries are always valid.
        /// </summary>
        public abstract bool IgnoreBlank { get; set; }

        /// <summary>
        /// True if list validation displays a list in a cell.
        /// </summary>
        public abstract bool InCellDropdown { get; set; }

        /// <summary>
        /// Specifies the text of the input message.
        /// </summary>
        public abstract string InputMessage { get; set; }
        /// <summary>
        /// Specifies the text of the input title. 
        /// </summary>
        /// <remarks>
        /// If no text is set for InputTitle, the default title is "Microsoft Excel." 
        /// If InputMessage is set, but InputTitle isn't, the default title is used. 
        /// </remarks>
        public abstract string InputTitle { get; set; }

        /// <summary>
        /// Returns the validation operator.
        /// </summary>
        public abstract Operators Operator { get; }

        /// <summary>
        /// If True, displays an error alert when invalid data is entered.
        /// </summary>
        public abstract bool ShowError { get; set; }

        /// <summary>
        /// If True, displays an input message when the cell is selected.
        /// </summary>
        public abstract bool ShowInputMessage { get; set; }

        /// <summary>
        /// Returns the validation type.
        /// </summary>
        public abstract Types Type { get; }

        /// <summary>
        /// Returns TRUE if all values in the specified range are valid. 
        /// </summary>
        public abstract bool Value { get; }
        #endregion

        #region Methods
        /// <summary>
        /// Adds a new validation to this cell. If validation already exists, overwrites
        /// the existing validation.
        /// </summary>
        /// <param name="type">Required. Specifies the type of validation to be
        /// performed. This can be any of the XlDVType enumeration constants.</param>
        /// <param name="alertStyle">Optional. Specifies the data validation
        /// AlertStyle. If this argument is omitted, Excel uses the default
        /// style, xlValidAlertStop.</param>
        /// <param name="validationOperator">Optional. Specifies how the validation
        /// is applied to the validation criteria specified in the Formula1 and Formula2
        /// arguments. This can be any of the MSExcel.XlFormatConditionOperator enumeration
        /// operators. Ignore this argument if specifying validation for a list. If this
        /// argument is omitted, Excel uses the default operator, xlBetween.</param>
        /// <param name="formula1">Required. Specifies the first part of the validation
        /// criteria. The contents of this string depend on the value of the XlDVType
        /// enumeration used for the type argument.</param>
        /// <param name="formula2">Optional. Specifies the second part of the validation
        /// criteria. The contents of this string depend on the value of the XlDVType
        /// enumeration used for the type argument. Ignore this argument if specifying
        /// validation for a list.</param>
        /// 
        /// Settable cell properties match the XlDVType and XlFormatConditionOperator
        /// enumerations. Data validation creates special rules in cells. These rules drive
        /// the cell behavior when a user enters data into this cell, typically by notifying
        /// the user that data in the cell is inconsistent with your cell rules.
        public abstract void Add(Types type, AlertStyles alertStyle, Operators validationOperator,
                       string formula1, string formula2);

        /// <summary>
        /// This method deletes data validation rules from a range. 
        /// </summary>
        public abstract void Delete();

        /// <summary>
        /// This method modifies existing validation for this cell. 
        /// </summary>
        /// <param name="type">Required. Specifies the type of validation to be performed.</param>
        /// <param name="alertStyle">Optional. Specifies the data validation AlertStyle.
        /// If this argument is omitted, the data validation style isn't changed.</param>
        /// <param name="validationOperator">Optional. Specifies how the validation is applied
        /// to the validation criteria. If this argument is omitted, the data validation operator
        /// is not changed.</param>
        /// <param name="formula1">Required. Specifies the first part of the validation criteria.
        /// The contents of this string depend on the value of the Type argument.</param>
        /// <param name="formula2">Optional. Specifies the second part of the validation criteria.
        /// The contents of this string depend on the value of the Type argument.
        /// Ignore this argument if specifying validation for a list.</param>
        /// <remarks>
        /// Settable cell properties match the XlDVType and XlFormatConditionOperator enumerations. Data
        /// validation creates special rules in cells. These rules drive the cell behavior when a user enters data into
        /// this cell, typically by notifying the user that data in the cell is inconsistent with your cell rules.
        /// </remarks>
        public abstract void Modify(Types type, AlertStyles alertStyle, Operators validationOperator,
                                 string formula1, string formula2);

        #endregion
    }
}
