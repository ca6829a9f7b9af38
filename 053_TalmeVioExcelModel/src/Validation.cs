/*
 * Adapts an Excel interop data-validation object to the model's Validation contract. Text and flag
 * properties pass straight through to the wrapped object. Alert style, operator and validation
 * type are translated between the model's enums and Excel's by a switch in each direction. Add and
 * Modify convert their three enum arguments before calling Excel, so a value without a mapping
 * throws ArgumentOutOfRangeException before Excel is touched. All properties, and the Add, Modify
 * and Delete methods, act on the one interop object given to the constructor.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
	public class Validation : TalmeVio.Model.Validation
    {
		/// <summary>
		/// The wrapped interop object. It is not checked for null, so a null passed in fails only
		/// when a member is first used.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Validation _validation;
		public Validation(Microsoft.Office.Interop.Excel.Validation validation)
		{
			_validation = validation;
		}
		#region properties

		public override AlertStyles AlertStyle
		{
			get
			{
				// Reads Excel's style on every call, and any style outside the three mapped ones
				// throws instead of returning a default.
				switch (_validation.AlertStyle)
				{
					case Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop:
						return AlertStyles.Stop;
					case Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertWarning:
						return AlertStyles.Warning;
					case Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertInformation:
						return AlertStyles.Information;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Writes go straight to Excel and no copy is kept here, so the getter always reflects
		/// Excel's current text.
		/// </summary>
		public override string ErrorMessage
		{
			get
			{
				return _validation.ErrorMessage;
			}
			set
			{
				_validation.ErrorMessage = value;
			}
		}

		public override string ErrorTitle
		{
			get
			{
				return _validation.ErrorTitle;
			}
			set
			{
				_validation.ErrorTitle = value;
			}
		}

		/// <summary>
		/// Read-only here. Both formulas change only through Add or Modify, which pass them
		/// together with the type and operator.
		/// </summary>
		public override string Formula1
		{
			get { return _validation.Formula1; ; }
		}

		public override string Formula2
		{
			get { return _validation.Formula2; ; }
		}

		public override bool IgnoreBlank
		{
			get
			{
				return _validation.IgnoreBlank;
			}
			set
			{
				_validation.IgnoreBlank = value;
			}
		}

		public override bool InCellDropdown
		{
			get
			{
				return _validation.InCellDropdown;
			}
			set
			{
				_validation.InCellDropdown = value;
			}
		}

		public override string InputMessage
		{
			get
			{
				return _validation.InputMessage;
			}
			set
			{
				_validation.InputMessage = value;
			}
		}

		public override string InputTitle
		{
			get
			{
				return _validation.InputTitle;
			}
			set
			{
				_validation.InputTitle = value;
			}
		}

		/// <summary>
		/// Excel reports the validation operator with XlFormatConditionOperator values. Eight are
		/// mapped, and any other value throws.
		/// </summary>
		public override Operators Operator
		{
			get
			{
				switch (_validation.Operator)
				{
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween:
						return Operators.Between;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreaterEqual:
						return Operators.GreaterEqual;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreater:
						return Operators.Greater;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlNotEqual:
						return Operators.NotEqual;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlNotBetween:
						return Operators.NotBetween;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlLessEqual:
						return Operators.LessEqual;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlLess:
						return Operators.Less;
					case Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlEqual:
						return Operators.Equal;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		public override bool ShowError
		{
			get
			{
				return _validation.ShowError;
			}
			set
			{
				_validation.ShowError = value;
			}
		}

		/// <summary>
		/// The model calls this ShowInputMessage, while Excel names the same flag ShowInput.
		/// </summary>
		public override bool ShowInputMessage
		{
			get
			{
				return _validation.ShowInput;
			}
			set
			{
				_validation.ShowInput = value;
			}
		}

		/// <summary>
		/// Eight Excel validation types are mapped one-to-one, and any other value throws.
		/// </summary>
		public override Types Type
		{
			get
			{
				switch (_validation.Type)
				{
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateCustom:
						return Types.Custom;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateDate:
						return Types.Date;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateDecimal:
						return Types.Decimal;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateInputOnly:
						return Types.InputOnly;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateList:
						return Types.List;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateTextLength:
						return Types.TextLength;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateTime:
						return Types.Time;
					case Microsoft.Office.Interop.Excel.XlDVType.xlValidateWholeNumber:
						return Types.WholeNumber;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Read-only result from Excel telling whether the validation criteria are currently met.
		/// </summary>
		public override bool Value
		{
			get { return _validation.Value; }
		}

		#endregion
		#region functions

		/// <summary>
		/// All three enums are converted first, so an unmapped value throws before Excel is called.
		/// The formulas are passed unchanged, and Excel decides which of them the chosen type and
		/// operator need.
		/// </summary>
		public override void Add(Types type, AlertStyles alertStyle, Operators validationOperator, string formula1, string formula2)
		{
			var stype = Convert(type);
			var salertStyle = Convert(alertStyle);
			var soperator = Convert(validationOperator);

			_validation.Add(stype, salertStyle, soperator, formula1, formula2);
		}

        /// <summary>
        /// Removes the rule through the wrapped object. This wrapper keeps its reference
        /// afterwards.
        /// </summary>
        public override void Delete()
        {
            _validation.Delete();
        }

        /// <summary>
        /// Uses the same conversions as Add, but changes the existing rule through Excel's Modify
        /// instead of creating a new one.
        /// </summary>
        public override void Modify(Types type, AlertStyles alertStyle, Operators validationOperator, string formula1, string formula2)
		{
			var stype = Convert(type);
			var salertStyle = Convert(alertStyle);
			var soperator = Convert(validationOperator);

			_validation.Modify(stype, salertStyle, soperator, formula1, formula2);
		}

		#endregion

		#region converters

		/// <summary>
		/// Inverse of the Type getter. Each model type maps to exactly one Excel type, so a round
		/// trip returns the value it started with.
		/// </summary>
		private Microsoft.Office.Interop.Excel.XlDVType Convert(Types type)
		{
			switch (type)
			{
				case Types.Custom:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateCustom;
				case Types.Date:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateDate;
				case Types.Decimal:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateDecimal;
				case Types.InputOnly:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateInputOnly;
				case Types.List:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateList;
				case Types.TextLength:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateTextLength;
				case Types.Time:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateTime;
				case Types.WholeNumber:
					return Microsoft.Office.Interop.Excel.XlDVType.xlValidateWholeNumber;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Inverse of the AlertStyle getter. An integer cast to AlertStyles outside the three named
		/// styles throws.
		/// </summary>
		private Microsoft.Office.Interop.Excel.XlDVAlertStyle Convert(AlertStyles alertStyle)
		{
			switch (alertStyle)
			{
				case AlertStyles.Stop:
					return Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop;
				case AlertStyles.Warning:
					return Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertWarning;
				case AlertStyles.Information:
					return Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertInformation;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Inverse of the Operator getter, covering the same eight operators.
		/// </summary>
		private Microsoft.Office.Interop.Excel.XlFormatConditionOperator Convert(Operators validationOperator)
		{
			switch (validationOperator)
			{
				case Operators.Between:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween;
				case Operators.GreaterEqual:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreaterEqual;
				case Operators.Greater:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreater;
				case Operators.NotEqual:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlNotEqual;
				case Operators.NotBetween:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlNotBetween;
				case Operators.LessEqual:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlLessEqual;
				case Operators.Less:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlLess;
				case Operators.Equal:
					return Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlEqual;
				default:
					{
						throw new ArgumentOutOfRangeException();
					}
			}
		}

		#endregion
	}
}
