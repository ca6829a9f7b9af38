/*
 * Uses the ADOMD accessor unchanged, except that each command first gets the shared Analysis
 * Services command setup.
 */
using Microsoft.AnalysisServices.AdomdClient;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.XmlaDataAccessors
{
	public class PowerPivotDataAccessor : AdomdDataAccessor
	{
		public PowerPivotDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
			: base(currentCulture, factory)
		{
		}

		/// <summary>
		/// The Analysis Services setup runs first, so the base configuration is applied after it.
		/// </summary>
		protected override void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
		{
			XmlaDataAccessor.ConfigureAnalysisServicesCommand(cmd);

			base.ConfigureCommand(conn, cmd, queryType, commandProperties);
		}
	}
}
