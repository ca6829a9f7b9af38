using System.Collections.Generic;

namespace TalmeVio.View
{
	/// <summary>
	/// Named Set metadata
	/// </summary>
	public class NamedSetMetadata : IOrderedMetadata, IDisplayFolderedMetadata
	{
		private readonly string _uniqueName;
		/// <summary>
		/// Unique Name of this Set
		/// </summary>
		public string UniqueName
		{
			get { return _uniqueName; }
		}

		private readonly string _caption;
		/// <summary>
		/// Caption of this Set
		/// </summary>
		public string Caption
		{
			get { return _caption; }
		}

		private readonly string _dimensions;
		/// <summary>
		/// The dimensions this Set applies to
		/// </summary>
		public string Dimensions
		{
			get { return _dimensions; }
		}

		/// <summary>
		/// Workaround XC-1698. Not SSAS (never has been) so don't try reading the position here.
		/// </summary>
		public int? Ordinal
		{
			// Always null, so sorting on ordinal has no position to use for named sets.
			get { return null; }
		}

		private readonly string _displayFolder;
		/// <summary>
		/// The DisplayFolder that this Set belongs to
		/// </summary>
		public string DisplayFolder
		{
			get
			{
				return _displayFolder;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="metadata">Dictionary of properties to populate this object with</param>
		public NamedSetMetadata(Dictionary<string, string> metadata)
		{
            // Each missing property becomes an empty string, so none of these getters returns null
            // for objects made by this constructor.
            if(!metadata.TryGetValue("SET_NAME", out _uniqueName))
            {
                _uniqueName = string.Empty;
            }

            if (!metadata.TryGetValue("SET_CAPTION", out _caption))
            {
                _caption = string.Empty;
            }

            if (!metadata.TryGetValue("DIMENSIONS", out _dimensions))
            {
                _dimensions = string.Empty;
            }

            if(!metadata.TryGetValue("SET_DISPLAY_FOLDER", out _displayFolder))
            {
                _displayFolder = string.Empty;
            }
		}

		//Used for creating a "NONE" workaround object in the ListControl.
		//Used to select the dummy NONE set, and it has to be tidied up in some way!
		internal NamedSetMetadata(string uniqueName, string caption)
		{
			_uniqueName = uniqueName;
			_caption = caption;
		}
	}
}
