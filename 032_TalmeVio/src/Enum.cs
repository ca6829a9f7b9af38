namespace TalmeVio
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Shadows System.Enum inside this namespace, so the framework type must be written fully
    /// qualified here.
    /// </summary>
    public static class Enum
    {
        /// <summary>
        /// Convert an enum entry from string to an enum value.
        /// </summary>
        public static T ParseEnum<T>(this String s) where T : struct
        {
            return ParseEnum<T>(s, false);
        }

        public static T ParseEnum<T>(this String s, Boolean IgnoreCase) where T : struct
        {
            return ( T ) System.Enum.Parse(typeof (T), s, IgnoreCase);
        }

        /// <summary>
        /// Returns the values of enum t in the order they are defined in the enum, regardless of their underlying value.
        /// 
        /// When using [Display(Order=x)] in the enum def, they will return according to their Order value; entries without the attribute will be last.
        /// </summary>
        public static Array GetOrderedValues(Type t)
        {
            // GetFields also returns the instance value__ field; the IsStatic filter keeps only
            // enum members.
            return (from field in t.GetFields()
                where field.IsStatic
                let attrs = field.GetCustomAttributes(false)
                let attr = attrs.OfType<DisplayAttribute>().FirstOrDefault()
                let order = attr?.GetOrder()
                let ordinal = order ?? field.MetadataToken
                orderby order.HasValue ? 0 : 1, ordinal
                select field.GetValue(null)).ToArray();
        }

        public static T[] GetOrderedValues<T>()
        {
            return GetOrderedValues(typeof(T)).Cast<T>().ToArray();
        }
    }
}
