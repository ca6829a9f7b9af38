namespace TalmeVio.Extensions
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A slicer on a worksheet; its members are IMember instances, whose hierarchy order is not
	/// meaningful here.
	/// </summary>
	public interface ISlicer
	{
		/// <summary>
		/// Gets the Unique ID of the slicer
		/// </summary>
		/// <value>The unique id.</value>
		Guid Guid { get; }

		/// <summary>
		/// Gets the visual name of the slicer
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Gets a value indicating whether [multi select] is allowed.
		/// </summary>
		/// <value><c>true</c> if [multi select] is allowed; otherwise, <c>false</c>.</value>
		bool MultiSelect { get; }

		/// <summary>
		/// Gets the available members.
		/// </summary>
		/// <value>The available members.</value>
		IEnumerable<IMember> AvailableMembers { get; }

		/// <summary>
		/// Gets the selected members.
		/// </summary>
		/// <value>The selected members.</value>
		IEnumerable<IMember> SelectedMembers { get; }
	}
}
