/*
 * Names the XMLA provider factories that connection types can be mapped to.
 */
namespace TalmeVio.Data.Providers
{
	public enum XmlaFactoryTypes
	{
		AdomdNuGet,
		Adomd10,
		Adomd11,
		Adomd13,
		AdomdPowerBI,
		AdomdExcel,
		TalmeVio
	}
}
