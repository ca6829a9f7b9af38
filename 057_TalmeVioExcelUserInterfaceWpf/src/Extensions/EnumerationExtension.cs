using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace TalmeVio.Excel.UserInterface.Wpf.Extensions
{
    /// <summary>
    /// Markup extension listing the members of an enum, each with its value and its description (the member's
    /// [Description], else its name), for drop-downs bound in XAML.
    /// </summary>
    public class EnumerationExtension : MarkupExtension
    {
        private readonly Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            _enumType = Nullable.GetUnderlyingType(enumType) ?? enumType;
        }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return System.Enum.GetValues(_enumType).Cast<object>()
                .Select(value => new EnumerationMember { Value = value, Description = GetDescription(value) })
                .ToArray();
        }

        private string GetDescription(object value)
        {
            var field = _enumType.GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute != null ? attribute.Description : value.ToString();
        }

        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }
    }
}
