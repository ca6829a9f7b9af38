/*
 * Backs an input box that holds either a worksheet range or a typed literal (string, double, bool
 * or int). Typed text goes through the Value setter into CheckTypedAddress. That method first
 * tries to resolve the text as an address or defined name, and otherwise parses it according to
 * the Is*Variable flag a subclass sets after the base constructor. SetRange refreshes bindings and
 * notifies the range and value callbacks. The typed setters call the virtual OnValueChanged, which
 * subclasses override to report their own variable types. Every constructor calls SetCommands to
 * wire the picker and key commands.
 */
using System.Linq;
using System;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel
{
    public class RangeViewModel : ViewModelBase
    {
        private bool _isSingleSelect;
        private bool _textboxVisible = true;

        /// <summary>
        /// SetRange calls this with the new range. Only the range constructor assigns it, and only
        /// after its own initial SetRange, so the initial range is not reported.
        /// </summary>
        protected Action<TalmeVio.Model.Range> _rangeChanged;
        /// <summary>
        /// Receives updates from SetRange, CheckTypedAddress and subclass OnValueChanged. The value
        /// constructor assigns it only after loading the initial value, so loading never calls it.
        /// </summary>
        protected Action<IVariable> _valueChanged;
        private bool _autoPickAllData;
        private bool _useRange;
        /// <summary>
        /// Set by any key other than Return and cleared by Return or CheckRange; it also decides
        /// whether CheckRange can execute.
        /// </summary>
        private bool _addressEdited;
        private bool? _boolValue;
        private double? _doubleValue;
        private int? _intValue;
        private string _stringValue;

        // Seems odd but you can set a string OR a range initially, so keep the
        // string but use the range property so if we have a range then we are
        // using it.
        public Range Range { get; private set; }

        /// <summary>
        /// Subclasses set these only after the base constructor returns. While the base constructor
        /// runs, all of them are false, so SetRange there neither picks typed range variables nor
        /// clears typed values.
        /// </summary>
        internal bool IsStringVariable { get; set; }
        internal bool IsDoubleVariable { get; set; }
        internal bool IsBoolVariable { get; set; }
        internal bool IsIntVariable { get; set; }

        /// <summary>
        /// If true then use a typed variable for cache
        /// This has the side effect that when there's a change the value
        /// is regenerated so changes made by the user are discarded.
        /// </summary>
        internal bool UseTypedRangeVariablesInChangeEvent { get; set; } = false;

        /// <summary>
        /// Range and UseRange are set and all bindings refreshed (a null property name) before the
        /// callbacks run, so handlers see the new state. A null range sends a null IVariable to the
        /// value callback.
        /// </summary>
        public virtual void SetRange(Range range)
        {
            this.Range = range;
            this.UseRange = (range != null);

            OnPropertyChanged(null);

            if (this._rangeChanged != null)
            {
                this._rangeChanged(range);
            }

            if (this._valueChanged != null)
            {
                IVariable value = null;

                if (range != null)
                {
                    // Only double and int boxes with UseTypedRangeVariablesInChangeEvent get
                    // DoubleRangeVariable or IntRangeVariable. Every other case, bool included, is
                    // reported as a StringRangeVariable.
                    if (UseTypedRangeVariablesInChangeEvent && (IsDoubleVariable || IsIntVariable))
                    {
                        if (IsDoubleVariable)
                        {
                            value = new DoubleRangeVariable(range);
                        }
                        else if (IsIntVariable)
                        {
                            value = new IntRangeVariable(range);
                        }
                    }
                    else
                    {
                        value = new StringRangeVariable(range);
                    }
                }

                this._valueChanged(value);
            }

            // Typed values are cleared after the callbacks, and their setters call OnValueChanged
            // if a value was held. A subclass may therefore report the range twice: a double box
            // holding 3 reports it here and again through DoubleValue = null. BoolValue is not
            // cleared.
            if (range != null)
            {
                if (IsStringVariable)
                {
                    this.StringValue = null;
                }

                if (IsDoubleVariable)
                {
                    this.DoubleValue = null;
                }

                if (IsIntVariable)
                {
                    this.IntValue = null;
                }
            }
        }

        public bool IsSingleSelect
        {
            get => _isSingleSelect;
            set
            {
                if (_isSingleSelect != value)
                {
                    _isSingleSelect = value;
                    OnPropertyChanged(nameof(IsSingleSelect));
                }
            }
        }

        /// <summary>
        /// Each if tests one variable type, so only the matching value is loaded, and a null or
        /// unmatched value leaves everything empty. SetCommands then sets UseRange from Range,
        /// which subclass constructors overwrite.
        /// </summary>
        public RangeViewModel(ApplicationContext ctx, IVariable value, bool isSingleSelect = false,
                              Action<IVariable> valueChanged = null, bool autoPickAllData = false, bool acceptSingleCellOnly = false) : base(ctx)
        {
            if (value is RangeVariable)
            {
                SetRange(((RangeVariable)value).Range);
            }

            if (value is StringVariable)
            {
                this.StringValue = ((StringVariable)value).Value;
            }

            if (value is DoubleVariable)
            {
                this.DoubleValue = ((DoubleVariable)value).Value;
            }

            if (value is BoolVariable)
            {
                this.BoolValue = ((BoolVariable)value).Value;
            }

            if (value is IntVariable)
            {
                this.IntValue = ((IntVariable)value).Value;
            }

            this._valueChanged = valueChanged;
            SetCommands(isSingleSelect);

            _autoPickAllData = autoPickAllData;
        }

        public bool UseRange
        {
            get => _useRange;
            set
            {
                if (this.UseRange != value)
                {
                    _useRange = value;
                    OnPropertyChanged(nameof(UseRange));
                }
            }
        }

        /// <summary>
        /// acceptSingleCellOnly (here and above) is taken as given: the picker accepts any range, one
        /// cell or more. It is nullable here so that it never takes the place of isSingleSelect below.
        /// </summary>
        public RangeViewModel(ApplicationContext ctx, Range range, bool? acceptSingleCellOnly) : this(ctx, range)
        {
        }

        /// <summary>
        /// SetRange runs before the callback is stored, so the initial range is not reported. With
        /// no type flag set, later typed text takes the string branch of CheckTypedAddress.
        /// </summary>
        public RangeViewModel(ApplicationContext ctx, Range range, bool isSingleSelect = false, Action<TalmeVio.Model.Range> rangeChanged = null) : base(ctx)
        {
            SetRange(range);
            this._rangeChanged = rangeChanged;
            SetCommands(isSingleSelect);
            IsStringVariable = false;
        }

        public RangeViewModel(ApplicationContext ctx, bool isSingleSelect) : base(ctx)
        {
            SetCommands(isSingleSelect);
        }

        /// <summary>
        /// CheckRange can execute only while AddressEdited is true. UseRange is reset from Range,
        /// matching what SetRange would give.
        /// </summary>
        private void SetCommands(bool isSingleSelect)
        {
            this.IsSingleSelect = isSingleSelect;
            KeyPressed = new RelayCommand((p) => OnKeyPressed(p));
            CheckRange = new RelayCommand((p) => OnCheckRange(), (p) => AddressEdited);
            PickRange = new RelayCommand((p) => OnPickRange());
            this.UseRange = (this.Range != null);
        }

        /// <summary>
        /// Return commits the edit: it clears AddressEdited and writes the key's current text
        /// through the Value setter, which parses it. Any other key, or a parameter that is not a
        /// KeyEventViewModel, only marks the address as edited.
        /// </summary>
        private void OnKeyPressed(object param)
        {
            KeyEventViewModel key = param as KeyEventViewModel;
            if (key != null && key.Key == Key.Return)
            {
                OnCheckRange();
                this.Value = key.CurrentValue.ToString();
            }
            else
            {
                this.AddressEdited = true;
            }
        }

        private void OnCheckRange()
        {
            this.AddressEdited = false;
        }

        /// <summary>
        /// The dialog is seeded with the current selection and settings. The chosen range is read
        /// back in the second callback and applied only when ShowDialog returns true, so a
        /// cancelled or null result keeps the old range.
        /// </summary>
        private void OnPickRange()
        {
            Range range = null;
            if (FormExtensions.ShowDialog<IRangePicker>(
                f =>
                {
                    f.SingleSelect = IsSingleSelect;
                    f.AutoPickAllData = _autoPickAllData;
                    f.Selection = this.Range;
                },
                f => range = f.Selection).GetValueOrDefault())
            {
                SetRange(range);
            }
        }


        public bool AddressEdited
        {
            get => _addressEdited;
            set
            {
                if (_addressEdited != value)
                {
                    _addressEdited = value;
                    OnPropertyChanged(nameof(AddressEdited));
                }
            }
        }

        public ICommand PickRange { get; set; }

        public ICommand CheckRange { get; set; }

        public ICommand KeyPressed { get; set; }

        public bool AllowNull { get; set; }

        public bool IsFormula { get; set; }

        // This is definitely a sign that this should have been make into new classes for BoolRange etc. but for
        // now here is the virtual function and override
        protected virtual void OnValueChanged()
        {
            // Don't do anything in default case
        }

        public bool? BoolValue
        {
            get => _boolValue;
            set
            {
                // OnValueChanged runs only when CompareAndUpdate returns true, so assigning an
                // equal value again does not notify subclasses; the other typed setters follow the
                // same rule.
                if (this.CompareAndUpdate(ref this._boolValue, value))
                {
                    OnValueChanged();
                }
            }
        }

        public double? DoubleValue
        {
            get => _doubleValue;
            set
            {
                if (this.CompareAndUpdate(ref this._doubleValue, value))
                {
                    OnValueChanged();
                }
            }
        }

        public int? IntValue
        {
            get => _intValue;
            set
            {
                if (this.CompareAndUpdate(ref this._intValue, value))
                {
                    OnValueChanged();
                }
            }
        }

        public string StringValue
        {
            get => _stringValue;
            set
            {
                if (this.CompareAndUpdate(ref this._stringValue, value))
                {
                    OnValueChanged();
                }
            }
        }

        private string _numFmt;
        public string Value
        {
            // The order of precedence is Range, DoubleValue, BoolValue, IntValue, then a non-empty
            // StringValue, so a typed value is never shown while a range is set.
            get
            {
                if (this.Range != null)
                {
                    // A named range that has a name shows as =Name; any other range shows its
                    // address from GetAddress(true, true, true).
                    if (this.Range is NamedRange && !string.IsNullOrEmpty(this.Range.Name))
                    {
                        return "=" + this.Range.Name;
                    }
                    else
                    {
                        return this.Range.GetAddress(true, true, true);
                    }
                }
                else if (DoubleValue != null)
                {
                    // NumberFormat is a .NET format string: with "0.00", 1.5 shows as 1.50;
                    // without it, the default ToString is used.
                    if (NumberFormat != null)
                    {
                        return DoubleValue.Value.ToString(NumberFormat);
                    }

                    return DoubleValue.ToString();
                }
                else if (BoolValue.HasValue)
                {
                    return BoolValue.ToString();
                }
                else if (IntValue != null)
                {
                    if (NumberFormat != null)
                    {
                        return IntValue.Value.ToString(NumberFormat);
                    }

                    return IntValue.ToString();
                }
                else if (!string.IsNullOrEmpty(StringValue))
                {
                    // Must be string variable
                    if (IsFormula)
                    {
                        // Formula text gets exactly one leading "=", so A1 becomes =A1 and =A1
                        // stays as it is. Plain text is wrapped in double quotes, so abc shows as
                        // "abc", and the string branch of CheckTypedAddress strips those quotes on
                        // input.
                        return (StringValue.StartsWith("=") ? "" : "=") + StringValue;
                    }

                    return "\"" + StringValue + "\"";
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // A null value only refreshes alignment. Otherwise IsFormula is recomputed from
                // the raw text, and Value is announced again only when CheckTypedAddress returns
                // true. Parsed literals raise their own notifications inside that method.
                if (value != null)
                {
                    IsFormula = ContainsReference(value);
                    if (CheckTypedAddress(value))
                    {
                        OnPropertyChanged("Value");
                    }
                }

                OnPropertyChanged("HorizontalContentAlignment");
            }
        }

        /// <summary>
        /// Resolves the text as the first part of CheckTypedAddress does, but calls SetRange only
        /// in the allowed-empty case. Returns true when the text is an address or a defined name.
        /// </summary>
        private bool ElementIsReference(string strText)
        {
            if (strText.IsNullOrEmpty() && this.AllowNull)
            {
                this.SetRange(null);
                return true;
            }

            Range range = Workbook.ActiveWorksheet.EvaluateRangeAndDollaring(strText);
            if (range == null && Name.TryGetName(Workbook, strText.TrimStart('='), out IName name, out string sheetName, out Name.Scopes theScope))
            {
                range = name.RefersToRange;
            }

            if (range != null)
            {
                if (TryGetNamedRange(strText, range.Worksheet, out var nr))
                {
                    range = nr;
                }

                return true;
            }

            return false;
        }

        protected bool ContainsReference(string value)
        {
            bool isFormula = false;

            if (value != null)
            {
                // A leading "=" always counts as a formula. Otherwise, an int evaluation result
                // means a plain number, and the method returns false.
                isFormula = value.StartsWith("=");
                if (!isFormula)
                {
                    var eval = this.Workbook.ActiveWorksheet.EvaluateValue(value);
                    if (!(eval is int))
                    {
                        if (eval != null)
                        {
                            // Quoted text stays literal. For other text, a result whose ToString
                            // differs from the input counts as a formula.
                            if (!value.StartsWith("\""))
                            {
                                isFormula = this.Workbook.ActiveWorksheet.EvaluateValue(value).ToString() != value;
                            }
                        }
                        else
                        {
                            // It it a range ? then it should be a formula, but the user might have just typed A1
                            eval = this.Workbook.ActiveWorksheet.EvaluateRange(value);
                            // When evaluation gives null, text that resolves to a range with Row
                            // >= 0 counts as a reference, so typing A1 without "=" still sets
                            // IsFormula.
                            if (eval as TalmeVio.Model.Range != null)
                            {
                                isFormula = ((TalmeVio.Model.Range)eval).Row >= 0;
                            }
                        }
                    }
                }
            }

            return isFormula;
        }

        public string NumberFormat
        {
            get => _numFmt;
            set
            {
                if (value != this.NumberFormat)
                {
                    _numFmt = value;
                    OnPropertyChanged("NumberFormat");
                }
            }
        }

        /// <summary>
        /// Returns true only when the text became a range or was an empty entry with AllowNull.
        /// Literal branches return false even when parsing succeeds, and report through
        /// _valueChanged themselves.
        /// </summary>
        public bool CheckTypedAddress(string strText)
        {
            if (strText.IsNullOrEmpty() && this.AllowNull)
            {
                this.SetRange(null);
                return true;
            }

            // The text is first evaluated as an address. Failing that, it is looked up as a
            // defined name with any leading "=" removed.
            Range range = Workbook.ActiveWorksheet.EvaluateRangeAndDollaring(strText);
            if (range == null && Name.TryGetName(Workbook, strText.TrimStart('='), out IName name, out string sheetName, out Name.Scopes theScope))
            {
                range = name.RefersToRange;
            }

            if (range != null)
            {
                // A matching defined name replaces the plain range with a NamedRange, so Value
                // then shows it as =Name rather than as an address.
                if (TryGetNamedRange(strText, range.Worksheet, out var nr))
                {
                    range = nr;
                }

                this.SetRange(range);
                return true;
            }

            if (this.IsDoubleVariable)
            {
                // Range is cleared directly rather than through SetRange, so UseRange and the
                // range callback are left untouched in every literal branch.
                this.Range = null;

                // Parses with the workbook culture first, then the invariant culture, so both
                // "1,5" and "1.5" can be accepted where the workbook uses a comma decimal. Thousands
                // separators are allowed only in a last pass, so "1.5" is not read as 15 there.
                if (double.TryParse(strText, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, Context.Workbook.CurrentCulture, out double value) ||
                    double.TryParse(strText, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value) ||
                    double.TryParse(strText, System.Globalization.NumberStyles.Any, Context.Workbook.CurrentCulture, out value))
                {
                    // The explicit invoke reports the number even when the setter saw no change.
                    // When it did change, a subclass OnValueChanged has already reported it once.
                    // A failed parse sets DoubleValue to null.
                    this.DoubleValue = value;
                    // These are here rather than in the DoubleAmount as that's not set when the edit event is raised.
                    this.OnPropertyChanged(nameof(this.Value));
                    this.OnPropertyChanged(nameof(this.DoubleValue));
                    _valueChanged?.Invoke(new DoubleVariable(value));
                }
                else
                {
                    this.DoubleValue = null;
                }
            }
            else if (this.IsBoolVariable)
            {
                this.Range = null;

                // bool.TryParse accepts true or false in any letter case and ignores surrounding
                // white space; anything else, such as yes or 1, clears BoolValue.
                if (bool.TryParse(strText, out bool value) || bool.TryParse(strText, out value))
                {
                    this.BoolValue = value;
                    // These are here rather than in the DoubleAmount as that's not set when the edit event is raised.
                    this.OnPropertyChanged(nameof(this.Value));
                    this.OnPropertyChanged(nameof(BoolValue));
                    _valueChanged?.Invoke(new BoolVariable(value));
                }
                else
                {
                    this.BoolValue = null;
                }
            }
            else if (this.IsIntVariable)
            {
                this.Range = null;

                // NumberStyles.Any allows group separators and a decimal point, but only a zero
                // fraction parses. In the invariant culture, 1,000 gives 1000 and 3.0 gives 3,
                // while 3.5 is rejected there.
                if (int.TryParse(strText, System.Globalization.NumberStyles.Any, Context.Workbook.CurrentCulture, out int value) ||
                    int.TryParse(strText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    this.IntValue = value;
                    // These are here rather than in the DoubleAmount as that's not set when the edit event is raised.
                    this.OnPropertyChanged(nameof(this.Value));
                    this.OnPropertyChanged(nameof(this.IntValue));
                    _valueChanged?.Invoke(new IntVariable(value));
                }
                else
                {
                    this.IntValue = null;
                }
            }
            else
            {
                this.Range = null;
                // Trim removes every leading and trailing quote, so "abc" becomes abc; text
                // without a leading quote is kept exactly as typed.
                if (strText.StartsWith("\""))
                {
                    this.StringValue = strText.Trim('"');
                }
                else
                {
                    this.StringValue = strText;
                }

                // The callback always gets a StringVariable here, even if the StringValue setter
                // already reported the same text through OnValueChanged.
                _valueChanged?.Invoke(new StringVariable(this.StringValue));
            }

            return false;
        }


        /// <summary>
        /// Matches names case-insensitively. Text with "!" is searched in the sheet's names with
        /// worksheet scope, and other text in the workbook's names with scope 0. Text containing
        /// "$" is never matched, and any exception during lookup leaves nr null.
        /// </summary>
        private bool TryGetNamedRange(string address, Worksheet sheet, out NamedRange nr)
        {
            string workingAddress = address.TrimStart('=');
            nr = null;
            if (!workingAddress.Contains("$"))
            {
                Name.Scopes scope = 0;
                IName name = null;
                try
                {
                    if (workingAddress.Contains("!"))
                    {
                        // This a sheet local name
                        name = sheet.Names[workingAddress, StringComparison.CurrentCultureIgnoreCase];
                        scope = Name.Scopes.Worksheet;
                    }
                    else
                    {
                        // A global one
                        name = sheet.Workbook.Names[workingAddress, StringComparison.CurrentCultureIgnoreCase];
                    }

                    if (name != null)
                    {
                        nr = new NamedRange(name.RefersToRange.Worksheet, name.Name, scope);
                    }
                }
                catch
                {
                }
            }

            return nr != null;
        }

        /// <summary>
        /// Right-aligns only a double or int box that holds a number and has no range, such as 42
        /// in an int box. Ranges, text, booleans and empty boxes are left-aligned.
        /// </summary>
        public HorizontalAlignment HorizontalContentAlignment
        {
            get
            {
                if ((this.IsDoubleVariable) && (this.Range == null))
                {
                    if (this.DoubleValue != null)
                    {
                        return HorizontalAlignment.Right;
                    }
                }

                if ((this.IsIntVariable) && (this.Range == null))
                {
                    if (this.IntValue != null)
                    {
                        return HorizontalAlignment.Right;
                    }
                }

                return HorizontalAlignment.Left;
            }
        }

        public bool TextboxVisible
        {
            get => _textboxVisible;
            set => this.CompareAndUpdate(ref this._textboxVisible, value);
        }
    }
}
