namespace TalmeVio.View.Grids.ExternalMemberResolution
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Text;
	using TalmeVio.Data;
	using TalmeVio.Data.Access;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Model;
	using TalmeVio.Resources;

	public class GrandtotalMemberResolver: TotalBaseMemberResolver
	{
		private Subtotal m_Subtotal;
		/// <summary>
		/// Initializes a new instance of the <see cref="GrandtotalMemberResolver"/> class, given the subtotal member coming from the model description and the language ID for localisation purposes.
		/// </summary>
		/// <param name="subtotal">
		/// The external member.
		/// </param>
		/// <param name="langID">
		/// The lang ID.
		/// </param>
		public GrandtotalMemberResolver(Subtotal subtotal, int langID)
			: base(subtotal, subtotal.AggregateFunction, langID)
		{
			this.m_Subtotal = subtotal;
		}

		#region Overriden resolver methods

		internal override void FindInsertions(DataEngine de, Grid grd)
		{
			// With no aggregate function there is nothing to total, so the resolver marks itself
			// invalid.
			if (m_Subtotal.AggregateFunction == AggregateTypes.None)
			{
				m_IsValid = false;
				return;
			}
			Axis axis = this.m_Subtotal.Dimension.Dimensions.Axis;
			this.m_Axis = axis.ID;

			List<MemberInfoList> memberListsOnTargetAxis;
			switch (axis.ID)
			{
				case Axes.Columns:
					memberListsOnTargetAxis = grd.MembersOnColumns;
					break;
				case Axes.Rows:
					memberListsOnTargetAxis = grd.MembersOnRows;
					break;
				default:
					memberListsOnTargetAxis = null;
					break;
			}
			// Only the columns or rows axis with at least one dimension list can take a grand
			// total.
			m_IsValid = memberListsOnTargetAxis != null && memberListsOnTargetAxis.Count > 0;
			if (!m_IsValid)
				return;

			if (memberListsOnTargetAxis == null)
				return; // Resharper doesn't know that m_IsValid is false
			const int dimIdx = 0;
			MemberInfoList dimMembers = memberListsOnTargetAxis[dimIdx]; 
			m_IsValid = dimMembers != null && dimMembers.Count > 0;
			if (!m_IsValid)
				return;

			m_Insertions = new List<ExternalMemberResolver.ExternalMemberInsertion>();
			// The grand total goes after the last member of dimension 0, so its position equals
			// that dimension's count.
			int newAtPosition = dimMembers.Count;
			
			// The size equals the insert position, so the formula spans every earlier position,
			// from 0 up to the total itself.
			int pos = newAtPosition;
			MemberInfo newSubtotalC;
			MemberInfo newSubtotal;
			CreateMemberInfos(m_Subtotal, m_Subtotal.AggregateFunction, out newSubtotalC, out newSubtotal);

			for (int d = 0; d < memberListsOnTargetAxis.Count; d++)
			{
				// Only dimension 0 carries the localised title; the other dimensions get a blank
				// caption so the title is written once.
				MemberInfo newMember = d == dimIdx ? newSubtotalC : newSubtotal;
				memberListsOnTargetAxis[d].Add(newMember);
			}
			m_Insertions.Add(new GrandtotalMemberInsertion(newAtPosition, pos));
			// Other resolvers are told so they can shift their own positions past the new member.
			this.OnExternalMemberInserted(this.Axis, newAtPosition);
		}
		#endregion

		#region Create MemberInfos suitable for adding to the grid/database
		private void CreateMemberInfos(Subtotal subtotal, AggregateTypes aggType, out MemberInfo newItemWithTitle, out MemberInfo newItem)
		{
			newItemWithTitle = new MemberInfo(subtotal.Dimension.UniqueName + ":GrandTotal", GetFunctionDescription(aggType), -1, MemberDisplayInfo.None, null, MemberInfo.MemberTypes.ClientSubtotal);
			newItem = new MemberInfo(subtotal.Dimension.UniqueName + ":GrandTotal", "", -1, MemberDisplayInfo.None, null, MemberInfo.MemberTypes.ClientSubtotal);
		}
		#endregion
		#region Private Classes

		public class GrandtotalMemberInsertion : TotalBaseMemberResolver.TotalBaseMemberInsertion
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="GrandtotalMemberInsertion"/> class.
			/// </summary>
			/// <param name="insertPosition">
			/// The insert Position.
			/// </param>
			/// <param name="size">
			/// The size.
			/// </param>
			public GrandtotalMemberInsertion(int insertPosition, int size)
					: base(insertPosition, size)
				{
				}
		}
		#endregion
	}


	#region subtotal common stuff
	public abstract class TotalBaseMemberResolver: ExternalMemberResolver
	{
		/// <summary>
		/// The aggregation type (SUM, AVG, etc...)
		/// </summary>
		protected AggregateTypes _aggType;

		/// <summary>
		/// Initializes a new instance of the <see cref="TotalBaseMemberResolver"/> class, given the subtotal member coming from the model description and the language ID for localisation purposes.
		/// </summary>
		/// <param name="externalMember">
		/// The external member.
		/// </param>
		/// <param name="aggType">
		/// The aggregation Type.
		/// </param>
		/// <param name="langID">
		/// The lang ID.
		/// </param>
		public TotalBaseMemberResolver(IExternalMember externalMember, AggregateTypes aggType, int langID)
			: base(externalMember, langID)
		{
			this._aggType = aggType;
		}
		#region Overriden resolver methods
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

		internal override int GetRemovalMappedPosition(int pos, Grid grd)
		{
			throw new NotImplementedException();
		}

		#endregion
		#region Set formulae

		internal override void AfterResolution(DataEngine de, Grid grd, Worksheet sheet)
		{
			this.SetFormulae(grd);
		}

		protected void SetFormulae(Grid grd)
		{
			if (Insertions == null || Insertions.Count == 0)
				return;

			foreach (TotalBaseMemberInsertion ins in Insertions)
			{
				this.SetFormula(grd, ins);
			}
		}

		protected void SetFormula(Grid grd, TotalBaseMemberInsertion ins)
		{
			string comma = "";
			string newFormula = "=" + GetFunctionName(this._aggType) + "(";

			var calcDimData = Axis == Axes.Columns ? grd.MembersOnColumns : grd.MembersOnRows;
			// Only dimension 0 is examined when deciding which positions are normal members.
			var iCalcDim = 0; // hardcoded to dimension 0
			var dimMembersAxis = calcDimData[iCalcDim];

			int firstPos = -1;
			int lastPos = -1;
			// The loop covers InsertPosition - Size through InsertPosition; the last position is
			// the total itself, which is not Normal, so it closes any open run.
			for (int pos = ins.InsertPosition - ins.Size; pos <= ins.InsertPosition; pos++)
			{
				// Consecutive normal members form one run; any other member type ends it, so
				// nested totals are excluded from the aggregate.
				if (dimMembersAxis[pos].MemberType == MemberInfo.MemberTypes.Member)
				{
					if (firstPos == -1)
						firstPos = pos;
					lastPos = pos;
				}
				else
				{
					if (firstPos != -1 && lastPos != -1)
					{
						// A one-cell run is written as a single reference, a longer run as a
						// first:last range; e.g. runs 0-2 and 4 give =SUM(a:c,e).
						if (firstPos == lastPos)
							newFormula = newFormula + comma + this.GetCellReference(Axis, ins.InsertPosition, firstPos );
						else
							newFormula = newFormula + comma + this.GetCellReference(Axis, ins.InsertPosition, firstPos )
							             + ":" + this.GetCellReference(Axis, ins.InsertPosition, lastPos);

						comma = ",";
					}
					firstPos = -1;
				}
			}
			// If no normal members were found, the result is an empty call such as =SUM().
			newFormula += ")";

			ins.SetFormula(newFormula);
		}

		#endregion

		#region Private methods
		/// <summary>
		/// Gets the name of the function to use in a formula for any subtotal aggregation type.
		/// </summary>
		/// <param name="aggregateType">Type of the aggregate.</param>
		protected static string GetFunctionName(AggregateTypes aggregateType)
		{
			switch (aggregateType)
			{
				case AggregateTypes.Sum:
					return "SUM";
				case AggregateTypes.Average:
					return "AVERAGE";
				case AggregateTypes.Max:
					return "MAX";
				case AggregateTypes.Min:
					return "MIN";
				case AggregateTypes.Count:
					// COUNTA counts non-empty cells, so text members are counted as well.
					return "COUNTA";
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Gets the name of the function to use as the description of the calculated member for any subtotal aggregation type.
		/// </summary>
		/// <param name="aggregateType">Type of the aggregate.</param>
		protected string GetFunctionDescription(AggregateTypes aggregateType)
		{
			switch (aggregateType)
			{
				case AggregateTypes.Sum:
					return TextResources.GetString("Total", this._langID);
				case AggregateTypes.Average:
					return TextResources.GetString("Average", this._langID);
				case AggregateTypes.Max:
					return TextResources.GetString("Max", this._langID);
				case AggregateTypes.Min:
					return TextResources.GetString("Min", this._langID);
				case AggregateTypes.Count:
					return TextResources.GetString("Count", this._langID);
				default:
					throw new NotImplementedException();
			}
		}
		#endregion
		#region Private Classes

		public class TotalBaseMemberInsertion: ExternalMemberResolver.ExternalMemberInsertion
		{
			private string _formula;
			/// <summary>
			/// Initializes a new instance of the <see cref="TotalBaseMemberInsertion"/> class.
			/// </summary>
			/// <param name="insertPosition">
			/// The insert Position.
			/// </param>
			/// <param name="size">
			/// The size.
			/// </param>
			public TotalBaseMemberInsertion(int insertPosition, int size)
				: base(insertPosition)
			{
				this.Size = size;
			}
			/// <summary>
			/// Gets Size.
			/// </summary>
			public int Size { get; private set; }

			internal override void OtherExternalMemberInserted(int Position)
			{
				base.OtherExternalMemberInserted(Position);

				// The covered span is the Size positions just before the insertion; an insert
				// inside that span widens it by one.
				int firstPos = this.InsertPosition - this.Size;
				int lastPos = this.InsertPosition - 1;
				if (Position >= firstPos && Position <= lastPos)
					this.Size++;

			}

			/// <summary>
			/// Gets the formula.
			/// </summary>
			/// <value>The formula.</value>
			public override string Formula
			{
				get { return this._formula; }
			}
			/// <summary>
			/// Sets the formula.
			/// </summary>
			/// <param name="formula">The formula.</param>
			public void SetFormula(string formula)
			{
				this._formula = formula;
			}
		}
		#endregion
	}

	#endregion subtotal common stuff
}
