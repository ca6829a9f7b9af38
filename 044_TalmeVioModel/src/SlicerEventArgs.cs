using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
	/// <summary>
	/// Arguments for events raised when a slicer is changed.
	/// </summary>
	[Guid("9C571522-DDDF-4144-BF0F-DA62903A3A55")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(ISlicerEventArgs))]
	[ComVisible(true)]
	public class SlicerEventArgs : EventArgs, ISlicerEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SlicerEventArgs"/> class.
		/// </summary>
		/// <param name="slicer">The slicer that the event applies to.</param>
		public SlicerEventArgs(DimensionSlicer slicer)
		{
			// The slicer is stored as given and may be null.
			Slicer = slicer;
		}

		/// <summary>
		/// Gets the slicer that raised the event.
		/// </summary>
		public DimensionSlicer Slicer { get; private set; }

		/// <summary>
		/// This exposes the slicer as object through ISlicerEventArgs, which the class names as its
		/// COM default interface.
		/// </summary>
		object ISlicerEventArgs.Slicer => Slicer;
	}
}
