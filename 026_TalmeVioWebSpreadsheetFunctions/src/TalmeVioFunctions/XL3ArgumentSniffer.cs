/*
 * Records a formula's arguments instead of computing a value. EvaluateImpl reads
 * FormulaSniffingType from the workbook's shared ArgumentSniffer object and hands the arguments to
 * the matching Sniff method. That method checks the arguments, resolves hierarchy and member names
 * against the connection and writes the results back onto the same ArgumentSniffer. The caller is
 * expected to set the sniffing type and the current formula location on that object before
 * evaluation, and to read the filled fields and Set afterwards. The cell returns 0 when no
 * exception is thrown and #REF! when one is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using ValueType = SpreadsheetGear.CustomFunctions.ValueType;
using TalmeVio.Controller;
using static TalmeVio.Model.Workbook;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using static TalmeVio.Model.Workbook.ArgumentSnifferInfo;

namespace TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions
{
	/// <summary>
	/// All useful output lands on FuncRuntime.Workbook.ArgumentSniffer, so the numeric cell result
	/// carries no data.
	/// </summary>
	internal class XL3ArgumentSniffer : XL3FunctionBase
	{
		protected override void EvaluateImpl(IArguments arguments, IValue result)
		{
            try
            {
                // When CheckForErrors fails, evaluation stops before dispatch, so neither the
                // sniffer fields nor Set are touched.
                if (!CheckForErrors(arguments, result))
                {
                    return;
                }
			
				// The four lookup-style types share SniffXL3Lookup, which reads a connection ID
				// followed by hierarchy/member filter pairs starting at argument 1. Any type not
				// listed falls through with nothing recorded.
				switch(FuncRuntime.Workbook.ArgumentSniffer.FormulaSniffingType)
				{
				case FormulaSniffingTypes.XL3Lookup:
				case FormulaSniffingTypes.XL3FlexMembers:
				case FormulaSniffingTypes.XL3ListLookup:
				case FormulaSniffingTypes.XL3AttributeExpression:
					SniffXL3Lookup(arguments, result);
					break;
				case FormulaSniffingTypes.XL3ValueRankLookup:
					SniffXL3ValueRankLookup(arguments, result);
					break;
				case FormulaSniffingTypes.XL3MemberLookup:
					SniffXL3MemberLookup(arguments, result);
					break;
				case FormulaSniffingTypes.XL3Member:
					SniffXL3Member(arguments, result);
					break;
				case FormulaSniffingTypes.XL3MemberAlias:
					SniffXL3MemberAlias(arguments, result);
					break;
				case FormulaSniffingTypes.XL3FlexMember:
					SniffXL3FlexMember(arguments, result);
					break;
				case FormulaSniffingTypes.XL3PropertyLookup:
					SniffXL3PropertyLookup(arguments, result);
					break;
                case FormulaSniffingTypes.XL3MemberNavigate:
                    SniffXL3MemberNavigate(arguments, result);
                    break;
				case FormulaSniffingTypes.TalmeVioSetNamedSets:
					SniffSUBNM(arguments, result);
					break;
				case FormulaSniffingTypes.OutputWritebackDotJson:
				case FormulaSniffingTypes.WritebackDotJson:
					SniffDBRW(arguments, result);
					break;
				}

				// Set is flagged whenever dispatch finishes without throwing. That includes the
				// cases where no case matched or a Sniff method returned early after a failed
				// argument check, so Set marks that sniffing ran, not that every field was filled.
				FuncRuntime.Workbook.ArgumentSniffer.Set = true;

				// force column to update by returning 0
				result.Number = 0.0;
			}
			catch(System.Exception ex)
            {
                // An exception from name resolution or a query leaves Set unflagged and produces
                // #REF!. Any fields assigned before the throw stay on the sniffer.
                Logger.Verbose(ex, "Exception in function {Name}", Name);
                result.Error = ValueError.Ref;
            }
		}

		/// <summary>
		/// Layout is connection, hierarchy text, member text, then an optional flex path (text) and
		/// an optional set level (number). The member text is expanded through Queries.GetMembers
		/// under the resolved hierarchy.
		/// </summary>
		private void SniffXL3FlexMember(IArguments arguments, IValue result)
		{
			int iConnectionId;

			if (!TryGetConnectionID(arguments, result, out iConnectionId))
			{
				return;
			}

			if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2 }, new[] { ValueType.Text, ValueType.Text }))
			{
                return;
            }
			if (!CheckOptionalArguments(arguments, result, new[] { 3, 4 }, new[] { ValueType.Text, ValueType.Number }))
			{
                return;
            }

            string hier = arguments[1].Text;
            string mem = arguments[2].Text;
            string flexPath = null;
            int? setLevel = null;

            // With five or more arguments both optional slots are read; with exactly four, only
            // the flex path is read. A slot holding the wrong kind of value stays null. For
            // example, 3.7 in slot 4 gives FlexSetLevel 3, because the int cast truncates.
            if (arguments.Count >= 5)
            {
                if (arguments[3].IsText)
                {
                    flexPath = arguments[3].Text;
                }

                if (arguments[4].IsNumber)
                {
                    setLevel = (int)arguments[4].Number;
                }
            }
            else if (arguments.Count >= 4)
            {
                if (arguments[3].IsText)
                {
                    flexPath = arguments[3].Text;
                }
            }

            // The hierarchy is resolved first because GetMembers needs its unique name. Only
            // hiers[0] is used for the member lookup.
            string[] hiers = GetHierarchyUniqueNames(iConnectionId, new[] { hier });

            IList<string> members = Queries.GetMembers(GetCaller(arguments), iConnectionId, hiers[0], mem);

            var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;
            argSniffer.ConnectionID = iConnectionId;
            argSniffer.Hierarchies = hiers;
            argSniffer.Members = members.ToArray();
            argSniffer.FlexPath = flexPath;
            argSniffer.FlexSetLevel = setLevel;
		}

        /// <summary>
        /// Same flow as SniffXL3FlexMember, except the two optional slots are numeric: a format and
        /// an aggregate function.
        /// </summary>
        private void SniffXL3MemberLookup(IArguments arguments, IValue result)
        {
            int connId;

            if (!TryGetConnectionID(arguments, result, out connId))
                return;

            if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2 }, new[] { ValueType.Text, ValueType.Text }))
                return;

            if (!CheckOptionalArguments(arguments, result, new[] { 3, 4 }, new[] { ValueType.Number, ValueType.Number }))
                return;

            string hier = arguments[1].Text;
            string mem = arguments[2].Text;

            int? format = null;
            int? agg = null;

            // Four arguments set only Format; five set both Format and AggregateFunction. Either
            // value stays null unless its slot holds a number.
            if (arguments.Count >= 5)
            {
                // both format and agg exist
                if (arguments[3].IsNumber)
                {
                    format = (int)arguments[3].Number;
                }

                if (arguments[4].IsNumber)
                {
                    agg = (int)arguments[4].Number;
                }
            }
            else if(arguments.Count >= 4)
            {
                // only one exists
                if (arguments[3].IsNumber)
                {
                    format = (int)arguments[3].Number;
                }
            }

            string[] hiers = GetHierarchyUniqueNames(connId, new[] { hier });

            IList<string> members = Queries.GetMembers(GetCaller(arguments), connId, hiers[0], mem);

            var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;
            argSniffer.ConnectionID = connId;
            argSniffer.Hierarchies = hiers;
            argSniffer.Members = members.ToArray();
            argSniffer.Format = format;
            argSniffer.AggregateFunction = agg;
        }

		/// <summary>
		/// Argument 1 is the hierarchy, and every argument from index 2 onward is stored as a
		/// member exactly as written. Only the hierarchy goes through name resolution.
		/// </summary>
		private void SniffXL3Member(IArguments arguments, IValue result)
		{
			int iConnectionId;

			if (!TryGetConnectionID(arguments, result, out iConnectionId))
			{
				return;
			}

			if (!CheckMandatoryArguments(arguments, result, new[] { 1 }, new[] { ValueType.Text }))
			{
                return;
            }

			string hier = arguments[1].Text;
            // The array is sized from the argument count. For example, 5 arguments give 3 members
            // taken from slots 2 to 4, and 2 arguments give an empty array.
            string[] mems = new string[arguments.Count - 2];

            for (int i = 2; i < arguments.Count; i++)
            {
                mems[i - 2] = arguments[i].Text;
            }

			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;
			argSniffer.ConnectionID = iConnectionId;
            argSniffer.Hierarchies = GetHierarchyUniqueNames(iConnectionId, new[] { hier });
			argSniffer.Members = mems;
		}

        /// <summary>
        /// Resolves hierarchy names through the workbook's query client, using the connection
        /// stored under connId. The member-style sniffers share this helper.
        /// </summary>
        string[] GetHierarchyUniqueNames(int connId, string[] hiers)
        {
            Connection conn = FuncRuntime.Workbook.Connections[connId];
            return FuncRuntime.Workbook.QueryClient.GetHierarchyUniqueNames(conn, hiers);
        }

		/// <summary>
		/// Requires three text arguments after the connection. The resolved hierarchy and the
		/// members GetMembers returns are recorded; argument 3 is checked but not stored.
		/// </summary>
		private void SniffXL3MemberAlias(IArguments arguments, IValue result)
		{
			int iConnectionId;

			if (!TryGetConnectionID(arguments, result, out iConnectionId))
			{
				return;
			}

            if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2, 3 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
            {
				return;
            }

            string hier = arguments[1].Text;
            string mem = arguments[2].Text;
            string[] hiers = GetHierarchyUniqueNames(iConnectionId, new[] { hier });

            IList<string> members = Queries.GetMembers(GetCaller(arguments), iConnectionId, hiers[0], mem);

			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;
			argSniffer.ConnectionID = iConnectionId;
            argSniffer.Hierarchies = hiers;
			argSniffer.Members = members.ToArray();
		}
        /// <summary>
        /// Borrows XL3MEMBERNAVIGATE's own argument parser, so both functions read the same layout.
        /// It then asks Queries for the navigated member and records that member's unique name
        /// along with the navigation inputs. The hierarchy is stored as passed, without resolution.
        /// </summary>
        private void SniffXL3MemberNavigate(IArguments arguments, IValue result)
        {
            int iConnectionId;
            string sHierarchy, sMemberLevel, sRelationship;
            int? iOffset;
            string[] dimensionsInFilter;
            string[] membersInFilter;

            // The registered XL3MEMBERNAVIGATE instance must be an XL3MemberNavigate; otherwise
            // the cast throws and the cell becomes #REF!.
            XL3MemberNavigate mn = (XL3MemberNavigate)FuncRuntime.GetFunctionInstance("XL3MEMBERNAVIGATE");
            mn.TryGetArguments(arguments, result, out iConnectionId, out sHierarchy, out sMemberLevel, out sRelationship, out iOffset, out dimensionsInFilter, out membersInFilter);

            MemberInfo member = Queries.GetMemberNavigate(GetCaller(arguments), iConnectionId, sHierarchy, sMemberLevel, sRelationship, iOffset, dimensionsInFilter, membersInFilter);

            var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;
            argSniffer.ConnectionID = iConnectionId;
            argSniffer.Hierarchies = new[] { sHierarchy };
            argSniffer.Members = new[] { member.UniqueName };
            argSniffer.MemberOrLevel = sMemberLevel;
            argSniffer.Relationship = sRelationship;
            argSniffer.Offset = iOffset;
        }

		/// <summary>
		/// Same resolution as SniffXL3MemberAlias, but argument 3 is recorded as the Property.
		/// </summary>
		private void SniffXL3PropertyLookup(IArguments arguments, IValue result)
		{
			int iConnectionId;

			if (!TryGetConnectionID(arguments, result, out iConnectionId))
			{
				return;
			}

			if (!CheckMandatoryArguments(arguments, result, new[] { 1, 2, 3 }, new[] { ValueType.Text, ValueType.Text, ValueType.Text }))
			{
                return;
            }

			string hier = arguments[1].Text;
            string mem = arguments[2].Text;
            string[] hiers = GetHierarchyUniqueNames(iConnectionId, new[] { hier });

            IList<string> members = Queries.GetMembers(GetCaller(arguments), iConnectionId, hiers[0], mem);

			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;
			argSniffer.ConnectionID = iConnectionId;
            argSniffer.Hierarchies = hiers;
			argSniffer.Members = members.ToArray();
			argSniffer.Property = arguments[3].Text;
		}

		/// <summary>
		/// Hierarchy and member names from the filter tuple are stored as written unless the
		/// sniffer's ConvertToUniqueNames flag asks for unique names.
		/// </summary>
		private void SniffXL3Lookup(IArguments arguments, IValue result)
		{
			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;

			int iConnectionId;

			if (!TryGetConnectionID(arguments, result, out iConnectionId))
			{
				return;
			}

			string[] hiers;
			string[] mems;

			if (!TryGetFilterTuple(arguments, result, 1, out hiers, out mems))
			{
                return;
            }

			if (argSniffer.ConvertToUniqueNames)
			{
                Connection conn = FuncRuntime.Workbook.Connections[iConnectionId];
                ConvertToUniqueNames(argSniffer, conn, ref hiers, ref mems);
			}

			argSniffer.ConnectionID = iConnectionId;
			argSniffer.Hierarchies = hiers;
			argSniffer.Members = mems;
		}

        /// <summary>
        /// Hierarchy names are fixed through the DataEngine first, because CaptionsToUniqueNames
        /// receives those fixed names. Each returned member is then re-read through its
        /// MEMBER_UNIQUE_NAME property. A MetadataException on one member keeps that member's
        /// CaptionsToUniqueNames result instead of failing the whole conversion. Both arrays are
        /// passed by ref, so the caller's locals are replaced.
        /// </summary>
        void ConvertToUniqueNames(ArgumentSnifferInfo wb, Connection conn, ref string[] hiers, ref string[] mems)
        {
            hiers = hiers.Select(hier => FuncRuntime.DataEngine.FixHierarchyName(conn, hier)).ToArray();
            IList<string> uniqueMems = Queries.CaptionsToUniqueNames(GetCaller(wb), conn.Id, hiers, mems);

            mems = uniqueMems.Select(mem =>
            {
                try
                {
                    return FuncRuntime.DataEngine.GetMemberProp(conn, mem, "MEMBER_UNIQUE_NAME");
                }
                catch (TalmeVio.Data.Access.MetadataException)
                {
                    return mem;
                }
            }).ToArray();
        }

        /// <summary>
        /// Builds the caller cell from the formula location stored on the sniffer rather than from
        /// spreadsheet arguments. ConvertToUniqueNames uses it because it only has the sniffer at
        /// hand.
        /// </summary>
        static FormulaCell GetCaller(ArgumentSnifferInfo argSniffer)
        {
            return new FormulaCell(argSniffer.CurrentFormulaLocal, argSniffer.CurrentWorksheet, argSniffer.CurrentColumn, argSniffer.CurrentRow);
        }

		/// <summary>
		/// Arguments 1 to 3 must be numbers (position, top-or-bottom, maximum count) and arguments
		/// 4 to 6 text (measure, rank hierarchy, rank members). The filter tuple starts at index 7.
		/// The rank hierarchy and members are stored without resolution.
		/// </summary>
		private void SniffXL3ValueRankLookup(IArguments arguments, IValue result)
		{
			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;

			int iConnectionId;

			if (!TryGetConnectionID(arguments, result, out iConnectionId))
			{
				return;
			}

			if (!CheckMandatoryArguments(arguments, result, 
				new[] { 1, 2, 3, 4, 5, 6 }, 
				new[] { ValueType.Number, ValueType.Number, ValueType.Number, ValueType.Text, ValueType.Text, ValueType.Text }))
			{
				return; 
			}

			// The int casts truncate, so a position of 2.9 is recorded as 2.
			int position = (int)arguments[1].Number;
			int topOrBottom = (int)arguments[2].Number;
			int maxCount = (int)arguments[3].Number;
			string measure = arguments[4].Text;
			string rankHier = arguments[5].Text;
			string rankMems = arguments[6].Text;

			string[] hiers;
			string[] mems;

			if (!TryGetFilterTuple(arguments, result, 7, out hiers, out mems))
			{
                return;
            }

			argSniffer.ConnectionID = iConnectionId;
			argSniffer.Position = position;
			argSniffer.TopOrBottom = topOrBottom;
			argSniffer.MaxCount = maxCount;
			argSniffer.Measure = measure;
			argSniffer.RankHierarchy = rankHier;
			argSniffer.RankMembers = rankMems;
			argSniffer.Hierarchies = hiers;
			argSniffer.Members = mems;
		}

		/// <summary>
		/// Unlike the other XL3 functions, this one is registered without a prefix, under the fixed
		/// name XL3ArgumentSniffer.
		/// </summary>
		internal XL3ArgumentSniffer(FunctionRuntime FuncRuntime)
			: base(FuncRuntime, "XL3ArgumentSniffer", Volatility.Invariant, ValueType.Number)
		{
		}

		/// <summary>
		/// No connection is parsed here. Argument 0 becomes the single hierarchy, and each missing
		/// trailing argument leaves its field null. The third argument is kept as any value type
		/// via GetObjectValue. The fourth (search zone) is stored in the Property field.
		/// </summary>
		private void SniffSUBNM(IArguments arguments, IValue result)
		{
			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;

			var argHiers = arguments[0].Text;

			string resultSetName;

			if(arguments.Count > 1)
			{
				resultSetName = arguments[1].Text;
			}
			else
			{
				resultSetName = null;
			}

			object filters;
			if(arguments.Count > 2)
			{
				filters = GetObjectValue(arguments[2]);
			}
			else
			{
				filters = null;
			}

			string srchZone;
			if(arguments.Count > 3)
			{
				srchZone = arguments[3].Text;
			}
			else
			{
				srchZone = null;
			}

			argSniffer.Hierarchies = new[] {argHiers};
			argSniffer.ObjectName = resultSetName;
			argSniffer.SelectionObject = filters;
			argSniffer.Property = srchZone;
		}

		/// <summary>
		/// The connection is looked up by name through TM1Controller rather than by ID. If it is
		/// not found, the method returns with the sniffer unchanged, though EvaluateImpl still
		/// flags Set.
		/// </summary>
		private void SniffDBRW(IArguments arguments, IValue result)
		{
			var argSniffer = FuncRuntime.Workbook.ArgumentSniffer;

			var connectionName = Function.GetStringValue(arguments[0]);

			var connection = TM1Controller.GetTM1Connection(FuncRuntime.Workbook, connectionName);
			if(connection == null)
				return;

			// Collects every argument after the connection name; for example, 5 arguments give 4
			// coordinate strings. These are converted into hierarchy/member pairs using the
			// workbook's DBRW parsing option.
			var tm1Coordinates = Function.GetAllStrings(arguments, 1, arguments.Count - 1, true);

			string[] hierarchies;
			string[] members;

			TM1Controller.ConvertTM1Tuple(FuncRuntime.DataEngine, connection, tm1Coordinates,
				FuncRuntime.Workbook.FormulaOptions.ParseTM1DBRWUsingCubewiseRules, out hierarchies, out members);

			if(argSniffer.ConvertToUniqueNames)
			{
				ConvertToUniqueNames(argSniffer, connection, ref hierarchies, ref members);
			}

			argSniffer.ConnectionID = connection.Id;
			argSniffer.Hierarchies = hierarchies;
			argSniffer.Members = members;
		}
	}
}
