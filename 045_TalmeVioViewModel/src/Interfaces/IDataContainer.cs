using System;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.PowerBI;

namespace TalmeVio.ViewModel.Interfaces;

/// <summary>
/// Base contract for floating, sheet-embedded data controls.
/// </summary>
public interface IDataContainer : IFloatingUserControl
{
	event EventHandler DataChanged;
	event EventHandler Deleted;
	/// <summary>
	/// The Guid identifies the object being copied.
	/// </summary>
	event EventHandler<EventArgs<Guid>> Copy;
	event EventHandler MoveSizeToggled;
	event EventHandler UpdateSize;
	/// <summary>
	/// The handler returns the top-left cell through the event arguments.
	/// </summary>
	event EventHandler<EventArgsWithReturnValue<Range>> GetTopLeftCell;
	/// <summary>
	/// Asks the host to enlarge the shape by the given size.
	/// </summary>
	event EventHandler<EventArgs<SizeF>> IncreaseShapeSize;
	event EventHandler UpdatePlacement;

	/// <summary>
	/// Raised when a link needs to be activated.
	/// </summary>
	event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;

	event EventHandler PrintObjectChanged;

	/// <summary>
	/// Specifies what happens when user control is moved. Note: Does not cause the user control to move!
	/// </summary>
	/// <param name="pos">Position of the user control in points</param>
	void OnMove(PointF pos);

	/// <summary>
	/// Specifies what happens when user control is resized. Note: Does not cause the user control to resize!
	/// </summary>
	/// <param name="size">A size containing the user controls defined size in points</param>
	void OnResize(SizeF size);

	/// <summary>
	/// Draws the control for printing; AfterPrintUserControl runs after that.
	/// </summary>
	bool PrintUserControl(Graphics g);
	void AfterPrintUserControl(Graphics g, bool fromResize);

	bool IsMoveSizeEnabled { get; set; }
	bool IsEmbeddedInSheet { get; set; }
	/// <summary>
	/// The floating object that hosts the control.
	/// </summary>
	IFloatingObject FloatingObject { get; }

	bool FillWindow { get; }

	/// <summary>
	/// Returns whether the control was deleted.
	/// </summary>
	bool Delete();

	bool PrintObject { get; }

	/// <summary>
	/// Finds the control with the given Guid in a workbook.
	/// </summary>
	IDataContainer GetControl(Workbook book, Guid guid);

	/// <summary>
	/// Receives parent-notify window messages passed on by the host.
	/// </summary>
	void OnParentNotify(IntPtr hWnd, int msg, IntPtr lParam, IntPtr wParam);
}
