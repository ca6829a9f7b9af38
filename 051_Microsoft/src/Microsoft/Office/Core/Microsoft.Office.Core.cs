/*
 * Declares COM interop types for Office theme color schemes and custom task pane events, so that
 * managed code can call into the underlying COM objects and receive their callbacks. Because of
 * the TypeIdentifier attributes, the runtime treats these types as equivalent to identically
 * identified types in other assemblies.
 */
namespace Microsoft.Office.Core
{
	/// <summary>
	/// ComImport with this Guid binds the interface to the COM interface of that ID, and the
	/// runtime forwards calls to the COM object.
	/// </summary>
	[global::System.Runtime.InteropServices.ComImport]
	[global::System.Runtime.InteropServices.TypeIdentifier]
	[global::System.Runtime.InteropServices.Guid("000C03A2-0000-0000-C000-000000000046")]
	[global::System.Reflection.DefaultMember("Colors")]
	public interface ThemeColorScheme : global::System.Collections.IEnumerable, _IMsoDispObj
	{
		/// <summary>
		/// DispId(0) marks Colors as the default dispatch member, matching DefaultMember above, so
		/// late-bound callers can index the scheme directly.
		/// </summary>
		[global::System.Runtime.InteropServices.DispId(0)]
		[return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
		ThemeColor Colors(
			[global::System.Runtime.InteropServices.In] MsoThemeColorSchemeIndex Index);
	}

	/// <summary>
	/// Handler for dock position changes; it receives the pane whose state changed.
	/// </summary>
	[global::System.Runtime.InteropServices.TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core._CustomTaskPaneEvents_DockPositionStateChangeEventHandler")]
	public delegate void _CustomTaskPaneEvents_DockPositionStateChangeEventHandler(
		[global::System.Runtime.InteropServices.In][global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)] CustomTaskPane CustomTaskPaneInst);

	/// <summary>
	/// Handler for visibility changes, with the same single pane argument as the dock handler.
	/// </summary>
	[global::System.Runtime.InteropServices.TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core._CustomTaskPaneEvents_VisibleStateChangeEventHandler")]
	public delegate void _CustomTaskPaneEvents_VisibleStateChangeEventHandler(
		[global::System.Runtime.InteropServices.In][global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)] CustomTaskPane CustomTaskPaneInst);
}
