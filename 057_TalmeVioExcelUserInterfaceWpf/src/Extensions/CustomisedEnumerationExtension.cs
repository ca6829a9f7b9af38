using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Excel.UserInterface.Wpf.Extensions
{
    /// <summary>
    /// EnumerationExtension will not allow us to individually filter the entries, but
    /// derived classes which provide a list of acceptable options can, so we use
    /// this.
    /// </summary>
    public abstract class CustomisedEnumerationExtension<T> : EnumerationExtension
    {
        List<T> _allowedTypes;

        protected abstract List<T> GetAllowedTypes();

        /// <summary>
        /// GetAllowedTypes is virtual and is called from the constructor, so overrides run before
        /// the derived constructor body and must not depend on its fields.
        /// </summary>
        public CustomisedEnumerationExtension()
            : base(typeof(T))
        {
            _allowedTypes = GetAllowedTypes();
        }

        /// <summary>
        /// This interface override finds a list of options it allows, based on
        /// a filter against those already set in the field
        /// </summary>
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // This keeps only the allowed members and orders them by their position in the allowed
            // list, not by enum order; an allowed value that is not a member never appears.
            return (from item in (EnumerationMember[])base.ProvideValue(serviceProvider)
                    where _allowedTypes.Contains((T)item.Value)
                    orderby _allowedTypes.IndexOf((T)item.Value)
                    select item).ToArray();
        }
    }
}
