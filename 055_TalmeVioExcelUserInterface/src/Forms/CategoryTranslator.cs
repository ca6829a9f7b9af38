/*
 * Marks a property's property-grid category by resource key; the shown category text is looked up
 * in the text resources with ampersands removed.
 */
using System;
using System.Text;

namespace TalmeVio.Excel.UserInterface.Forms
{
	[AttributeUsage(AttributeTargets.Property)]
	class CategoryTranslator : System.ComponentModel.CategoryAttribute
	{
		public CategoryTranslator(string value)
			: base(value)
		{ }

		protected override string GetLocalizedString(string value)
		{
			return Resources.TextResources.GetString(value).Replace("&", "");
		}
	}
}
