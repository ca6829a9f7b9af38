/*
 * Marks a property's display name by resource key; each read of DisplayName looks the key up in
 * the text resources.
 */
using System;
using System.Text;

namespace TalmeVio.Excel.UserInterface.Forms
{
	[AttributeUsage(AttributeTargets.Property)]
	class DisplayNameTranslator : System.ComponentModel.DisplayNameAttribute
	{
		public DisplayNameTranslator(string value)
		: base(value)
		{
		}
		public override string DisplayName
		{
			get
			{
				return Resources.TextResources.GetString(base.DisplayName);
			}
		}
	}
}
