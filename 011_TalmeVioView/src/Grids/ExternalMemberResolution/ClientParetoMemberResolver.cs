namespace TalmeVio.View.Grids.ExternalMemberResolution
{
	using System;
	using System.Drawing;
	using System.Linq;
	using TalmeVio.Data;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Model;

	/// <summary>
	/// Inserts a calculated member (formula) which uses a part of the grid that we know where will end up
	/// So we can safely put formulae in.
	/// </summary>
	public class ClientParetoMemberResolver : LinkedMemberResolver
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="ClientParetoMemberResolver"/> class, given the client calculated member coming from the model description and the language ID for localisation purposes.
		/// </summary>
		/// <param name="calc">
		/// The calc.
		/// </param>
		/// <param name="langID">
		/// The lang ID.
		/// </param>
		public ClientParetoMemberResolver(ClientParetoMember calc, int langID)
			: base(MemberInfo.MemberTypes.ClientCalculation, calc, langID)
		{
		}

		#region Override resolver methods

		/// <summary>
		/// Gets a value indicating whether the inserted calculated members need formulae writing into the cells that they occupy
		/// </summary>
		/// <value>
		/// <c>true</c> if [insertions have formulae]; otherwise, <c>false</c>.
		/// </value>
		public override bool InsertionsHaveFormulae 
		{ 
			get { return true; } 
		}

		protected override LinkedMemberInsertion CreateInsertion(int pinnedToPosition, int insertPosition)
		{
			return new ClientParetoMemberInsertion(insertPosition, pinnedToPosition);  
		}

		#endregion

		#region Overridden properties

		protected override bool OnlyShowTitleOnInnerDimension
		{
			get { return true; }
		}

		protected override bool OnlyShowTitleOnOuterDimension
		{
			get { return false; }
		}

		#endregion

		#region Private Methods

		void SetFormulae(Grid grd)
		{
			if (Insertions == null || Insertions.Count == 0)
				return;


			var parts = ((ClientParetoMember)LinkedMember).ParetoPart;
			var origin = grd.GetDataOrigin();

			foreach (ClientParetoMemberInsertion ins in Insertions)
			{
				// r is the first data cell of the pinned line: its top cell for columns, its
				// leftmost cell for rows.
				var r = Axis == Axes.Columns
				            ? new Point(origin.X + ins.PinnedToPosition, origin.Y)
				            : new Point(origin.X, origin.Y + ins.PinnedToPosition);

				// pos2 is the last data cell of the same line, so r:pos2 spans the whole line for
				// the denominator.
				var pos2 = Axis == Axes.Columns
				               ? new Point(r.X, r.Y + grd.DataHeight - 1)
				               : new Point(r.X + grd.DataWidth - 1, r.Y);

				string newFormula;
				switch (parts)
				{
					// The running total sums from the line start up to the pinned cell in this
					// insertion's line, e.g. =Sum(A1:A4) at the fourth cell.
					case ClientParetoMember.ParetoParts.CumulativeSum:
						newFormula = "=Sum(" + this.GetCellReference(r) + ":" +
						                     GetCellReference(Axis, ins.InsertPosition, ins.PinnedToPosition) + ")";

						break;
					case ClientParetoMember.ParetoParts.Percentage:
						// Share of the pinned cell against the whole line total.
						newFormula = "=" + this.GetCellReference(Axis, ins.InsertPosition, ins.PinnedToPosition) + "/" +
						"Sum(" + this.GetCellReference(r) + ":" + this.GetCellReference(pos2) + ")";

						break;
					// Running total divided by the line total, giving a cumulative share.
					case ClientParetoMember.ParetoParts.CumulativePercentage:
						newFormula = "=Sum(" + this.GetCellReference(r) + ":" +
						             GetCellReference(Axis, ins.InsertPosition, ins.PinnedToPosition) + ")/" +
						             "Sum(" + this.GetCellReference(r) + ":" + this.GetCellReference(pos2) + ")";

						break;
					default:
						// Any ParetoParts value not handled above has no formula and fails loudly.
						throw new NotImplementedException();
				}

				ins.SetFormula(newFormula);
			}
		}

		#endregion

		#region Override future method calls so that we can do things after we've been inserted
		/// <summary>
		/// Afters the resolution.
		/// </summary>
		internal override void AfterResolution(DataEngine de, Grid grd, Worksheet sheet)
		{
			// Formulae are built after resolution because they refer to final grid positions of
			// the insertions.
			this.SetFormulae(grd);
		}

		#endregion

		#region Private Classes

		public class ClientParetoMemberInsertion : LinkedMemberResolver.LinkedMemberInsertion
		{
			string _formula;

			public ClientParetoMemberInsertion(int insertPosition, int pinnedToPosition)
				: base(insertPosition, pinnedToPosition)
			{
			}

			/// <summary>
			/// Gets the formula.
			/// </summary>
			/// <value>The formula.</value>
			public override string Formula
			{
				get { return _formula; }
			}

			/// <summary>
			/// Sets the formula.
			/// </summary>
			/// <param name="formula">The formula.</param>
			public void SetFormula(string formula)
			{
				_formula = formula;
			}

		}

		#endregion
	}
}
