namespace TalmeVio.View.Grids.ExternalMemberResolution
{
	using System;
	using System.Linq;
	using TalmeVio.Controller;
	using TalmeVio.Core;
	using TalmeVio.Data;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Extensions;
	using TalmeVio.Model;
	using TalmeVio.Resources;

	/// <summary>
	/// Inserts a calculated member (formula) which uses the currently unevaluated parts of the cube that we know where will
	/// end up
	/// So we can safely put formulae in.
	/// </summary>
	class CompactDisplayResolver: ExternalMemberResolver
	{
		Grid _grid;

		/// <summary>
		/// Initializes a new instance of the <see cref="CompactDisplayResolver"/> class, given the external member coming from the model description and the language ID for localisation purposes.
		/// </summary>
		/// <param name="externalMember">
		/// The external Member.
		/// </param>
		/// <param name="langID">
		/// The lang ID.
		/// </param>
		/// <param name="grid">
		/// The Grid.
		/// </param>
		public CompactDisplayResolver(IExternalMember externalMember, int langID, Grid grid) : base(externalMember, langID)
		
		{
			_grid      = grid;
		}

		#region Implementation of abstract methods and properties

		/// <summary>
		/// Gets a value indicating whether the inserted calculated members need formulae writing into the cells that they occupy
		/// </summary>
		/// <value>
		/// <c>true</c> if [insertions have formulae]; otherwise, <c>false</c>.
		/// </value>
		public override bool InsertionsHaveFormulae 
			{ 
				get 
					{ 
					return false;
					} 
			}

		internal override int GetRemovalMappedPosition(int pos, Grid grd)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region Different positions in Compact Layout

		/// <summary>
		/// After one dimension is inserted into the grid (e.g. the axis not included in the compact display), we will need to
		/// remember it's position, so that when the compact dimension is being resolved, we know its position in the grid. 
		/// </summary>
		/// <param name="axis">
		/// The axis the other member was inserted on.
		/// </param>
		/// <param name="Position">
		/// stored as key and current member's position, as value
		/// </param>
		internal override void OtherExternalMemberInserted(Axes axis, int Position)
		{
			// if we are inserting the other dimension than the one that has compact display, we need to update its position; don't if there is no row dimensions and NoRowDimensions is true, however
			if( axis == Axes.Columns || axis == Axes.Rows && ! _grid.NoRowDimensions )
			{
					CompactLayoutInformation compactLayoutInfo;
					if( _grid.CompactLayoutInfo.TryGetValue( axis, out compactLayoutInfo ) )
					{
						// Default is just after the last take it or leave it member in the other dimension
						int memberCount = _grid.MembersOnAxis( axis ).Count;
						// Inserts at the inserted member's index, defaulting the written member to
						// the last one on that axis; with 3 members the value is 2.
						compactLayoutInfo.MemberToWriteByTuple.Insert( Position, memberCount - 1  );    // Position is an index (starting from 0)
					}
			}
		}
		#endregion
	}
}
