namespace TalmeVio.Extensions
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a Widget Extension Object
	/// </summary>
	public interface IWidget
	{
		/// <summary>
		/// Gets a unique Guid that represents the type of this widget, e.g. every Query Widget has the same TypeGuid even if they have different names
		/// </summary>
		Guid TypeGuid { get; }

		/// <summary>
		/// Gets the location of the widget in the UI context menu, e.g. @"Analysis\Other" will place this in the Analysis/Other context menu
		/// </summary>
		string Path { get; }

		/// <summary>
		/// Gets the name of the widget as it appears in the UI
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Gets the description of the widget that is the tooltip in the UI
		/// </summary>
		string Description { get; }

		/// <summary>
		/// Gets the input(s) to this widget. 
		/// </summary>
		IEnumerable<WidgetParameter> Inputs { get; }

		/// <summary>
		/// Gets the output(s) of this widget. 
		/// </summary>
		IEnumerable<WidgetParameter> Outputs { get; }

		/// <summary>
		/// Invoked when [changed].
		/// </summary>
		/// <param name="data">The data.</param>
		void Changed(string data);

		/// <summary>
		/// Method used to supply the Widgets Inputs.
		/// </summary>
		/// <param name="name">The name matching a name from the Inputs Parameter list.</param>
		/// <param name="value">The value, usually Global Parameter Value.</param>
		void SetInput(string name, object value);

		/// <summary>
		/// Method used to supply the Widgets MultiValue Inputs.
		/// </summary>
		/// <param name="name">The name matching a name from the Inputs Parameter list which must have the <see cref="WidgetParameter.MultiValue"/> set to true.</param>
		/// <param name="value">The value, usually Global Parameter Value.</param>
		void SetInput(string name, object[] value);

		/// <summary>
		/// Gets the output.
		/// </summary>
		/// <param name="name">The name from Outputs List that matches the required output.</param>
		/// <returns>The object to use as the output value of the given output named</returns>
		object GetOutput(string name);
	}
}
