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
	public class MemberInfoReader : QueryReaderHandler
	{
		/// <summary>
		/// Gets the axis hierarchies.
		/// </summary>
		/// <value>The axis hierarchies.</value>
		public Dictionary<Axes, List<string>> AxisHierarchies { get; private set; }

		/// <summary>
		/// Gets the members of each axis.
		/// </summary>
		/// <value>The axis members.</value>
		public Dictionary<Axes, List<MemberInfoList>> AxisMembers { get; private set; }
		Dictionary<Axes, List<HashSet<string>>> knownMembers;

		/// <summary>
		/// Gets or sets a value indicating whether to add duplicates. True means no duplicates. Default is false.
		/// </summary>
		/// <value><c>true</c> if [remove duplicates]; otherwise, <c>false</c>.</value>
		public bool RemoveDuplicates { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the reader should always create MemberInfo.Properties dictionaries for each MemberInfo added. Default is false (backwards compatible).
		/// </summary>
		public bool AlwaysCreateMemberInfoProperties { get; set; }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="MemberInfoReader" /> class.
		/// </summary>
		public MemberInfoReader()
			: base()
		{
			RemoveDuplicates = false;
			AlwaysCreateMemberInfoProperties = false;
		}

		/// <summary>
		/// Gets the axis tuple from zero based index.
		/// </summary>
		/// <param name="axis">The axis.</param>
		/// <param name="index">The index.</param>
		/// <returns></returns>
		public string[] GetAxisTupleFromIndex(Axes axis, int index)
		{
			// Takes the index-th member from each dimension list of the axis, giving one unique
			// name per dimension. Throws if the axis was never read, or if a dimension has index
			// or fewer members.
			return (from dimMems in AxisMembers[axis]
					let mem = dimMems[index]
					select mem.UniqueName).ToArray();
		}

		#region AxesInfo

		/// <summary>
		/// Gets a value indicating whether this handler wants to read Axes information.
		/// <remarks>
		/// XMLA uses AxesInfo to draw members on the headers of the axes.
		/// </remarks>
		/// </summary>
		public override bool ReadAxesInfo { get { return true; } }
		/// <summary>
		/// Gets a value indicating whether this handler wants to read Axes.
		/// </summary>
		public override bool ReadAxes { get { return true; } }
		/// <summary>
		/// Called before data is read.
		/// </summary>
		public override void OnBeforeAxesInfo()
		{
			// Reset for each result so hierarchies from an earlier read do not carry over.
			AxisHierarchies = new Dictionary<Axes, List<string>>();
		}
		/// <summary>
		/// Called for Axis information.
		/// XMLA uses AxesInfo to draw members on the headers of the axes.
		/// </summary>
		/// <param name="Axis">The index of the axis.</param>
		/// <param name="UniqueName">The unique name of the hierarchy</param>
		/// <param name="Properties">The properties of the hierarchy.</param>
		public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
		{
			Axes type = ReportDefinition.Axis.GetAxisEnum(Axis);

			List<string> dims;
			if (!AxisHierarchies.TryGetValue(type, out dims))
			{
				dims = new List<string>();
				AxisHierarchies.Add(type, dims);
			}

			// Kept in arrival order; repeated names are not filtered.
			dims.Add(UniqueName);
		}

		#endregion

		#region Axes

		/// <summary>
		/// Called before data is read.
		/// </summary>
		public override void OnBeforeAxes()
		{
			AxisMembers = new Dictionary<Axes, List<MemberInfoList>>();
			// knownMembers is created only here, so RemoveDuplicates must be set before axes are
			// read.
			if (RemoveDuplicates)
			{
				this.knownMembers = new Dictionary<Axes, List<HashSet<string>>>();
			}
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

			List<MemberInfoList> dims;
			List<HashSet<string>> mems = null;

			//make sure dims big enough for axis

			if (!AxisMembers.TryGetValue(type, out dims))
			{
				dims = new List<MemberInfoList>();
				this.AxisMembers.Add(type, dims);

				if (RemoveDuplicates)
				{
					//new list is fine as can't already be in it.
					mems = new List<HashSet<string>>();

					this.knownMembers.Add(type, mems);
				}
			}
			else if (RemoveDuplicates)
			{
				//get list of known members for this axis
				mems = this.knownMembers[type];
			}

			// Fills any gap so dims[DimensionIndex] exists. If DimensionIndex 2 arrives first,
			// lists 0, 1 and 2 are all created, each with the UniqueName of the current member.
			// mems grows in step so both share indexes.
			while (dims.Count <= DimensionIndex)
			{
				dims.Add(new MemberInfoList(UniqueName));

				if(RemoveDuplicates)
				{
					//new list is fine as can't already be in it.
					mems.Add(new HashSet<string>());
				}
			}

			//don't process dups
			if (RemoveDuplicates && mems[DimensionIndex].Contains(UniqueName))
			{
				// Don't create member info
			}
			else
			{
				// Read additional Properties if required
				if (AlwaysCreateMemberInfoProperties && Properties == null)
					Properties = new PropertyCollection();

				//add member
				dims[DimensionIndex].Add(new MemberInfo(UniqueName, Caption, LevelNumber, LevelName, DisplayInfo, Properties, MemberInfo.MemberTypes.Member));
				// The name is recorded after the add, so the first occurrence is kept and later
				// ones are dropped.
				if (RemoveDuplicates)
				{
					mems[DimensionIndex].Add(UniqueName); 
				}
			}
		}
		#endregion
	}
}
