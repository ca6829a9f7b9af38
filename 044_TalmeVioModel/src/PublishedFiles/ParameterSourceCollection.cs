using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents the list of urls stored in the Parameters folder, for parameter prompting on web and batches
	/// </summary>
	public class ParameterSourceCollection : SerialisableObjectCollection<ParameterSource>
	{
		/// <summary>
		/// Constructor for ParameterSourceCollection class
		/// </summary>
		public ParameterSourceCollection() : base("paramsources")
		{
		}
	}
}
