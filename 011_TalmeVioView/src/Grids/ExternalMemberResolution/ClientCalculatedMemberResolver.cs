namespace TalmeVio.View.Grids.ExternalMemberResolution
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using TalmeVio.Data;
	using TalmeVio.Data.ReportDefinition;
	using TalmeVio.Model;

	/// <summary>
	/// Inserts a calculated member (formula) which uses a cell on the other axis to calculate on for the member on this axis.
	/// So ClientCalcMember.formula = (orig line1part1 + orig line1part2) * [measure].[client calc]
	/// will change into (orig line1part1 + orig line1part2) * [measure].[client calc line X] on all X rows, and provide formula changes for each
	/// of the newly created client calc lines in each of the rows as well.
	/// </summary>
	public class ClientCalculatedMemberResolver: LinkedMemberResolver
	{
		#region Parsing

		private static Dictionary<string, List<ClientCalculatedMemberFormulaPart>> m_ParsedFormulae
			= new Dictionary<string, List<ClientCalculatedMemberFormulaPart>>();

		/// <summary>
		/// Creates a new resolver for a client calculated member.
		/// </summary>
		/// <param name="calc">The client calculated member to use this resolver for.</param>
		/// <param name="langID">The LangID used for helping find translated text.</param>
		public static ClientCalculatedMemberResolver Create(ClientCalculatedMember calc, int langID)
		{
			// An unnamed calc member gets a fresh GUID so its cache key stays distinct.
			if (string.IsNullOrEmpty( calc.UniqueName))
				calc.UniqueName = Guid.NewGuid().ToString();
			var calcKey = GetCalcKey(calc);

			// Independent-formula members are not parsed because their formulae are read from the
			// sheet after placement.
			List<ClientCalculatedMemberFormulaPart> formulaParts;
			// Not prepared to independent formulas at this point, because the calc member needs to be placed properly first.
			if (calc.Formula.IsNullOrEmpty() || calc.IsIndependentFormulas)
				formulaParts = new List<ClientCalculatedMemberFormulaPart>();
			else if (!m_ParsedFormulae.TryGetValue(calcKey, out formulaParts))
			{
				// Double-checked locking: the cache is static, and the second lookup stops two
				// threads from parsing and adding the same key.
				lock (m_ParsedFormulae)
				{
					if (!m_ParsedFormulae.TryGetValue(calcKey, out formulaParts))
					{
						formulaParts = ParseFormula(calc.Formula);
						m_ParsedFormulae.Add(calcKey, formulaParts);
					}
				}
			}
			return new ClientCalculatedMemberResolver(calc, formulaParts, langID);
		}

		private static string GetCalcKey(ClientCalculatedMember calc)
		{
			// Character 1 separates the fields, so e.g. name "a"+caption "bc" cannot collide with
			// "ab"+"c".
			return calc.UniqueName + Convert.ToChar( 1 ) + calc.Caption + Convert.ToChar( 1 ) + calc.Formula;
		}
		/// <summary>
		/// Breaks up a formula into text and slices. This is so we can create a new formula 
		/// without having to use regex each time we use the formula.
		/// </summary>
		/// <param name="Formula">The formula to parse.</param>
		private static List<ClientCalculatedMemberFormulaPart> ParseFormula(string Formula)
		{
			List<ClientCalculatedMemberFormulaPart> parsedFormula
				= new List<ClientCalculatedMemberFormulaPart>();

			List<string> tokenList = null;

			int fLen = Formula.Length;
			bool inQuote = false;
			bool inBracket = false;
			bool inSlice = false;
			// Any [ inside a slice marks it old-style, and the part is then created with
			// IsUdsReference false.
			bool oldStyleSliceRefs = false; // "foo"."bar" style referencing - ""."" is completely ignored

			int partStartedAt = 0;

			for (int i = 0; i < fLen; i++)
			{
				char ch = Formula[i];

				// Characters inside quotes or brackets are not treated as separators, so commas or
				// braces there stay text.
				if (inQuote)
				{
					if (ch == '"')
						inQuote = false;
				}
				else if (inBracket)
				{
					if (ch == ']')
						inBracket = false;
				}
				else
				{
					switch (ch)
					{
						case '"':
							inQuote = true;
							break;
						case '{':
							// Text before the brace becomes its own text part, which may be empty
							// when the formula starts with a slice.
							parsedFormula.Add(new ClientCalculatedMemberFormulaPart(Formula.Substring(partStartedAt, i - partStartedAt).Trim()));
							inSlice = true;
							oldStyleSliceRefs = false;
							partStartedAt = i + 1;
							tokenList = new List<string>();
							break;
						case '}':
							if (inSlice && !inBracket)
							{
								// The last token of the slice is taken at the closing brace;
								// earlier tokens were split at commas.
								tokenList.Add(Formula.Substring(partStartedAt, i - partStartedAt).Trim());
								partStartedAt = i + 1;
							}
							inSlice = false;
							// Parsed slice, so lets add that plus whatever preceded it as text
							parsedFormula.Add(new ClientCalculatedMemberFormulaPart(tokenList.ToArray(), !oldStyleSliceRefs));
							break;

						case '[':
							if (inSlice)
							{
								inBracket = true;
								oldStyleSliceRefs = true;
							}
							break;
						case ']':
							if (inSlice)
							{
								inBracket = false;
							}
							break;

						case ',':
							if (inSlice && !inBracket)
							{
								tokenList.Add(Formula.Substring(partStartedAt, i - partStartedAt).Trim());
								partStartedAt = i + 1;
							}
							break;
						default:
							break;

					}
				}
			}

			// Now add on the bit at the end, if there is any...
			if (!inSlice)
			{
				string asText = Formula.Substring(partStartedAt).Trim();
				if (!string.IsNullOrEmpty(asText))
					parsedFormula.Add(new ClientCalculatedMemberFormulaPart(asText));
			}

			return parsedFormula;
		}

		/// <summary>
		/// Each client calculated member has a formula split up into text and slice references,
		/// this is the text and slice reference.
		/// </summary>
		public struct ClientCalculatedMemberFormulaPart
		{
			public enum PartTypes
			{
				/// <summary>This refers to a member, which may or may not use ':' to span more than one member.</summary>
				Members,
				/// <summary>Where you don't need to refer to a member, the split off bits are called Text.</summary>
				Text
			}
			/// <summary>
			/// Is this instance composed of members or text?
			/// </summary>
			public PartTypes PartType { get { return this.m_PartType; } }

			private readonly PartTypes m_PartType;
			/// <summary>
			/// Gets the text (for text parts) or null (for member parts)
			/// </summary>
			public string Text { get { return this.m_Text; } }

			private readonly string m_Text;
			/// <summary>
			/// Gets the array of members (splitting by ":", or null (for text parts)
			/// </summary>
			public string[] Members { get { return this.m_Members; } }

			private readonly string[] m_Members;

			/// <summary>
			/// True if a UDS-referenced calcmember (always name-only, and nothing else in the formula)
			/// </summary>
			public bool IsUdsReference => m_IsUdsReference;

			private readonly bool m_IsUdsReference;

			/// <summary>
			/// Creates a text formula part
			/// </summary>
			/// <param name="Text">The text of the part.</param>
			public ClientCalculatedMemberFormulaPart(string Text)
			{
				this.m_PartType = PartTypes.Text;
				this.m_Text = Text;
				this.m_IsUdsReference = false;
				this.m_Members = null;
			}

			/// <summary>
			/// Creates a members formula part
			/// </summary>
			/// <param name="Members">The array of members (separated by ":")</param>
			public ClientCalculatedMemberFormulaPart(string[] Members)
			{
				this.m_PartType = PartTypes.Members;
				this.m_Text = null;
				this.m_IsUdsReference = false;
				this.m_Members = Members;
			}

			/// <summary>
			/// Creates a members formula part, or a UDS calc member reference
			/// </summary>
			/// <param name="Members">The array of members (separated by ":")</param>
			/// <param name="IsUdsReference">True if transform should clone child cm's as UDS refs</param>
			public ClientCalculatedMemberFormulaPart(string[] Members, bool IsUdsReference)
			{
				this.m_PartType = PartTypes.Members;
				this.m_Text = null;
				this.m_IsUdsReference = IsUdsReference;
				this.m_Members = Members;
			}

		}
		#endregion
		/// <summary>
		/// Initializes a new instance of the <see cref="ClientCalculatedMemberResolver"/> class, given the client calculated member coming from the model description and the language ID for localisation purposes.
		/// </summary>
		/// <param name="calc">
		/// The calc.
		/// </param>
		/// <param name="ParsedFormula">
		/// The parsed Formula.
		/// </param>
		/// <param name="langID">
		/// The lang ID.
		/// </param>
		private ClientCalculatedMemberResolver(ClientCalculatedMember calc, List<ClientCalculatedMemberFormulaPart> ParsedFormula, int langID)
			: base(MemberInfo.MemberTypes.ClientCalculation, calc, langID)
		{
			this.m_FormulaParts = ParsedFormula;
		}

		#region Override resolver methods

		/// <summary>
		/// Gets a value indicating whether the inserted calculated members need formulae writing into the cells that they occupy
		/// </summary>
		/// <value>
		/// <c>true</c> if [insertions have formulae]; otherwise, <c>false</c>.
		/// </value>
		public override bool InsertionsHaveFormulae { get { return true; } }

		protected override LinkedMemberInsertion CreateInsertion(int pinnedToPosition, int insertPosition)
		{
			return new ClientCalculatedMemberInsertion(insertPosition, pinnedToPosition);
		}


		#endregion

		#region Private Properties

		ClientCalculatedMember CalculatedMember
		{
			get
			{
				return (ClientCalculatedMember)this.LinkedMember;
			}
		}

		/// <summary>
		/// The parsed formula of the calculated member, so that when we use a formula
		/// for a cell, we can do it without needing to use regex each time we redo the formula.
		/// </summary>
		public List<ClientCalculatedMemberFormulaPart> FormulaParts { get { return this.m_FormulaParts; } }

		private readonly List<ClientCalculatedMemberFormulaPart> m_FormulaParts;

		private int SlicePartCount
		{
			get
			{
				int sliceCount = 0;
				foreach (ClientCalculatedMemberFormulaPart part in this.FormulaParts)
				{
					if (part.PartType == ClientCalculatedMemberFormulaPart.PartTypes.Members)
						sliceCount++;
				}
				return sliceCount;
			}
		}

		private int TextPartCount
		{
			get
			{
				return this.FormulaParts.Count - this.SlicePartCount;
			}
		}

		/// <summary>
		/// For calc members that return an array of cell values rather than a single value,
		/// or for calc members with formulae that are independent of each other,
		/// we need insert the calc member onto another line than its parent;
		/// so that the expanded cells have the right layout in the grid,
		/// and so the new calc members don't overwrite each other.
		/// </summary>
		protected override bool OnlyShowTitleOnInnerDimension
		{
			get { return !this.CalculatedMember.TitleOnOuterDimension; }
		}

		/// <summary>
		/// For calc members that return an array of cell values rather than a single value,
		/// or for calc members with formulae that are independent of each other,
		/// we need insert the calc member onto another line than its parent;
		/// so that the expanded cells have the right layout in the grid,
		/// and so the new calc members don't overwrite each other.
		/// </summary>
		protected override bool OnlyShowTitleOnOuterDimension
		{
			get { return this.CalculatedMember.TitleOnOuterDimension; }
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Writes all the formulae for each calculated member insertion and given formula,
		/// based on the FormulaParts.
		/// </summary>
		void SetFormulae(Grid grd)
		{
			if (Insertions == null || Insertions.Count == 0)
				return;

			// The next-search start is kept per slice index and shared across insertions, so each
			// insertion finds the next match after the previous one's.
			int[] slicePartCellPositions = new int[this.SlicePartCount];
			for( int i = 0; i < slicePartCellPositions.Length; ++i )
				slicePartCellPositions[ i ] = -1;

			foreach (ClientCalculatedMemberInsertion ins in Insertions)
			{
				string newFormula = "";
				int slicePartCellsIdx = 0;

				foreach( ClientCalculatedMemberFormulaPart formulaPart in this.FormulaParts)
				{
					if (formulaPart.PartType == ClientCalculatedMemberFormulaPart.PartTypes.Members)
					{
						string[] rangeUniqueMemberNames = new string[this.m_infos.Count];

						// A UDS reference uses its single name for every dimension.
						if (formulaPart.IsUdsReference)
						{
							for (int i = 0; i < m_infos.Count; i++)
							{
								rangeUniqueMemberNames[i] = formulaPart.Members[0];
							}
						}
						else
						{
							for (int i = 0; i < m_infos.Count; i++)
							{
								if (m_DimUsedInSlice != null && m_DimUsedInSlice[i])
								{
									// Dimensions used in the slice take the named member; others
									// take the member the insertion is pinned to.
									int memberIdx = this.m_DimensionToSlicePosition[i];
									if (memberIdx < formulaPart.Members.Length)
									{
										rangeUniqueMemberNames[i] = formulaPart.Members[memberIdx];
									}
								}
								else
								{
									rangeUniqueMemberNames[i] = ((MemberInfoList)this.m_infos[i])[ins.PinnedToPosition].UniqueName;
								}
							}
						}

						int slicePartPosition = slicePartCellPositions[ slicePartCellsIdx ];
						int nextSliceCell;
						// If no matching cell follows, the whole formula becomes #REF! and later
						// parts are skipped.
						if (!TryFindNextSlice(this.m_infos, rangeUniqueMemberNames, slicePartPosition + 1, out nextSliceCell))
						{
							newFormula = "#REF!";
							break;
						}

						slicePartCellPositions[ slicePartCellsIdx ] = nextSliceCell;

						newFormula = newFormula + this.GetCellReference( Axis, ins.InsertPosition, nextSliceCell);
						slicePartCellsIdx++;

					}
					else
					{
						newFormula = newFormula + formulaPart.Text;
					}
				}
				ins.SetFormula(newFormula);
			}
		}

		private void PrepareIndependentFormulas()
		{
			foreach (ClientCalculatedMemberInsertion insertion in Insertions)
			{
				// set where independent formula get stored
				insertion.IndependentFormulasPosition =
					CalculatedMember.FoundAtPositions.Count > 0
						? CalculatedMember.FoundAtPositions.First()
						: insertion.InsertPosition; // no position found, insert it at the same place
			}
		}
		
		/// <summary>
		/// Reads the existing formulae along the line at the independent formulas position of each insertion,
		/// so they are protected from being changed by the calc member formula.
		/// </summary>
		/// <param name="sheet">The worksheet holding the grid.</param>
		/// <param name="grd">The grid.</param>
		private void SetIndependentFormulas(Worksheet sheet, Grid grd)
		{
			foreach (ClientCalculatedMemberInsertion insertion in Insertions)
			{
				// One formula is read per visible cell across the line: height for a column
				// insertion, width for a row insertion.
				int whole = Axis == Axes.Columns ? grd.VisibleHeight : grd.VisibleWidth;
				string[] formulae = new string[whole];
				// Starts at the data origin moved to the stored line, then steps along that line.
				Range range = sheet.Cells[grd.GetDataOrigin()].Offset(insertion.IndependentFormulasPosition, Axis == Axes.Columns ? Directions.Horizontal : Directions.Vertical);
				Directions newDir = Axis == Axes.Columns ? Directions.Vertical : Directions.Horizontal;
				for (int r = 0; r < whole; r++)
				{
					formulae[r] = range.FormulaR1C1;
					range = range.Offset(1, newDir);
				}
				insertion.IsIndependentFormulas = true;
				insertion.Formulas = formulae;
			}
		}
		#endregion

		#region Override future method calls so that we can do things after we've been inserted

		internal override void AfterResolution(DataEngine de, Grid grd, Worksheet sheet)
		{
			if (CalculatedMember.IsIndependentFormulas)
				SetIndependentFormulas(sheet, grd);
			else
				SetFormulae(grd);
		}

		/// <summary>
		/// Finds where and how much we should insert, which has to happen before insertion starts more or less.
		/// </summary>
		internal override void FindInsertions(DataEngine de, Grid grd)
		{
			base.FindInsertions(de, grd);
			// Positions exist only after the base class has found the insertions, so this must
			// follow it.
			if (CalculatedMember.IsIndependentFormulas)
				PrepareIndependentFormulas();
		}
		#endregion

		#region Private Classes

		/// <summary>
		/// Inserted calculated members need a copy of the formula used to create them.
		/// </summary>
		public class ClientCalculatedMemberInsertion : LinkedMemberInsertion
		{
			private string _formula;
			/// <summary>
			/// Initializes a new instance of the <see cref="ClientCalculatedMemberInsertion"/> class.
			/// </summary>
			/// <param name="insertPosition">The insert Position.</param>
			/// <param name="pinnedToPosition">The position the insertion is pinned to.</param>
			public ClientCalculatedMemberInsertion(int insertPosition, int pinnedToPosition)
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

			/// <summary>
			/// For calc member which contains formulas independent of each other need to insert calc member onto
			/// another line than its parent, otherwise the formulas will overwrite each other.
			/// @see OnlyShowTitleOnInnerDimension
			/// </summary>
			public bool IsIndependentFormulas { get; set; }

			/// <summary>
			/// Existing formulas at certain range, no need transform them
			/// </summary>
			public string[] Formulas { get; set; }

			public int IndependentFormulasPosition { get; set; }
		}
		#endregion
	}
}
