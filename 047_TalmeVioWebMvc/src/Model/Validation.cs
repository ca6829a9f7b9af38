/*
 * Adapts a SpreadsheetGear validation to the TalmeVio.Model.Validation base. Text and flag
 * properties pass straight through to the wrapped object. The alert style, operator and type are
 * translated between the two libraries' enums: the getters convert one way and the private Convert
 * overloads the other. Formula1, Formula2 and the validation type can be changed only through Add
 * or Modify, which convert all three enum arguments before calling into SpreadsheetGear.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
  public class Validation : TalmeVio.Model.Validation
  {
    /// <summary>
    /// Every read and write goes to this instance, and the wrapper keeps no copies, so changes made
    /// directly through SpreadsheetGear show here at once.
    /// </summary>
    private readonly SpreadsheetGear.IValidation _validation;

    public Validation(SpreadsheetGear.IValidation validation)
    {
      _validation = validation;
    }

    public override AlertStyles AlertStyle
    {
      get
      {
        switch (_validation.AlertStyle)
        {
          case SpreadsheetGear.ValidationAlertStyle.Stop:
            return AlertStyles.Stop;
          case SpreadsheetGear.ValidationAlertStyle.Warning:
            return AlertStyles.Warning;
          case SpreadsheetGear.ValidationAlertStyle.Information:
            return AlertStyles.Information;
          default:
            // Any alert style outside the three mapped ones throws rather than falling back to a
            // default.
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    public override string ErrorMessage
    {
      get { return _validation.ErrorMessage; }
      set { _validation.ErrorMessage = value; }
    }

    public override string ErrorTitle
    {
      get { return _validation.ErrorTitle; }
      set { _validation.ErrorTitle = value; }
    }

    public override string Formula1
    {
      get { return _validation.Formula1; }
    }

    public override string Formula2
    {
      get { return _validation.Formula2; }
    }

    public override bool IgnoreBlank
    {
      get { return _validation.IgnoreBlank; }
      set { _validation.IgnoreBlank = value; }
    }

    public override bool InCellDropdown
    {
      get { return _validation.InCellDropdown; }
      set { _validation.InCellDropdown = value; }
    }

    public override string InputMessage
    {
      get { return _validation.InputMessage; }
      set { _validation.InputMessage = value; }
    }

    public override string InputTitle
    {
      get { return _validation.InputTitle; }
      set { _validation.InputTitle = value; }
    }

    /// <summary>
    /// Most operators keep their names. GreaterThanEqual and LessThanEqual become GreaterEqual and
    /// LessEqual, and Convert(Operators) maps them back the same way.
    /// </summary>
    public override Operators Operator
    {
      get
      {
        switch (_validation.Operator)
        {
          case SpreadsheetGear.ValidationOperator.Between:
            return Operators.Between;
          case SpreadsheetGear.ValidationOperator.NotEqual:
            return Operators.NotEqual;
          case SpreadsheetGear.ValidationOperator.GreaterThanEqual:
            return Operators.GreaterEqual;
          case SpreadsheetGear.ValidationOperator.Less:
            return Operators.Less;
          case SpreadsheetGear.ValidationOperator.LessThanEqual:
            return Operators.LessEqual;
          case SpreadsheetGear.ValidationOperator.Equal:
            return Operators.Equal;
          case SpreadsheetGear.ValidationOperator.NotBetween:
            return Operators.NotBetween;
          case SpreadsheetGear.ValidationOperator.Greater:
            return Operators.Greater;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    public override bool ShowError
    {
      get { return _validation.ShowError; }
      set { _validation.ShowError = value; }
    }

    public override bool ShowInputMessage
    {
      get { return _validation.ShowInputMessage; }
      set { _validation.ShowInputMessage = value; }
    }

    public override Types Type
    {
      get
      {
        // SpreadsheetGear's None is exposed as InputOnly, and the other seven types map by name.
        // Convert(Types) maps InputOnly back to None.
        switch (_validation.Type)
        {
          case SpreadsheetGear.ValidationType.None:
            return Types.InputOnly;
          case SpreadsheetGear.ValidationType.WholeNumber:
            return Types.WholeNumber;
          case SpreadsheetGear.ValidationType.Custom:
            return Types.Custom;
          case SpreadsheetGear.ValidationType.TextLength:
            return Types.TextLength;
          case SpreadsheetGear.ValidationType.Date:
            return Types.Date;
          case SpreadsheetGear.ValidationType.Time:
            return Types.Time;
          case SpreadsheetGear.ValidationType.List:
            return Types.List;
          case SpreadsheetGear.ValidationType.Decimal:
            return Types.Decimal;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    public override bool Value
    {
      get { return _validation.Value; }
    }

    /// <summary>
    /// All three conversions run before _validation.Add. An unmapped enum value therefore throws
    /// ArgumentOutOfRangeException before the wrapped validation is touched.
    /// </summary>
    public override void Add(Types type, AlertStyles alertStyle, Operators validationOperator, string formula1,
                             string formula2)
    {
      SpreadsheetGear.ValidationType type1           = Convert(type);
      SpreadsheetGear.ValidationAlertStyle alertType = Convert(alertStyle);
      SpreadsheetGear.ValidationOperator op          = Convert(validationOperator);

      _validation.Add(type1, alertType, op, formula1, formula2);
    }

    public override void Delete()
    {
      _validation.Delete();
    }

    /// <summary>
    /// Follows the same steps as Add, then calls Modify on the wrapped object. For example,
    /// (WholeNumber, Stop, Between, "1", "10") becomes SpreadsheetGear's WholeNumber, Stop and
    /// Between, and both formulas pass through as given.
    /// </summary>
    public override void Modify(Types type, AlertStyles alertStyle, Operators validationOperator, string formula1,
                                string formula2)
    {
      SpreadsheetGear.ValidationType type1           = Convert(type);
      SpreadsheetGear.ValidationAlertStyle alertType = Convert(alertStyle);
      SpreadsheetGear.ValidationOperator op          = Convert(validationOperator);

      _validation.Modify(type1, alertType, op, formula1, formula2);
    }

    /// <summary>
    /// The three private Convert overloads are chosen by argument type at compile time. Each
    /// reverses the matching getter's switch, so a value read from AlertStyle, Operator or Type can
    /// be passed back to Add or Modify.
    /// </summary>
    private SpreadsheetGear.ValidationType Convert(Types type)
    {
      switch (type)
      {
        case Types.InputOnly:
          return SpreadsheetGear.ValidationType.None;
        case Types.Custom:
          return SpreadsheetGear.ValidationType.Custom;
        case Types.Date:
          return SpreadsheetGear.ValidationType.Date;
        case Types.Decimal:
          return SpreadsheetGear.ValidationType.Decimal;
        case Types.List:
          return SpreadsheetGear.ValidationType.List;
        case Types.TextLength:
          return SpreadsheetGear.ValidationType.TextLength;
        case Types.Time:
          return SpreadsheetGear.ValidationType.Time;
        case Types.WholeNumber:
          return SpreadsheetGear.ValidationType.WholeNumber;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Only the three alert styles are accepted; anything else, such as an integer cast to
    /// AlertStyles, throws.
    /// </summary>
    private SpreadsheetGear.ValidationAlertStyle Convert(AlertStyles alertStyle)
    {
      switch (alertStyle)
      {
        case AlertStyles.Information:
          return SpreadsheetGear.ValidationAlertStyle.Information;
        case AlertStyles.Stop:
          return SpreadsheetGear.ValidationAlertStyle.Stop;
        case AlertStyles.Warning:
          return SpreadsheetGear.ValidationAlertStyle.Warning;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    private SpreadsheetGear.ValidationOperator Convert(Operators validationOperator)
    {
      switch (validationOperator)
      {
        case Operators.Between:
          return SpreadsheetGear.ValidationOperator.Between;
        case Operators.Equal:
          return SpreadsheetGear.ValidationOperator.Equal;
        case Operators.Greater:
          return SpreadsheetGear.ValidationOperator.Greater;
        case Operators.GreaterEqual:
          return SpreadsheetGear.ValidationOperator.GreaterThanEqual;
        case Operators.Less:
          return SpreadsheetGear.ValidationOperator.Less;
        case Operators.LessEqual:
          return SpreadsheetGear.ValidationOperator.LessThanEqual;
        case Operators.NotBetween:
          return SpreadsheetGear.ValidationOperator.NotBetween;
        case Operators.NotEqual:
          return SpreadsheetGear.ValidationOperator.NotEqual;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }
  }
}
