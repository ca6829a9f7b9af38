using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
	/// <summary>	Interface for drillable report. </summary>
	public interface IDrillableReport : IDataSourcedObject
	{
		/// <summary>	Gets or sets a value indicating whether to run query for children on open.	</summary>
		///
		/// <value>	true if run query for children, false if not. </value>
		bool RunQueryForChildren { get; set; }

		/// <summary>	Gets a value indicating whether we can run the time consuming background query for child objects.	</summary>
		///
		/// <value>	true if can run query for children, false if not. </value>
		bool CanRunQueryForChildren { get; }

		/// <summary>	Gets a value indicating whether we should  run the time consuming background query for child objects. </summary>
		///
		/// <value>	true if we should run query for children, false if not. </value>
		bool ShouldRunQueryForChildren { get; }

		/// <summary>	Gets a value indicating whether we can use Tabular Tree to drill through child object data.	</summary>
		///
		/// <value>	true if we can use tabular tree, false if not. </value>
		bool CanUseTabularTree { get; }

        /// <summary>	Restricts the levels to the specified number </summary>
        bool RestrictLevels { get; set; }

        /// <summary>	The number of levels to restrict the display to </summary>
        int RestrictLevelNumber { get; set; }
    }
}
