using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace TalmeVio.Excel.UserInterface.Wpf.Convertors
{
    /// <summary>
    /// Shows one entry of a string dictionary in a binding: the value under the key given as the converter parameter
    /// (a member property of a search result), or nothing when the key is missing.
    /// </summary>
    public class DictionaryItem : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is IDictionary<string, string> dict && parameter is string key && dict.TryGetValue(key, out string item) ? item : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
