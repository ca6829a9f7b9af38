/*
 * Turns one script parameter, given as a dictionary of string fields, into an editable list item.
 * The constructor reads the name, prompt, data type and value, converts the value to bool, double
 * or string, and builds a matching picker. The bool and numeric pickers report edits back through
 * OnValueChanged, which copies the picker's boxed value into Value; string parameters get a picker
 * without that callback. A string parameter marked as a file can also be filled through PickFile,
 * which opens a file dialog starting from the current path.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Windows.Input;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.ViewModels
{
    public class ExecuteScriptParameterViewModel : ListItemViewModelBase
    {
        private object _value;

        public ExecuteScriptParameterViewModel(ApplicationContext ctx, Dictionary<string, string> parameter) : base(ctx, parameter["SCRIPTPARAM_NAME"], parameter["SCRIPTPARAM_PROMPT"])
        {
            // int.Parse throws on a non-integer type code, and the indexers here throw
            // KeyNotFoundException if the name, prompt, data type or value key is missing.
            var dataType = (DataTypes)int.Parse(parameter["SCRIPTPARAM_DATATYPE"]);
            var value = parameter["SCRIPTPARAM_VALUE"];

            PickFile = new RelayCommand(_ => OpenFilePicker());

            switch (dataType)
            {
                case DataTypes.Boolean:
                    // Any text other than true or false (case ignored) leaves b false, so an
                    // unreadable value becomes false.
                    bool.TryParse(value, out var b);
                    Value = b;
                    Picker = new BoolRangeViewModel(ctx, new BoolVariable(b), true, OnValueChanged);
                    break;
                case DataTypes.Numeric:
                    // NumberStyles.Any with the invariant culture takes a dot as decimal point and
                    // commas as thousands separators, so "1,234.5" gives 1234.5; unparsable text
                    // gives 0.
                    double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d);
                    Value = d;
                    Picker = new DoubleRangeViewModel(ctx, new DoubleVariable(d), true, OnValueChanged);
                    break;
                default:
                    Value = value;
                    Picker = new RangeViewModel(ctx, new StringVariable(value), true);
                    // IsFile is only set in this branch, so it stays false for bool and numeric
                    // parameters; the optional type key must be present and match exactly.
                    IsFile = parameter.TryGetValue("SCRIPTPARAM_TYPE", out var type) && type == "SCRIPTPARAMTYPE_FILE";
                    break;
            }

            // Since IsFile is false outside the string branch, IsString is true for bool and
            // numeric parameters as well as for non-file strings.
            IsString = !IsFile;
        }

        public ICommand PickFile { get; private set; }

        private void OpenFilePicker()
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                try
                {
                    // Only a string Value can seed the dialog: an existing file opens at its
                    // folder, an existing folder opens itself, and anything else keeps the
                    // dialog's default.
                    if (Value is string s)
                    {
                        // Folder for dialog... file or directory
                        if (File.Exists(s))
                            openFileDialog.InitialDirectory = Path.GetDirectoryName(s);
                        else if (Directory.Exists(s))
                            openFileDialog.InitialDirectory = s;
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure while probing the path is logged and the dialog still opens.
                    this.Logger.Error(ex, "Error setting up OpenFileDialog");
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    Value = openFileDialog.FileName;
                }
            }
        }

        public bool IsFile { get; private set; }

        public bool IsString { get; private set; }

        public object Value
        {
            get => _value;
            set => CompareAndUpdate(ref _value, value);
        }

        public RangeViewModel Picker { get; private set; }

        private void OnValueChanged(IVariable v)
        {
            Value = v?.BoxedValue;
        }
    }
}
