/*
 * Holds the business rules and parameters that are read from a fixed block of five worksheet
 * columns starting at row 50, and saves and loads the rule collection as XML. UpdateRules takes a
 * snapshot of that block. Only when the snapshot differs from the previous one does it clear
 * everything and read the parameters again. Rules are built lazily, one connection at a time, by
 * EnsureRulesForConnection the first time a Find or Has method asks about that connection. Lookups
 * rank candidates as exact database and cube first, then database only, then global, so the more
 * specific rows win. Calculated member names are kept per thread in one ThreadLocal set that every
 * rule scope also receives.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System;
using System.Drawing;
using System.Threading;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules
{
	public class RuleManager : SerialisableObject, IRangeDrivenObject, IGuidObject
	{
		/// <summary>
		/// Holds the rules loaded from XML and the rules built per connection from the sheet;
		/// UpdateRules clears it whenever the sheet block changes.
		/// </summary>
		private RuleCollection _rules;
		/// <summary>
		/// Filled only by ReadParamaters from the sheet; WriteXml does not write it and ReadXml
		/// does not touch it.
		/// </summary>
		private ParameterCollection _parameters;

		public RuleManager() : base()
		{
			// ReadXml replaces this value when the element carries a "guid" attribute.
			Guid = Guid.NewGuid();
			_rules = new RuleCollection();
			_parameters = new ParameterCollection();
		}

		public Guid Guid { get; private set; }

		/// <summary>
		/// Each thread sees its own set through this ThreadLocal. The same instance is handed to
		/// every rule scope (in ReadXml and CreateRule), so a scope reads the set of whichever
		/// thread calls it.
		/// </summary>
		private readonly ThreadLocal<HashSet<string>> _calcMembers = new ThreadLocal<HashSet<string>>();

		#region IRangeDrivenObject
		/// <summary>
		/// Always true, so a change in any driving cell triggers Refresh.
		/// </summary>
		public bool RefreshOnDrivingCellChange { get { return true; } }

		/// <summary>
		/// Returns the ranges that should trigger a change
		/// </summary>
		public List<Range> GetDrivingRanges()
		{
			// Only rules already in the collection contribute; rules for a connection that has not
			// been queried yet are not built here.
			return _rules.GetDrivingRanges();
		}

		public void Refresh()
		{
			_rules.Refresh();
		}
		#endregion

		/// <summary>
		/// Builds this connection's rules first if needed. It then keeps only rules whose scope is
		/// a CubeRuleScope tied to this connection and ranks them by database and cube specificity.
		/// </summary>
		private IEnumerable<IRule> GetRulesForConnectionInPreferredOrder(DataEngine de, Connection conn)
		{
			EnsureRulesForConnection(de, conn);
			return GetObjectsForConnectionInPreferredOrder(conn, _rules.Where(r => r.Scope is CubeRuleScope a && a.ConnInfo.ForConnection(conn)), r => (ICubeRestrictedObject)r.Scope);
		}

		/// <summary>
		/// Parameters carry no connection info, so they are filtered only by their database and
		/// cube text.
		/// </summary>
		private IEnumerable<Parameter> GetParametersForConnectionInPreferredOrder(Connection conn)
		{
			return GetObjectsForConnectionInPreferredOrder(conn, _parameters, x => x);
		}

		/// <summary>
		/// Orders the objects as exact database+cube matches, then database-only (empty cube), then
		/// global (both empty). A row with a database but no cube on a different database, or with
		/// a cube but no database, matches none of the groups and is dropped. The database and cube
		/// may be given by name or by caption. Comparisons use the current culture and ignore case.
		/// </summary>
		private static IEnumerable<T> GetObjectsForConnectionInPreferredOrder<T>(Connection conn, IEnumerable<T> objects, Func<T, ICubeRestrictedObject> getRestricedObj)
		{
			// When a caption property is missing, TryGetValue leaves the caption null and only the
			// name comparison can match.
			conn.Properties.TryGetValue("XL3_DATABASE_CAPTION", out string connDbCaption);
			conn.Properties.TryGetValue("XL3_CUBE_CAPTION", out string connCubeCaption);
			// The empty check stops a null or empty row value from matching a missing (null)
			// caption.
			bool IsNameOrCaption(string s, string name, string caption) => string.Equals(s, name, StringComparison.CurrentCultureIgnoreCase) || (!s.IsNullOrEmpty() && string.Equals(s, caption, StringComparison.CurrentCultureIgnoreCase));
			// Each query is deferred, so getRestricedObj runs again every time the result is
			// enumerated.
			IEnumerable<T> exactMatches = from x in objects.Select(o => new { o, ro = getRestricedObj(o) }) where IsNameOrCaption(x.ro.Database, conn.Database.Value, connDbCaption) && IsNameOrCaption(x.ro.Cube, conn.Cube.Value, connCubeCaption) select x.o;
			IEnumerable<T> databaseMatches = from x in objects.Select(o => new { o, ro = getRestricedObj(o) }) where IsNameOrCaption(x.ro.Database, conn.Database.Value, connDbCaption) && x.ro.Cube.IsNullOrEmpty() select x.o;
			IEnumerable<T> globalMatches = from x in objects.Select(o => new { o, ro = getRestricedObj(o) }) where x.ro.Database.IsNullOrEmpty() && x.ro.Cube.IsNullOrEmpty() select x.o;
			// Concat keeps the group order, so FirstOrDefault and GroupBy(...).First() in callers
			// pick the most specific match.
			return exactMatches.Concat(databaseMatches).Concat(globalMatches);
		}

		public void Clear()
		{
			_rules.Clear();
			_parameters.Clear();
		}

		/// <summary>
		/// Exposes whatever rules exist now without building any for a connection.
		/// </summary>
		public IEnumerable<IRule> Rules => _rules;

		public bool HasRules(DataEngine de, Connection conn)
		{
			return FindRules(de, conn).Any();
		}

		public bool HasRules(DataEngine de, Connection conn, RuleTypes type)
		{
			return FindRules(de, conn, type).Any();
		}

		public bool HasRules(DataEngine de, Connection conn, string hierarchy)
		{
			return FindRules(de, conn, hierarchy).Any();
		}

		public bool HasRules(DataEngine de, Connection conn, IEnumerable<IEnumerable<MemberInfoList>> members)
		{
			// Gathers the unique names of every hierarchy on the non-null axes. The HashSet uses
			// the default case-sensitive comparer.
			HashSet<string> allhiers = new HashSet<string>(members.Where(axis => axis is not null).SelectMany(axis => axis, (axis, hier) => hier.UniqueName));
			// FindRules(de, conn) returns only rules with an ICubeRuleScope, which this cast
			// relies on.
			return FindRules(de, conn).Any(r => allhiers.Contains(((ICubeRuleScope)r.Scope).Hierarchy));
		}

		public IRule FindRule(DataEngine de, Connection conn, RuleTypes type, string hierarchy)
		{
			// Takes the first match in preferred order, so a database and cube row beats a
			// database-only or global row for the same type and hierarchy.
			return GetRulesForConnectionInPreferredOrder(de, conn).FirstOrDefault(r => r.Type == type && r.Scope is ICubeRuleScope a && a.Hierarchy == hierarchy);
		}

		public IEnumerable<IRule> FindRules(DataEngine de, Connection conn, RuleTypes type, string hierarchy)
		{
			// Unlike the other FindRules overloads, this returns every match in preferred order
			// without removing duplicates.
			return GetRulesForConnectionInPreferredOrder(de, conn).Where(r => r.Type == type && r.Scope is ICubeRuleScope a && a.Hierarchy == hierarchy);
		}

		public IEnumerable<IRule> FindRules(DataEngine de, Connection conn, string hierarchy)
		{
			// GroupBy keeps first-seen order in LINQ to Objects, so First is the most specific
			// rule of each type. For example, an exact-match Actual rule and a global Actual rule
			// on the same hierarchy yield only the exact one.
			return GetRulesForConnectionInPreferredOrder(de, conn).Where(r => r.Scope is ICubeRuleScope a && a.Hierarchy == hierarchy).GroupBy(r => r.Type).Select(rByType => rByType).Select(x => x.First());
		}

		public IEnumerable<IRule> FindRules(DataEngine de, Connection conn, RuleTypes type)
		{
			// Keeps one rule per hierarchy for the requested type, again the most specific one.
			return GetRulesForConnectionInPreferredOrder(de, conn).Where(r => r.Type == type && r.Scope is ICubeRuleScope).GroupBy(r => ((ICubeRuleScope)r.Scope).Hierarchy).Select(rByHier => rByHier).Select(x => x.First());
		}

		public IEnumerable<IRule> FindRules(DataEngine de, Connection conn)
		{
			// The anonymous key compares type and hierarchy by value, so one rule is kept per type
			// and hierarchy pair.
			return GetRulesForConnectionInPreferredOrder(de, conn).Where(r => r.Scope is ICubeRuleScope).GroupBy(r => new { r.Type, ((ICubeRuleScope)r.Scope).Hierarchy }).Select(rByType => rByType).Select(x => x.First());
		}

		internal object GetParameterValue(Connection conn, string name)
		{
			// Matches the name case-insensitively in preferred order. It returns null when no
			// parameter matches or the matching value is null.
			return GetParametersForConnectionInPreferredOrder(conn).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase))?.Value;
		}

		public IValueCalculator CreateCalculator(Connection conn, IValueRuleAction action, BusinessChartPart part, BusinessChartSeries series)
		{
			// The action must implement IValueCalculatorFactory, or the cast throws
			// InvalidCastException.
			return ((IValueCalculatorFactory)action).CreateCalculator(this, conn, part, series);
		}

		public IValueConvertor CreateConvertor(Connection conn, IValueRuleAction action, BusinessChartPart.ChartTypes chartType, BusinessChartSeries.CalculationTypes calcType)
		{
			return ((IValueCalculatorFactory)action).CreateConvertor(this, conn, chartType, calcType);
		}


		public const string RuleHighlightHeirarchyName = "Business Rule";

		public const string PositiveVarianceRuleName = "Positive Variance";
		public const string NegativeVarianceRuleName = "Negative Variance";
		public const string ZeroVarianceRuleName = "Zero Variance";
		public const string IncreaseRuleName = "Increase";
		public const string DecreaseRuleName = "Decrease";
		public const string NoChangeRuleName = "No Change";

		/// <summary>
		/// The rule block starts at row FirstRuleRow and spans five columns in the order database,
		/// cube, type, object and value, as the column constants below give.
		/// </summary>
		private const int FirstRuleColumn = 0;
		private const int FirstRuleRow = 50;
		private const int RuleColumnCount = 5;

		private const int RuleDatabaseColumn = 0;
		private const int RuleCubeColumn = 1;
		private const int RuleTypeColumn = 2;
		private const int RuleObjectColumn = 3;
		private const int RuleValueColumn = 4;

		/// <summary>
		/// Set by UpdateRules. Workbook dereferences it, which is only reached once
		/// createdRulesForConnections is non-null, and that happens only after UpdateRules is given
		/// a non-null sheet.
		/// </summary>
		private Worksheet _sheet;
		/// <summary>
		/// The block values last read. The next UpdateRules compares against them to decide whether
		/// to rebuild.
		/// </summary>
		private object[,] currentRuleValues;
		/// <summary>
		/// Connections whose rules have been built from the current snapshot. Null means no sheet
		/// is loaded, so EnsureRulesForConnection builds nothing.
		/// </summary>
		private List<CubeRuleScope.ConnectionInfo> createdRulesForConnections;

		public void CheckMembers(DataEngine de, Connection conn, IEnumerable<IEnumerable<MemberInfoList>> members)
		{
			// This is deferred, so the flattening runs again for each rule in the loop below.
			IEnumerable<MemberInfoList> hiers = members.Where(axis => axis is not null).SelectMany(axis => axis, (axis, hier) => hier);

			foreach (IRule ru in FindRules(de, conn))
			{
				string ruleHier = ((ICubeRuleScope)ru.Scope).Hierarchy;

				// Takes the first hierarchy across all axes whose unique name equals the rule's
				// hierarchy, compared ordinally.
				MemberInfoList hier = hiers.FirstOrDefault(h => h.UniqueName == ruleHier);
				if (hier is not null)
				{
					// Only entries of type Member are passed on to the scope check.
					IEnumerable<string> names = hier.Where(m => m.MemberType == MemberInfo.MemberTypes.Member).Select(m => m.UniqueName);

					ru.Scope.CheckMembers(de, conn, names);
				}
			}
		}

		/// <summary>
		/// Null clears this thread's set. An argument with no members leaves the set unchanged.
		/// Otherwise the names are merged in, so {A,B} followed by {B,C} gives {A,B,C}.
		/// </summary>
		public void SetCalculatedMembers(CalculationsCreatedEventArgs calculations)
		{
			if (calculations is null)
			{
				// This clears only the current thread's value; other threads keep their sets.
				_calcMembers.Value = null;
			}
			else if (calculations.Members.Count > 0)
			{
				// get dictionary for this thread it if not created
				HashSet<string> ourMembers = _calcMembers.Value;
				if (ourMembers is null)
				{
					_calcMembers.Value = new HashSet<string>(calculations.Members);
				}
				else
				{
					// dictionary already created, so just add members
					foreach (string name in calculations.Members)
					{
						ourMembers.Add(name);
					}
				}
			}
		}

		public CalculationsCreatedEventArgs GetCalculatedMembers()
		{
			HashSet<string> ourMembers = _calcMembers.Value;
			// A missing or empty set both report as null.
			if (ourMembers is null || ourMembers.Count == 0)
			{
				return null;
			}
			else
			{
				// The two other collections are passed empty; only the member names are reported.
				return new CalculationsCreatedEventArgs(ourMembers, Enumerable.Empty<string>(), Enumerable.Empty<string>());
			}
		}

		public override void WriteXml(XmlWriter writer)
		{
			// Only the guid and the rules are written; parameters are read back from the sheet
			// rather than from XML.
			writer.WriteStartElement("businessrulemanager");
			writer.WriteAttributeString("guid", Guid.ToString());
			_rules.WriteXml(writer);
			writer.WriteEndElement();
		}

		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "businessrulemanager")
			{
				throw new Exception("Unexpected Node");
			}
			// Captured before the attribute loop, because once the reader sits on an attribute
			// node IsEmptyElement no longer describes the element.
			bool isEmptyElement = reader.IsEmptyElement;

			while (reader.MoveToNextAttribute())
			{
				if (reader.Name == "guid")
				{
					// new Guid throws FormatException if the attribute text is not a valid GUID.
					this.Guid = new Guid(reader.Value);
				}
			}

			// Only the rules are cleared here; the parameters and the list of built connections
			// keep their current contents.
			_rules.Clear();

			if (isEmptyElement)
			{
				// A self-closing element has no children or end tag, so a single Read moves past
				// it.
				reader.Read();
			}
			else
			{
				// Move past the startelement for businessrulemanager
				reader.Read();

				// Each branch advances the reader. The loop exits at the closing
				// businessrulemanager tag, and Read then moves past it.
				while (true)
				{
					switch (reader.LocalName)
					{
						case ("businessrulemanager"):
							{
								reader.Read();
								return;
							}
						case ("rules"):
							{
								_rules.ReadXml(reader);
								foreach (IRule r in Rules)
								{
									// Rules loaded from XML get this manager's thread-local set,
									// just as CreateRule does for rules built from the sheet.
									r.Scope.SetCalculatedMembers(_calcMembers);
								}
							}
							break;
						default:
							{
								reader.Skip();
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Gives the display name written into the sheet by InsertRules. FutureMonth and PastYear
		/// are shown as "Current Month" and "Current Year", which GetRuleType maps back. Any other
		/// value throws NotImplementedException.
		/// </summary>
		public static string GetRuleTypeName(RuleTypes rt)
		{
			switch (rt)
			{
				case (RuleTypes.PastYear): return "Current Year";
				case (RuleTypes.Current): return "Current";
				case (RuleTypes.FutureMonth): return "Current Month";
				case (RuleTypes.Actual): return "Actual";
				case (RuleTypes.Forecast): return "Forecast";
				case (RuleTypes.Plan): return "Plan";
				case (RuleTypes.Revenue): return "Revenue";
				case (RuleTypes.Expense): return "Expense";
				case (RuleTypes.Total): return "Total";
				case (RuleTypes.Subtotal): return "Subtotal";
			}
			throw new NotImplementedException();
		}

		private static RuleTypes? GetRuleType(string s)
		{
			// The parse ignores case, so "actual" gives Actual. Enum.TryParse also accepts numeric
			// text.
			if (System.Enum.TryParse(s, true, out RuleTypes rt))
			{
				return rt;
			}
			// Spaces are removed after lowercasing, so "Current Year" fails the enum parse,
			// becomes "currentyear" here and maps to PastYear.
			switch (s.ToLowerInvariant().Replace(" ", ""))
			{
				case ("currentmonth"): return RuleTypes.FutureMonth;
				case ("currentyear"): return RuleTypes.PastYear;
				case ("growthgood"): return RuleTypes.Revenue;
				case ("growthbad"): return RuleTypes.Expense;
			}
			return null;
		}

		/// <summary>
		/// Maps the alternative spellings to the names IsParameterName accepts. For example,
		/// "Expected Growth Good Sign" becomes "ExpectedRevenueSign", and any other name is
		/// returned unchanged.
		/// </summary>
		private static string StandardiseParameterName(string name)
		{
			switch (name.ToLowerInvariant().Replace(" ", ""))
			{
				case ("expectedgrowthgoodsign"): return "ExpectedRevenueSign";
				case ("expectedgrowthbadsign"): return "ExpectedExpenseSign";
			}
			return name;
		}

		private static bool IsParameterName(string name)
		{
			// The check ignores case but, unlike StandardiseParameterName, does not strip spaces.
			string nameLc = name.ToLowerInvariant();
			switch (nameLc)
			{
				case ("expectedrevenuesign"):
				case ("expectedexpensesign"):
					{
						return true;
					}
			}
			return false;
		}

		/// <summary>
		/// Reset on each UpdateRules call that has a non-null sheet; UpdateRules(null) leaves it
		/// unchanged.
		/// </summary>
		public bool HasFormula { get; private set; }

		private Workbook Workbook
		{
			get
			{
				return _sheet.Workbook;
			}
		}

		public void UpdateRules(Worksheet sheet)
		{
			_sheet = sheet;
			if (sheet is null)
			{
				// A null sheet clears everything, and the null createdRulesForConnections stops
				// any rules from being built later.
				_rules.Clear();
				_parameters.Clear();
				createdRulesForConnections = null;
				currentRuleValues = null;
				return;
			}
			Range range = sheet.UsedRange;
			// The used range's first row plus its row count, minus one. A range starting at row 0
			// with 60 rows gives 59.
			int lastUsedRow = range.Row + range.RowCount - 1;
			// When the block is unchanged, the rules already built for each connection are kept.
			// When it changes, everything is cleared and rules are rebuilt lazily per connection
			// on the next lookup.
			if (!CompareRanges(sheet, FirstRuleRow, lastUsedRow, FirstRuleColumn, RuleColumnCount, currentRuleValues, out object[,] newValues))
			{
				_rules.Clear();
				_parameters.Clear();
				createdRulesForConnections = new List<CubeRuleScope.ConnectionInfo>();
				currentRuleValues = newValues;
				// Parameters are read at once for all connections, unlike rules.
				ReadParamaters();
			}
		}

		private bool CompareRanges(Worksheet sheet, int firstRow, int lastRow, int firstColumn, int columnCount, object[,] currentValues, out object[,] newValues)
		{
			// If the used range ends above the first rule row, there is no block to read.
			if (lastRow >= firstRow)
			{
				Range rngToCheck = sheet.Cells[firstRow, firstColumn, lastRow, firstColumn + columnCount - 1];
				newValues = rngToCheck.ValueArray;
				HasFormula = rngToCheck.HasFormulaInAnyCell;
			}
			else
			{
				// A zero-row array of the right width still has dimensions, so two empty blocks in
				// a row compare as equal.
				newValues = new object[0, columnCount];
				HasFormula = false;
			}

			bool currentValuesMatch = false;
			// A null previous snapshot, for example on the first call, or a change in size counts
			// as a difference and triggers a rebuild.
			if (currentValues is not null && currentValues.GetLength(0) == newValues.GetLength(0) && currentValues.GetLength(1) == newValues.GetLength(1))
			{
				int firstTestRow = currentValues.GetLowerBound(0);
				int lastTestRow = currentValues.GetUpperBound(0);
				int firstTestColumn = currentValues.GetLowerBound(1);
				int lastTestColumn = currentValues.GetUpperBound(1);

				currentValuesMatch = true;
				for (int r = firstTestRow; r <= lastTestRow; r++)
				{
					for (int c = firstTestColumn; c <= lastTestColumn; c++)
					{
						// object.Equals handles nulls and compares boxed values by value, but a
						// number and its text form, such as 1.0 and "1", differ.
						if (!object.Equals(currentValues[r, c], newValues[r, c]))
						{
							currentValuesMatch = false;
							break;
						}
					}
					if (!currentValuesMatch)
					{
						break;
					}
				}
			}
			return currentValuesMatch;
		}

		/// <summary>
		/// Blank database and cube cells inherit the last non-blank value above them, while type
		/// and value do not. For example, a row (Sales, Plan, ExpectedRevenueSign, 1) followed by a
		/// row (blank, blank, Expected Growth Bad Sign, -1) gives a Sales/Plan ExpectedExpenseSign
		/// parameter. The object column is not read.
		/// </summary>
		private void ReadParamaters()
		{
			string lastDb = null;
			string lastCube = null;
			object[,] curvalues = currentRuleValues;
			int firstrow = curvalues.GetLowerBound(0);
			int firstcol = curvalues.GetLowerBound(1);
			int lastrow = curvalues.GetUpperBound(0);

			for (int r = firstrow; r <= lastrow; r++)
			{
				string db = curvalues[r, firstcol] as string;
				string cub = curvalues[r, firstcol + 1] as string;
				string type = curvalues[r, firstcol + 2] as string;
				object value = curvalues[r, firstcol + 4];

				if (db.IsNullOrEmpty())
				{
					db = lastDb;
				}
				else
				{
					lastDb = db;
				}

				if (cub.IsNullOrEmpty())
				{
					cub = lastCube;
				}
				else
				{
					lastCube = cub;
				}

				// The value may be any non-null cell value, not only text.
				if (!db.IsNullOrEmpty() && !cub.IsNullOrEmpty() && !type.IsNullOrEmpty() && value != null)
				{
					// "*" becomes null, which places the parameter in the database-only or global
					// group of GetObjectsForConnectionInPreferredOrder.
					if (db == "*")
					{
						db = null;
					}
					if (cub == "*")
					{
						cub = null;
					}

					type = StandardiseParameterName(type);
					if (IsParameterName(type))
					{
						Parameter p = new Parameter
						{
							Database = db,
							Cube = cub,
							Name = type,
							Value = value,
						};
						_parameters.Add(p);
					}
				}
			}
		}

		private void EnsureRulesForConnection(DataEngine de, Connection conn)
		{
			// This runs once per connection per snapshot. Rows for other connections are skipped,
			// so each connection's build scans the whole block.
			if ((createdRulesForConnections is not null) && !createdRulesForConnections.Any(c => c.ForConnection(conn)))
			{
				StringComparer cmp = StringComparer.CurrentCultureIgnoreCase;

				CubeRuleScope.ConnectionInfo ci = new CubeRuleScope.ConnectionInfo(conn);

				List<Rule> rules = new List<Rule>();

				object[,] curvalues = currentRuleValues;
#pragma warning disable CS0618 // Type or member is obsolete
				conn.Properties.TryGetValue("XL3_DATABASE_CAPTION", out string connDbCaption);
				conn.Properties.TryGetValue("XL3_CUBE_CAPTION", out string connCubeCaption);

				List<Dictionary<string, string>> allhiers = de.GetHierarchies(conn);

				// ToDictionary throws if two hierarchies share a unique name under the
				// case-insensitive comparer.
				Dictionary<string, string> allhierUnByName = allhiers.ToDictionary(h => h["HIERARCHY_UNIQUE_NAME"], h => h["HIERARCHY_UNIQUE_NAME"], cmp);

				// Captions can repeat, so they are grouped and the first hierarchy with each
				// caption wins.
				Dictionary<string, string> allhierUnByCaption = allhiers.GroupBy(h => h["HIERARCHY_CAPTION"], cmp).ToDictionary(grp => grp.Key, grp => grp.First()["HIERARCHY_UNIQUE_NAME"], cmp);
#pragma warning restore CS0618 // Type or member is obsolete

				string lastDb = null;
				string lastCube = null;
				string lastType = null;
				string lastObject = null;

				int firstrow = curvalues.GetLowerBound(0);
				int lastrow = curvalues.GetUpperBound(0);
				int firstcol = curvalues.GetLowerBound(1);
#pragma warning disable IDE0018 // Inline variable declaration
				// Both are declared outside the loop and reused as out targets on every row.
				string expectedMdxColonMember = null;
				string constantValue = null;
#pragma warning restore IDE0018 // Inline variable declaration
				// Database, cube, type and object all carry down from the row above when blank,
				// but value does not. So a rule header row followed by rows holding only values
				// adds each value to the same rule.
				for (int r = firstrow; r <= lastrow; r++)
				{
					string db = curvalues[r, firstcol] as string;
					string cub = curvalues[r, firstcol + 1] as string;
					string type = curvalues[r, firstcol + 2] as string;
					string obj = curvalues[r, firstcol + 3] as string;
					string value = curvalues[r, firstcol + 4] as string;

					if (db.IsNullOrEmpty())
					{
						db = lastDb;
					}
					else
					{
						lastDb = db;
					}

					if (cub.IsNullOrEmpty())
					{
						cub = lastCube;
					}
					else
					{
						lastCube = cub;
					}

					if (type.IsNullOrEmpty())
					{
						type = lastType;
					}
					else
					{
						lastType = type;
					}

					if (obj.IsNullOrEmpty())
					{
						obj = lastObject;
					}
					else
					{
						lastObject = obj;
					}

					if (!(db.IsNullOrEmpty() || cub.IsNullOrEmpty() || type.IsNullOrEmpty() || obj.IsNullOrEmpty() || value.IsNullOrEmpty()))
					{
						if (db == "*")
						{
							db = null;
						}
						if (cub == "*")
						{
							cub = null;
						}

						// A row applies when its type is recognised and its database and cube are
						// each "*" (now null) or equal to this connection's name or caption.
						if (GetRuleType(type) is RuleTypes rt && (string.IsNullOrEmpty(db) || string.Equals(db, ci.Database, StringComparison.CurrentCultureIgnoreCase) || string.Equals(db, connDbCaption, StringComparison.CurrentCultureIgnoreCase)) && (string.IsNullOrEmpty(cub) || string.Equals(cub, ci.Cube, StringComparison.CurrentCultureIgnoreCase) || string.Equals(cub, connCubeCaption, StringComparison.CurrentCultureIgnoreCase)))
						{
							bool isCalcMember = false;
							bool isMdxColonSet = false;
							bool checkMemberProperties = false;
							string propName = null;

#pragma warning disable CS0618 // Type or member is obsolete
							// The object is looked up as a hierarchy, first by unique name and
							// then by caption. Otherwise it is tried as a member unique name for a
							// member-property rule.
							if (allhierUnByName.TryGetValue(obj, out string hierUn) || allhierUnByCaption.TryGetValue(obj, out hierUn))
							{
								// The value is classified as an MDX set, then as an MDX member;
								// otherwise a formula-member lookup is tried at its cell.
								if (de.IsMdxColonSet(conn, value, out string constantp, out expectedMdxColonMember))
								{
									isMdxColonSet = true;
								}
								else if (de.IsMdxColonMember(conn, value, out constantValue, out expectedMdxColonMember))
								{
									isCalcMember = true;
								}
								else
								{
									// This recovers the sheet position of the value cell. For the
									// third row of the snapshot (offset 2), the point is column 4,
									// row FirstRuleRow + 2.
									int LookupPositionOffset = FirstRuleRow + (r - firstrow);
									const int LookupPositionLeft = RuleValueColumn;

									if (Workbook.QueryClient.TryGetFormulaMember(_sheet.Name, new Point(LookupPositionLeft, LookupPositionOffset), value, out string newMember))
									{
										value = newMember;
									}
								}
							}
							else if (de.IsMemberUniqueName(conn, obj))
							{
								try
								{
									Dictionary<string, string> mp = de.GetMemberPropertyProps(conn, obj);
									hierUn = mp["HIERARCHY_UNIQUE_NAME"];
									propName = mp["PROPERTY_NAME"];
									checkMemberProperties = true;
								}
								catch (MetadataException)
								{
									// When the metadata lookup fails, a trailing ".[P]" is
									// stripped if P is one of MemberProperty.SystemProperties, and
									// the rest is looked up as a hierarchy.
									string attribName = MemberProperty.SystemProperties.FirstOrDefault(p => obj.EndsWith($".[{p}]", StringComparison.CurrentCultureIgnoreCase));
									if (attribName is not null)
									{
										hierUn = obj.Substring(0, obj.Length - $".[{attribName}]".Length);
										hierUn = de.GetHierProp(conn, hierUn, "HIERARCHY_UNIQUE_NAME");
										propName = attribName;
										checkMemberProperties = true;
									}
									else
									{
										// hierUn is still null from the failed lookups, so no rule
										// is created for this row. The same happens when the
										// object matches neither a hierarchy nor a member.
										OnInvalidRow(r - firstrow, "Invalid object");
									}
								}
							}
#pragma warning restore CS0618 // Type or member is obsolete
							if (hierUn is not null)
							{
								// Rows with the same type, database, cube and hierarchy share one
								// rule, so consecutive value rows build up a single scope.
								Rule rule = rules.FirstOrDefault(r => r.Type == rt && r.Scope is ICubeRuleScope cubeScope && cubeScope.Database == db && cubeScope.Cube == cub && cubeScope.Hierarchy == hierUn);

								if (rule is null)
								{
									rule = CreateRule(rt);
									CubeRuleScope cr = (CubeRuleScope)rule.Scope;
									cr.Database = db;
									cr.Cube = cub;
									cr.Hierarchy = hierUn;
									cr.ConnInfo = ci;
									rules.Add(rule);
								}

								// Any failure while adding the value is reported for that row
								// only. The rule was already added above, so it stays even if
								// empty.
								try
								{
									if (isMdxColonSet)
									{
										AddMdxSetToScope(rule, value);
									}
									else if (isCalcMember)
									{
										AddMdxMemberToScope(rule, value);
									}
									else
									{
										try
										{
											WildcardHelper.GetSearchCriteria(value, out string cleanValue, out SearchStringTypes ssvt);

											// An exact value on a hierarchy object is resolved to
											// a member unique name. Wildcards or a member-property
											// object become a search instead.
											if (!checkMemberProperties && ssvt == SearchStringTypes.Exact)
											{
#pragma warning disable CS0618 // Type or member is obsolete
												string memName = de.FixMemberName(conn, value, hierUn);
#pragma warning restore CS0618 // Type or member is obsolete
												string memUn = de.GetMemberProp(conn, memName, "MEMBER_UNIQUE_NAME");
												AddMemberToScope(rule, memUn);
											}
											else
											{
												AddSearchToScope(rule, cleanValue, ssvt, propName);
											}
										}
										catch (MetadataException) when (rule.Scope.AllowCalculatedMembers)
										{
#pragma warning disable CS0618 // Type or member is obsolete
											// When metadata lookup fails and the scope allows
											// calculated members, the fixed name is added without
											// resolving its unique name.
											string memName = de.FixMemberName(conn, value, hierUn);
#pragma warning restore CS0618 // Type or member is obsolete
											AddMemberToScope(rule, memName);
										}
									}
								}
								catch (Exception ex)
								{
									OnInvalidRow(r - firstrow, ex.Message);
								}
							}
						}
					}
				}
				// The connection is recorded even when no rows matched, so the block is not
				// scanned again for it until the sheet changes.
				_rules.AddRange(rules);
				createdRulesForConnections.Add(ci);
			}
		}

		/// <summary>
		/// A position comparison scope holds a single member, so a second value row for the same
		/// rule throws here. EnsureRulesForConnection catches that and reports it as an invalid
		/// row.
		/// </summary>
		private void AddMemberToScope(Rule rule, string memUn)
		{
			StringVariable sv = new StringVariable(memUn);
			if (rule.Scope is PositionComparisonRuleScope pcrs)
			{
				if (pcrs.Member is not null)
				{
					throw new InvalidOperationException("Member already set");
				}
				pcrs.Member = sv;
			}
			else if (rule.Scope is ICubeSetRuleScope scs)
			{
				scs.Members.Add(sv);
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		private void AddSearchToScope(Rule rule, string searchFor, SearchStringTypes searchType, string memPropName)
		{
			if (rule.Scope is ICubeSetRuleScope scs)
			{
				// Without a member-property name from the object column, the search matches member
				// captions.
				memPropName ??= "MEMBER_CAPTION";
				Search s = new Search()
				{
					Property = memPropName,
					Text = new StringVariable(searchFor),
					SearchStringType = searchType,
				};
				scs.Searches.Add(s);
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		private void AddMdxSetToScope(Rule rule, string mdx)
		{
			if (rule.Scope is ICubeSetRuleScope scs)
			{
				scs.MdxSets.Add(mdx);
			}
			else
			{
				throw new NotImplementedException();
			}
		}


		private void AddMdxMemberToScope(Rule rule, string mdx)
		{
			if (rule.Scope is ICubeSetRuleScope scs)
			{
				scs.MdxMembers.Add(mdx);
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		private void OnInvalidRow(int row, string reason)
		{
		}

		/// <summary>
		/// Picks the scope and action types for each rule type. FutureMonth compares positions with
		/// less-than-or-equal and PastYear with greater-than-or-equal; other types use set or
		/// descendants scopes.
		/// </summary>
		private Rule CreateRule(RuleTypes rt)
		{
			switch (rt)
			{
				case RuleTypes.FutureMonth:
					{
						return CreatePositionComparisonRule<IbcsFormattingRuleAction>(rt, ComparisonOperators.LessThanOrEqualTo);
					}
				case RuleTypes.PastYear:
					{
						return CreatePositionComparisonRule<IbcsPastYearFormattingRuleAction>(rt, ComparisonOperators.GreaterThanOrEqualTo);
					}
				case RuleTypes.Current:
				case RuleTypes.Actual:
					{
						return CreateRule<SetRuleScope, IbcsFormattingRuleAction>(rt);
					}
				case RuleTypes.Forecast:
					{
						return CreateRule<SetRuleScope, IbcsFormattingRuleAction>(rt);
					}
				case RuleTypes.Plan:
					{
						return CreateRule<SetRuleScope, IbcsFormattingRuleAction>(rt);
					}
				case RuleTypes.Revenue:
					{
						return CreateRule<DescendantsRuleScope, RevenueRuleAction>(rt);
					}
				case RuleTypes.Expense:
					{
						return CreateRule<DescendantsRuleScope, ExpenseRuleAction>(rt);
					}
				case RuleTypes.Total:
					{
						return CreateRule<SetRuleScope, TotalRuleAction>(rt);
					}
				case RuleTypes.Subtotal:
					{
						return CreateRule<SetRuleScope, SubtotalRuleAction>(rt);
					}
				default:
					break;
			}
			throw new NotImplementedException(rt.ToString());
		}

		private Rule CreatePositionComparisonRule<TAction>(RuleTypes type, ComparisonOperators op) where TAction : IRuleAction, new()
		{
			Rule r = CreateRule<PositionComparisonRuleScope, TAction>(type);
			((PositionComparisonRuleScope)r.Scope).Comparison = new ComparisonOperatorVariable(op);
			return r;
		}

		private Rule CreateRule<TScope, TAction>(RuleTypes type) where TScope : IRuleScope, new() where TAction : IRuleAction, new()
		{
			Rule r = new Rule
			{
				Type = type,
				Scope = new TScope(),
				Action = new TAction(),
			};
			// Every new scope shares this manager's thread-local set of calculated members.
			r.Scope.SetCalculatedMembers(_calcMembers);
			return r;
		}

		/// <summary>
		/// Writes database, cube, type name and hierarchy on the first row, then one member per row
		/// down the value column; the blank cells below are filled by carry-down when the block is
		/// read. With no members, the header row has no value and adds no rule. The new rows take
		/// effect only after the next UpdateRules.
		/// </summary>
		public void InsertRules(Worksheet sheet, string db, string cub, RuleTypes ruleType, string hier, IEnumerable<string> members)
		{
			// GetRuleTypeName throws for types it has no name for, before anything is written.
			string ruleTypeName = GetRuleTypeName(ruleType);
			Range range = sheet.UsedRange;
			int lastUsedRow = range.Row + range.RowCount - 1;
			// Starts at FirstRuleRow if the used range ends above it; otherwise one blank row is
			// left. A used range ending at row 60 puts the first new row at 62.
			int row = lastUsedRow < FirstRuleRow ? FirstRuleRow : lastUsedRow + 2;
			sheet.Cells[row, RuleDatabaseColumn].Value = db;
			sheet.Cells[row, RuleCubeColumn].Value = cub;
			sheet.Cells[row, RuleTypeColumn].Value = ruleTypeName;
			sheet.Cells[row, RuleObjectColumn].Value = hier;
			foreach (string m in members)
			{
				sheet.Cells[row, RuleValueColumn].Value = m;
				row++;
			}
		}
	}
}
