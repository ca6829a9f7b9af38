using System;
using System.Windows;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Interfaces;

public interface ITaskPaneControl : IUserControl
{
	void Refresh(Workbook book);
    /// <summary>
    /// Returns the first child data container that matches the predicate.
    /// </summary>
    T FindChildControl<T>(Predicate<T> match) where T : IDataContainer;

	/// <summary>
	/// Indicates whether the control should be laid out horizontally or vertically
	/// </summary>
	bool IsHorizontal { set; }
	void Clear();

	/// <summary>
	/// Implementations dispose the pane themselves through this method.
	/// </summary>
	void Dispose();
}
