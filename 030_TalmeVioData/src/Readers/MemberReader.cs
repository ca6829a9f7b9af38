using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Readers
{
	/// <summary>
	/// Get Member Information 
	/// </summary>
	public class MemberReader : QueryReaderHandler
	{
		/// <summary>
		/// Gets all the axis dimensions.
		/// </summary>
		/// <value>The axis dimensions.</value>
		public Dictionary<Axes, List<List<string>>> AxisDimensions { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MemberReader" /> class.
		/// </summary>
		public MemberReader()
			: base()
		{
		}

		#region Axes

		/// <summary>
		/// Gets a value indicating whether this handler wants to read Axes information.
		/// </summary>
		public override bool ReadAxesInfo { get { return true; } }
		/// <summary>
		/// Gets a value indicating whether this handler wants to read Axes.
		/// </summary>
		public override bool ReadAxes { get { return true; } }

		/// <summary>
		/// Called before data is read.
		/// </summary>
		public override void OnBeforeAxes()
		{
			// Reset for each result; AxisDimensions stays null until this runs.
			AxisDimensions = new Dictionary<Axes, List<List<string>>>();
		}
		/// <summary>
		/// Reads data for the axes. Using this enables more detailed information about the members to be available in the query.
		/// </summary>
		/// <param name="Axis">The axis.</param>
		/// <param name="DimensionIndex">Index of the dimension.</param>
		/// <param name="UniqueName">The full identifier of the member.</param>
		/// <param name="Caption">The caption of the member.</param>
		/// <param name="LevelName">The name of the level that this member is in.</param>
		/// <param name="LevelNumber">The level number.</param>
		/// <param name="DisplayInfo">Display options specific to the XMLA protocol.</param>
		/// <param name="Properties">The properties.</param>
		public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
		{
			Axes type = ReportDefinition.Axis.GetAxisEnum(Axis);

			List<List<string>> dims;

			//make sure dims big enough for axis

			if (!AxisDimensions.TryGetValue(type, out dims))
			{
				dims = new List<List<string>>();
				this.AxisDimensions.Add(type, dims);
			}

			// Empty lists are created for any skipped dimension indexes.
			while (dims.Count <= DimensionIndex)
			{
				dims.Add(new List<string>());
			}

			//don't process dups
			if (!dims[DimensionIndex].Contains(UniqueName))
			{
				// Duplicates are always removed here with List.Contains, a linear scan per member.
				// Names keep the order in which they first appear.
				dims[DimensionIndex].Add(UniqueName);
			}
		}
		#endregion
	}
}
