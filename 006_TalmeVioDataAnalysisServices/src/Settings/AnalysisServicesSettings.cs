namespace TalmeVio.Data.AnalysisServices.Settings
{
	/// <summary>
	/// Analysis Services accessor settings, set by the host (web site or add-in).
	/// </summary>
	public class AnalysisServicesSettings
	{
		/// <summary>Connections pass the signed-in user as EffectiveUserName.</summary>
		public bool RequiresEffectiveUser { get; set; }

		/// <summary>A dimension's parent-child hierarchy is offered as its default hierarchy.</summary>
		public bool UseParentChildHierarchyAsDefaultHiererchy { get; set; }
	}

	/// <summary>
	/// Azure Analysis Services settings.
	/// </summary>
	public class AnalysisServicesAzureSettings : AnalysisServicesSettings
	{
		/// <summary>The folder of the product's binaries (and their native helpers).</summary>
		public static string BinDirectory { get; set; }

		public bool StopImpersonatingDuringDataAccess { get; set; }
	}
}
