using System;
using System.Runtime.InteropServices;

namespace TalmeVio.Model
{
    /// <summary>
    /// Arguments for events raised when a floating object is changed.
    /// </summary>
	[Guid("1F45C752-E353-447E-9224-43C96766AB36")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IFloatingObjectEventArgs))]                  
	[ComVisible(true)]
	public class FloatingObjectEventArgs : EventArgs,
        IFloatingObjectEventArgs
    {
        /// <summary>
        /// Constructor for FloatingObjectEventArgs
        /// </summary>
        /// <param name="fo"></param>
        public FloatingObjectEventArgs(IFloatingObject fo)
        {
            // The floating object is stored as given. It is typed by interface, so any
            // IFloatingObject implementation can be passed.
            FloatingObject = fo;
        }

        /// <summary>
        /// The floating object that the event concerns
        /// </summary>
        public IFloatingObject FloatingObject
        {
            get;
            private set;
        }

        /// <summary>
        /// The interface member returns the same object as the typed property, untyped.
        /// </summary>
        object IFloatingObjectEventArgs.FloatingObject =>
            FloatingObject;
    }

	/// <summary>
	/// Arguments for events raised when a picture link is changed.
	/// </summary>
	[Guid("2FDB8AE3-7442-4B3E-A73D-AA49B175FD5A")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IPictureLinkEventArgs))]
	[ComVisible(true)]
	public class PictureLinkEventArgs : EventArgs,
		IPictureLinkEventArgs
	{
		/// <summary>
		/// Constructor for PictureLinkEventArgs.
		/// </summary>
		/// <param name="pl"></param>
		public PictureLinkEventArgs(PictureLink pl)
		{
			// The picture link is stored as given and cannot be changed after construction.
			this.PictureLink = pl;
		}

		/// <summary>
		/// The picture link that the event concerns
		/// </summary>
		public PictureLink PictureLink
		{
			get;
			private set;
		}

		/// <summary>
		/// The interface member returns the same instance as the typed property, exposed as object.
		/// </summary>
		object IPictureLinkEventArgs.PictureLink => 
			this.PictureLink;
	}
}
