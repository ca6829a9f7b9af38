using System;
using System.ComponentModel;

namespace TalmeVio.Resources
{
    /// <summary>
    /// A display name looked up in the text resources under the given key, in the current
    /// language, each time it is read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
    public class LocalisedDisplayNameAttribute : DisplayNameAttribute
    {
        public LocalisedDisplayNameAttribute(string resourceKey) : base(resourceKey) { }

        public override string DisplayName => TextResources.GetString(DisplayNameValue);
    }

    /// <summary>
    /// A description looked up in the text resources under the given key, in the current
    /// language, each time it is read.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalisedDescriptionAttribute : DescriptionAttribute
    {
        public LocalisedDescriptionAttribute(string resourceKey) : base(resourceKey) { }

        public override string Description => TextResources.GetString(DescriptionValue);
    }
}
