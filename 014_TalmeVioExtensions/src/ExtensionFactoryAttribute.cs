namespace TalmeVio.Extensions
{
	using System;

	/// <summary>
	/// This attribute indicates a type is an TalmeVio extension factory
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class ExtensionFactoryAttribute : Attribute
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="ExtensionFactoryAttribute"/> class.
		/// </summary>
		public ExtensionFactoryAttribute()
		{
		}
	}
}
