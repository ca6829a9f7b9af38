using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.Providers
{
	/// <summary>
	/// Allows custom implementations to control loading of Xmla support DLLs.
	/// </summary>
	public interface IXmlaProviderFactoryFactory
	{
		/// <summary>
		/// Get the factory for the <paramref name="type"/> - can return null for the Connection Library to call XmlaProviderFactories.GetFactory itself.
		/// </summary>
		IXmlaProviderFactory GetFactory(XmlaFactoryTypes type);
	}
}
