/*
 * Reads one page of an imported briefing-book XML document into report definitions, a connection,
 * views, comments and page-level custom named sets and calculated members. ReadInitialXml takes
 * the attributes of a Page element, and ReadXml walks a BriefingPage3 body. From there each
 * Command leads through DSH and Axes to each axis, its dimensions and their member sets, and each
 * DDLObjects element leads to the custom named sets and calculated members. Each reader checks
 * that it starts on its own element, skips children it does not know, and returns after reading
 * past the end tag that has its own local name. Anything that needs cube metadata (filters, sorts,
 * descendant level numbers) is queued as a deferred action, so those report parts stay unset until
 * RunPostFixes is called with a DataEngine and Connection.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using Connection = TalmeVio.Data.Connection;
using Member = TalmeVio.Data.ReportDefinition.Member;
using Newtonsoft.Json;
using TalmeVio.Extensions;

namespace TalmeVio.Model.Import.Proclarity
{
	public class Page : TalmeVio.Xml.Serialization.SerialisableObject
	{
		#region Properties

		/// <summary>
		/// Filled from DDLObjects in any command, so it collects sets from every command on the
		/// page rather than from one report.
		/// </summary>
		public List<CustomNamedSet> CustomNamedSets { get; private set; }
		public List<CustomCalculatedMember> CustomCalculatedMembers { get; private set; }

		/// <summary>
		/// Gets string keys for features that were read but cannot be represented, for example a
		/// Between filter that eliminates its matches.
		/// </summary>
		public List<string> UnsupportedItems { get; private set; }
		/// <summary>
		/// Unique names of dimensions that carry a SlicerDimension attribute, whatever its value,
		/// including ones later dropped from a filter axis for having no members.
		/// </summary>
		public List<string> Slicers { get; private set; }

		public List<TalmeVio.Data.ReportDefinition.Report> Reports { get; private set; }
		public ViewCollection Views { get; private set; }
		public string Comments { get; private set; }

		/// <summary>
		/// Actions queued while parsing that need a DataEngine and Connection. RunPostFixes runs
		/// these before PageFinalFixups, so filter set functions exist before sorts are attached
		/// beneath them.
		/// </summary>
		private List<Action<DataEngine, Connection>> PageFixups;
		/// <summary>
		/// Sort actions, which RunPostFixes runs only after every action in PageFixups so that each
		/// sort nests under the filters already built on its axis.
		/// </summary>
		private List<Action<DataEngine, Connection>> PageFinalFixups;


		public string HRef { get; private set; }
		public string MDID { get; private set; }
		public string Caption { get; private set; }
		public string Name { get; private set; }
		/// <summary>
		/// Keeps only the digits of Name and parses them, so "Page12" gives 12 and "A1B2" gives 12.
		/// A name with no digits, or more digits than fit in an int, gives 0. Name must already be
		/// set by ReadInitialXml, because Regex.Replace does not accept null.
		/// </summary>
		public int PageNumber => int.TryParse(System.Text.RegularExpressions.Regex.Replace(Name, "[^0-9]", ""), out int v) ? v : 0;

		public Connection Connection { get; private set; }

		#endregion

		#region Constructors

		public Page()
		{
			// The connection is replaced by a new one when a non-empty ConnectionInfo element is
			// read.
			Connection = new Connection();
			Reports = new List<Data.ReportDefinition.Report>();
			Views = new ViewCollection();

			PageFixups = new List<Action<DataEngine, Connection>>();
			PageFinalFixups = new List<Action<DataEngine, Connection>>();

			this.UnsupportedItems = new List<string>();
			this.Slicers = new List<string>();
			this.CustomNamedSets = new List<CustomNamedSet>();
			this.CustomCalculatedMembers = new List<CustomCalculatedMember>();
		}

		#endregion

		#region Methods

		public void ReadInitialXml(XmlReader reader)
		{
			// Expects the reader on the Page start element. Attributes other than those listed,
			// including xlink:type, are ignored.
			if (reader.LocalName != "Page")
				throw new Exception("Unexpected Node");

			while (reader.MoveToNextAttribute())
				switch (reader.Name)
				{
					case "xlink:href":
						HRef = reader.Value;
						break;

					case "MDID":
						MDID = reader.Value;
						break;

					case "Caption":
						Caption = reader.Value;
						break;

					case "Name":
						Name = reader.Value;
						break;

					case "xlink:type":
						break;
				}

			// Moves from the attribute just read to the node after the Page start tag.
			reader.Read();
		}

		/// <summary>When overridden in a derived class, generates the object from its XML representation.</summary>
		/// <param name="reader">An <see cref="T:System.Xml.XmlReader" /> used to read the object..</param>
		public override void ReadXml(XmlReader reader)
		{
			if (reader.LocalName != "BriefingPage3")
				throw new Exception("Unexpected Node");

			// A self-closing body has no end tag to wait for, so reading past it is all there is
			// to do.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					// Returns on the closing BriefingPage3 tag. Each case must leave the reader
					// past its element, or the loop would see the same node again.
					case "BriefingPage3":
						reader.Read();
						return;

					case "ConnectionInfo":
						ReadConnectionXML(reader);
						break;

					case "Commands":
						ReadCommandsXML(reader);
						break;

					case "Views":
						Views.ReadXml(reader);
						break;

					case "PlainText":
						// ReadElementContentAsString also moves the reader past the PlainText end
						// tag.
						this.Comments = reader.ReadElementContentAsString();
						break;

					default:
						reader.Read();
						break;
				}
			}
		}

		private void ReadCommandsXML(XmlReader reader)
		{
			if (reader.LocalName != "Commands")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "Commands":
						reader.Read();
						return;

					case "Command":
						// A command without a usable DSH/Axes block gives null and adds no report.
						var report = ReadCommandXML(reader);
						if (report != null)
							this.Reports.Add(report);

						break;

					default:
						reader.Read();
						break;
				}
			}
		}
		
		/// <summary>
		/// DDLObjects entries go into the page-wide lists, not into the report of the command that
		/// holds them.
		/// </summary>
		private void ReadDDLObjectsXml(XmlReader reader)
		{
			if (reader.LocalName != "DDLObjects")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "DDLObjects":
						reader.Read();
						return;

					case "NamedSet":
						ReadCustomNamedSet(reader);
						break;

					case "CalculatedMember":
						ReadCustomCalculatedMember(reader);
						break;

					default:
						reader.Read();
						break;
				}
			}
		}
		
		private void ReadCustomNamedSet(XmlReader reader)
		{
			if (reader.LocalName != "NamedSet")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			string caption = "";
			string mdx = "";
			string expressionType = "";
			MemberSelectionCollection memberSelectionCollection = null;

			while (reader.MoveToNextAttribute())
				switch (reader.Name)
				{
					case "Caption":
						caption = ParseMemberOrSetCaption(reader.Value);
						break;

					case "MDX":
						mdx = reader.Value;
						break;

					case "DDLExpressionType":
						expressionType = reader.Value;
						break;
				}

			// Read moves from the last attribute to the first child node.
			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					// Reaching the closing tag decides whether anything is kept. An empty caption,
					// a "Set" type with no members, an "MDX" type with no text or any other
					// DDLExpressionType adds nothing.
					case "NamedSet":
						if (!string.IsNullOrEmpty(caption))
						{
							CustomNamedSet customNamedSet = null;
							switch (expressionType)
							{
								case "Set":
									if (memberSelectionCollection == null || !memberSelectionCollection.Any())
										break;

									customNamedSet = new CustomNamedSet();
									customNamedSet.Type = CustomCalculationType.Set;
									customNamedSet.Members = memberSelectionCollection;	

									break;

								case "MDX":
									if (!string.IsNullOrEmpty(mdx))
									{
										customNamedSet = new CustomNamedSet();
										customNamedSet.Type = CustomCalculationType.MDX;
										customNamedSet.MDX = mdx;
									}
									break;
							}
							if (customNamedSet != null)
							{
								customNamedSet.Caption = caption;
								CustomNamedSets.Add(customNamedSet);
							}
						}
						reader.Read();
						return;

					case "MemberSet":
						// Only the last MemberSet child is kept, because each one replaces the
						// collection.
						memberSelectionCollection = new MemberSelectionCollection("");
						ReadMemberSetXML(reader, memberSelectionCollection, "MemberSet");
						break;

					default:
						reader.Read();
						break;
				}
			}
		}

		private void ReadCustomCalculatedMember(XmlReader reader)
		{
			if (reader.LocalName != "CalculatedMember")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			string caption = "";
			string format = "";
			int solveOrder = 0;
			string mdx = "";
			string expressionType = "";
			string parentMember = "";
			string hierarchy = "";
			MemberSelectionCollection memberSelectionCollection = null;

			while (reader.MoveToNextAttribute())
				switch (reader.Name)
				{
					case "Caption":
						caption = ParseMemberOrSetCaption(reader.Value);
						break;

					case "Format":
						format = reader.Value;
						break;

					case "SolveOrder":
						// A SolveOrder that does not parse is stored as 0.
						if (!int.TryParse(reader.Value, out solveOrder))
							solveOrder = 0;
						break;

					case "MDX":
						mdx = reader.Value;
						break;

					case "DDLExpressionType":
						expressionType = reader.Value;
						break;
				}

			reader.Read();
			while (true)
			{
				switch (reader.LocalName)
				{
					case "CalculatedMember":
						if (!string.IsNullOrEmpty(caption))
						{
							CustomCalculatedMember customCalculatedMember = null;
							switch (expressionType)
							{
								case "Set":
									if (memberSelectionCollection == null || !memberSelectionCollection.Any())
										break;

									customCalculatedMember = new CustomCalculatedMember();
									customCalculatedMember.Type = CustomCalculationType.Set;
									customCalculatedMember.MemberSet = memberSelectionCollection;

									break;

								case "MDX":
									if (!string.IsNullOrEmpty(mdx))
									{
										customCalculatedMember = new CustomCalculatedMember();
										customCalculatedMember.Type = CustomCalculationType.MDX;
										customCalculatedMember.MDX = mdx;
									}
									break;
							}
							if (customCalculatedMember != null)
							{
								customCalculatedMember.Caption = caption;
								customCalculatedMember.Format = format;
								customCalculatedMember.SolveOrder = solveOrder;
								customCalculatedMember.ParentMember = parentMember;
								customCalculatedMember.Hierarchy = hierarchy;
								CustomCalculatedMembers.Add(customCalculatedMember);
							}
						}
						reader.Read();
						return;

					case "MemberSet":
						memberSelectionCollection = new MemberSelectionCollection("");
						ReadMemberSetXML(reader, memberSelectionCollection, "MemberSet");
						break;

					// The Hierarchy and Member children give only names, read from their Name
					// attribute, for the hierarchy and parent member of the calculated member.
					case "Hierarchy":
						hierarchy = reader["Name"];
						reader.Read();
						break;

					case "Member":
						// A Member inside a MemberSet never reaches this case, because
						// ReadMemberSetXML reads that whole block.
						parentMember = reader["Name"];
						reader.Read();
						break;


					default:
						reader.Read();
						break;
				}
			}
		}

		/// <summary>
		/// Strips a wrapper from a caption or name that contains '!'. It keeps the text after the
		/// last '!' and drops the wrapper's closing characters. For a "#&lt;" prefix that is the
		/// final 2 characters, so "#&lt;x!Sales&gt;#" (11 characters, '!' at index 3) gives
		/// Substring(4, 5) = "Sales". For a "[&lt;##&lt;" prefix it is the final 5 characters. Any
		/// other string, or one without '!', comes back unchanged.
		/// </summary>
		private string ParseMemberOrSetCaption(string unparsed)
		{
			int findDot = unparsed.LastIndexOf('!');
			if (findDot != -1)
			{
				if (unparsed.StartsWith("#<"))
				{
					return unparsed.Substring(findDot + 1, unparsed.Length - findDot - 3);
				}
				else if (unparsed.StartsWith("[<##<"))
				{
					return unparsed.Substring(findDot + 1, unparsed.Length - findDot - 6);
				}
			}

			return unparsed;
		}

		/// <summary>
		/// Consumes a Measures block and keeps nothing. Calculated members inside it are skipped
		/// here, unlike those under DDLObjects.
		/// </summary>
		private void ReadMeasuresXML(XmlReader reader)
		{
			if (reader.LocalName != "Measures")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
				switch (reader.LocalName)
				{
					case "Measures":
						reader.Read();
						return;

					case "CalculatedMember":
						reader.Read();
						break;

					default:
						reader.Read();
						break;
				}
		}

		private TalmeVio.Data.ReportDefinition.Report ReadCommandXML(XmlReader reader)
		{
			TalmeVio.Data.ReportDefinition.Report report = null;

			if (reader.LocalName != "Command")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return report;
			}

			reader.Read();
			

			// If a command holds more than one DSH element, the report from the last one is
			// returned.
			while (true)
				switch (reader.LocalName)
				{
					case "Command":
						reader.Read();
						return report;

					case "Measures":
						ReadMeasuresXML(reader);
						break;

					case "DSH":
						report = ReadDSHXML(reader);
						break;

					case "DDLObjects":
						ReadDDLObjectsXml(reader);
						break;

					default:
						reader.Read();
						break;
				}
		}

		private TalmeVio.Data.ReportDefinition.Report ReadDSHXML(XmlReader reader)
		{
			TalmeVio.Data.ReportDefinition.Report report = null;

			if (reader.LocalName != "DSH")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return report;
			}

			reader.Read();
			while (true)
				switch (reader.LocalName)
				{
					case "DSH":
						reader.Read();
						return report;

					// A DSH without an Axes child returns null, and the command then adds no
					// report.
					case "Axes":
						report = ReadAxesXML(reader);
						break;

					default:
						reader.Read();
						break;
				}
		}

		private void ReadAxisXML(XmlReader reader, Axis oAxis)
		{
			// The reader may be on any of the six axis element names. The same names end the loop
			// below.
			if (reader.LocalName != "Background" && reader.LocalName != "Columns" && reader.LocalName != "Rows" && reader.LocalName != "Pages" && reader.LocalName != "Sections" && reader.LocalName != "Chapters")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			// Reset before the attributes are read, so only an explicit EliminateEmpty="Yes" makes
			// the axis non-empty.
			oAxis.NonEmpty = false;

			string strFilter1Type = "";
			string strFilter1Val1 = "";
			string strFilter1Val2 = "";
			string strSortType = "";
			string strFilter1Eliminate = "";
			string strFilter2Type = "";
			string strFilter2Val1 = "";
			string strFilter2Val2 = "";
			string strFilter2Eliminate = "";

			while (reader.MoveToNextAttribute())
				switch (reader.Name)
				{
					case "EliminateEmpty":
						if (reader.Value == "Yes")
							oAxis.NonEmpty = true;
						break;

					case "Filter1Val1":
						strFilter1Val1 = reader.Value;
						break;

					case "Filter1Val2":
						strFilter1Val2 = reader.Value;
						break;

					case "Filter1Type":
						strFilter1Type = reader.Value;
						break;

					case "Filter1Eliminate":
						strFilter1Eliminate = reader.Value;
						break;

					case "Filter2Val1":
						strFilter2Val1 = reader.Value;
						break;

					case "Filter2Val2":
						strFilter2Val2 = reader.Value;
						break;

					case "Filter2Type":
						strFilter2Type = reader.Value;
						break;

					case "Filter2Eliminate":
						strFilter2Eliminate = reader.Value;
						break;

					case "SortType":
						strSortType = reader.Value;
						break;
				}

			// All filter and sort attributes are gathered before the children are read, because
			// the queued actions below capture these locals.
			reader.Read();

			// Counts FilterTuples. The first tuple uses the Filter1 attributes and every later one
			// uses the Filter2 attributes.
			int i = 0;
			while (true)
				switch (reader.LocalName)
				{
					case "Background":
					case "Columns":
					case "Rows":
					case "Pages":
					case "Sections":
					case "Chapters":
						reader.Read();
						return;

					case "SortTuple":
						if (reader.IsEmptyElement)
						{
							reader.Read();
							break;
						}

						{
							// The tuple's members are read now, but the Sorting is built only in a
							// final fixup, because SetupSlice needs the data engine to resolve
							// each member's hierarchy.
							var mems = new MemberSelectionCollection("slice");
							ReadMemberSetXML(reader, mems, "SortTuple");

							if (mems.Count > 0)
							{
								this.PageFinalFixups.Add((de, conn) =>
								{
									Sorting set = new Sorting();
									SetupSlice(mems, de, conn, set.Slice);

									set.Type = SortingType.Value;
									// A SortType starting with "Desc" sorts descending, and
									// anything else, including an empty value, sorts ascending.
									// One ending in "Grouping" also keeps the hierarchy.
									set.Direction = new SortingDirectionVariable(strSortType.StartsWith("Desc") ? SortingDirection.Descending : SortingDirection.Ascending);
									set.PreserveHierarchy = strSortType.EndsWith("Grouping");

									// When filters already exist, the sort is added under the set
									// function FindRecursive returns for "has no child set
									// functions", so it applies to the filtered result.
									if (oAxis.SetFunctions.Count > 0)
									{
										oAxis.SetFunctions.FindRecursive(sf => { return sf.SetFunctions.Count == 0; }).SetFunctions.Add(set);
									}
									else
									{
										oAxis.SetFunctions.Add(set);
									}
								});
							}
						}
						break;

					case "FilterTuple":
						{
							var mems = new MemberSelectionCollection("slice");
							// The members are read even for an empty tuple. The queued SetupFilter
							// still runs then, with an empty slice.
							ReadMemberSetXML(reader, mems, "FilterTuple");
							if (i == 0)
							{
								this.PageFixups.Add((de, conn) => { SetupFilter(de, conn, oAxis, strFilter1Type, strFilter1Val1, strFilter1Val2, strFilter1Eliminate, mems); });
								++i;
							}
							else
							{
								this.PageFixups.Add((de, conn) => { SetupFilter(de, conn, oAxis, strFilter2Type, strFilter2Val1, strFilter2Val2, strFilter2Eliminate, mems); });
							}
						}
						break;					
						
					case "Dimensions":
						ReadDimensionsXML(reader, oAxis.Dimensions);
						break;

					default:
						reader.Read();
						break;
				}
		}

		/// <summary>
		/// Turns one filter's attribute strings into a set function on the axis. It is called from
		/// queued fixups, so the data engine is available to resolve slices. Types starting with
		/// Between, Above, Below, Top or Bottom are handled, and any other type adds nothing.
		/// </summary>
		private void SetupFilter(DataEngine de, Connection conn, Axis oAxis, string strFilterType, string strFilterVal1, string strFilterVal2, string strFilterEliminate, MemberSelectionCollection mems)
		{
			TalmeVio.Data.ReportDefinition.SetFunction talmevioFilter = null;
			// A Between filter is split into two filters joined on the axis. The Above half uses
			// Val1 and the Below half uses Val2, so BetweenInclusive with 100 and 500 gives >= 100
			// and then <= 500. Both halves are forced to Eliminate "No".
			if (strFilterType.StartsWith("Between"))
			{
				if (strFilterEliminate == "Yes")
				{
					this.UnsupportedItems.Add("importExcludeBetween");
				}

				SetupFilter(de, conn, oAxis, strFilterType.Replace("Between", "Above"), strFilterVal1, strFilterVal2, "No", mems);
				SetupFilter(de, conn, oAxis, strFilterType.Replace("Between", "Below"), strFilterVal2, strFilterVal1, "No", mems);
			}
			else if (strFilterType.StartsWith("Above") || strFilterType.StartsWith("Below"))
			{
				Filter filter = new Filter();
				// An unparseable value leaves 0 as the comparison threshold.
				double.TryParse(strFilterVal1, out double strFilterVal1AsDouble);
				filter.Value = new DoubleVariable(strFilterVal1AsDouble);
				SetupSlice(mems, de, conn, filter.LeftDimensions);

				var cmp = ComparisonOperators.GreaterThan;
				
				switch (strFilterType)
				{
					case "AboveExclusive":
						cmp = ComparisonOperators.GreaterThan;
						break;

					case "AboveInclusive":
						cmp = ComparisonOperators.GreaterThanOrEqualTo;
						break;

					case "BelowExclusive":
						cmp = ComparisonOperators.LessThan;
						break;

					case "BelowInclusive":
						cmp = ComparisonOperators.LessThanOrEqualTo;
						break;

					// A type such as bare "Above" or "Below", with no Inclusive/Exclusive suffix,
					// falls back to greater-than.
					default:
						cmp = ComparisonOperators.GreaterThan;
						break;
				}

				filter.FilterOperation = new ComparisonOperatorVariable(cmp);

				talmevioFilter = filter;
			}
			else if (strFilterType.StartsWith("Top") || strFilterType.StartsWith("Bottom"))
			{
				var rank = new Ranking();
				
				rank.IsTop = new BoolVariable(strFilterType.StartsWith("Top"));
				// A Top or Bottom type ending in "Count" ranks by count and one ending in "Sum"
				// ranks by sum. Any other suffix ranks by percent.
				if (strFilterType.EndsWith("Count"))
				{
					rank.RankBy = Ranking.RankByTypes.Count;
				}
				else if (strFilterType.EndsWith("Sum"))
				{
					rank.RankBy = Ranking.RankByTypes.Sum;
				}
				else
				{
					rank.RankBy = Ranking.RankByTypes.Percent;
				}

				int val = 10; // ProClarity default is 10 for filtering...
				int.TryParse(strFilterVal1, out val);
				rank.Count = new IntVariable(val);
				SetupSlice(mems, de, conn, rank.Slice);

				talmevioFilter = rank;				
			}

			// Where the new set function goes depends on Eliminate and on whether the axis already
			// has set functions.
			if (talmevioFilter != null)
			{
				if (strFilterEliminate == "Yes")
				{
					// With no existing set functions, an intersection Filter comparing the current
					// measure with itself (EqualTo, UseValue) is added first. This gives the
					// excluding filter something to be combined with.
					if (oAxis.SetFunctions.Count == 0)
					{
						
						Filter newFilter = new Filter();						
						newFilter.CombinationMode = SetFunctionCombinationModes.Intersection;

						newFilter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);
						newFilter.ValueComparisonType = Filter.ValueComparisonTypes.UseValue;

                        // The measures hierarchy unique name comes from a cube property, so both
                        // sides of the base filter use the same hierarchy.
                        var muh = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
						var leftDim = de.InitDimension(conn, muh);
						var rightDim = de.InitDimension(conn, muh);
						leftDim.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Member, 0));
						newFilter.LeftDimensions.Add(leftDim);
						rightDim.MemberSelections.Add(new MemberSelection(new CurrentMember(), MemberSelectionType.Member, 0));

						newFilter.RightDimensions.Add(rightDim);						
						
						oAxis.SetFunctions.Add(newFilter);						
					}
					else
					{
						// Otherwise the leaf set function found by FindRecursive is switched to
						// intersection instead of a new base being added.
						oAxis.SetFunctions.FindRecursive(set => { return set.SetFunctions.Count == 0; }).CombinationMode = SetFunctionCombinationModes.Intersection;
					}
				}

				// A non-eliminating filter nests under the current leaf. An eliminating one, or
				// the first one on an empty axis, is added at the top level of the axis.
				if (oAxis.SetFunctions.Count > 0 && strFilterEliminate != "Yes")
				{
					oAxis.SetFunctions.FindRecursive(set => { return set.SetFunctions.Count == 0; }).SetFunctions.Add(talmevioFilter);
				}
				else
				{
					oAxis.SetFunctions.Add(talmevioFilter);
				}
			}
		}

		/// <summary>
		/// Each member gets its own dimension, built from the hierarchy that the data engine
		/// reports for it. Three members therefore give three dimensions in the slice, even if they
		/// share a hierarchy. The same MemberSelection objects are moved in, not copies.
		/// </summary>
		private static void SetupSlice(MemberSelectionCollection mems, DataEngine de, Connection conn, DimensionCollection slice)
		{
			foreach (var mem in mems)
			{
				var dimUniqueName = de.GetMemberProp(conn, mem.Item.UniqueName, "HIERARCHY_UNIQUE_NAME");
				var dim = de.InitDimension(conn, dimUniqueName);
				dim.MemberSelections.Add(mem);
				slice.Add(dim);
			}
		}

		private TalmeVio.Data.ReportDefinition.Report ReadAxesXML(XmlReader reader)
		{
			if (reader.LocalName != "Axes")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return null;
			}

			reader.Read();
			// The Background element fills the Filters axis. The other five element names map to
			// axes with the same names.
			var report = new TalmeVio.Data.ReportDefinition.Report();
			while (true)
				switch (reader.LocalName)
				{
					case "Axes":
						reader.Read();
						return report;

					case "Background":
						ReadAxisXML(reader, report.Axes[Axes.Filters]);
						break;

					case "Columns":
						ReadAxisXML(reader, report.Axes[Axes.Columns]);
						break;

					case "Rows":
						ReadAxisXML(reader, report.Axes[Axes.Rows]);
						break;

					case "Pages":
						ReadAxisXML(reader, report.Axes[Axes.Pages]);
						break;

					case "Sections":
						ReadAxisXML(reader, report.Axes[Axes.Sections]);
						break;

					case "Chapters":
						ReadAxisXML(reader, report.Axes[Axes.Chapters]);
						break;

					default:
						reader.Read();
						break;
				}
		}

		private void ReadDimensionsXML(XmlReader reader, DimensionCollection dimensions)
		{
			if (reader.LocalName != "Dimensions")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
				switch (reader.LocalName)
				{
					case "Dimensions":
						reader.Read();
						return;

					case "Dimension":
						var dim = ReadDimensionXML(reader);
						if (dim != null)
						{
							// On the Filters axis a dimension with no member selections is
							// dropped. The break only leaves the switch, because ReadDimensionXML
							// has already read past the element.
							if (dimensions.Axis.ID == Axes.Filters)
							{
								if (dim.MemberSelections.Count <= 0)
								{
									break;
								}
							}

							dimensions.Add(dim);
						}
						break;

					default:
						reader.Read();
						break;
				}
		}

		private Dimension ReadDimensionXML(XmlReader reader)
		{
			var dim = new Dimension();

			if (reader.LocalName != "Dimension")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				// An empty Dimension element gives no dimension, so its attributes, including any
				// slicer flag, are never read.
				reader.Read();
				return null;
			}

			var isSlicer = false;

			while (reader.MoveToNextAttribute())
				switch(reader.Name)
				{
					case "Name":
						dim.DimensionUniqueName = reader.Value;
						break;

					case "SlicerDimension":
						isSlicer = true;
						break;
				}

			if (isSlicer)
			{
				this.Slicers.Add(dim.DimensionUniqueName);
			}

			reader.Read();
			while (true)
				switch (reader.LocalName)
				{
					case "Dimension":
						reader.Read();
						return dim;

					case "Hierarchy":
						// The Hierarchy child's Name attribute sets the dimension's unique name,
						// while the Name attribute on the Dimension sets its dimension unique
						// name.
						dim.UniqueName = reader["Name"];
						reader.Read();
						break;

					case "MemberSet":
						ReadMemberSetXML(reader, dim.MemberSelections, "MemberSet");
						break;

					default:
						reader.Read();
						break;
				}
		}

		/// <summary>
		/// Skips forward to the next NamedSet element and returns its Name attribute. If endElement
		/// is given, it then reads on until a node with that local name. The caller still has to
		/// read past that node.
		/// </summary>
		private string ReadNamedSetXML(XmlReader reader, string endElement)
		{
			while (reader.LocalName != "NamedSet")
				reader.Read();

			var id = reader["Name"];
			reader.Read();

			if (!string.IsNullOrEmpty(endElement))
			{
				while (reader.LocalName != endElement)
					reader.Read();
			}

			return id;
		}

		/// <summary>
		/// Same pattern as ReadNamedSetXML but for Level. Called with an empty endElement, it stops
		/// just after the Level node, so a following Member can be read.
		/// </summary>
		private string ReadLevelXML(XmlReader reader, string endElement)
		{
			while (reader.LocalName != "Level")
				reader.Read();

			var id = reader["Name"];
			reader.Read();

			if (!string.IsNullOrEmpty(endElement))
			{
				while (reader.LocalName != endElement)
					reader.Read();
			}

			return id;
		}

		private Member ReadMemberXML(XmlReader reader, string endElement)
		{
			Member mem = null;

			while (reader.LocalName != "Member")
				reader.Read();

			// Names ending in "].DEFAULTMEMBER", in any case, give null, so default-member
			// references add no selection.
			var uniquename = ParseMemberOrSetCaption(reader["Name"]);
			if (!string.IsNullOrEmpty(uniquename) && !uniquename.ToUpper().EndsWith("].DEFAULTMEMBER"))
			{
				mem = new Member();
				mem.UniqueName = uniquename;
			}

			reader.Read();

			// Stops on the first node whose local name is endElement, usually the closing tag of
			// the wrapper. The caller reads past it.
			while (reader.LocalName != endElement)
				reader.Read();

			return mem;
		}

		private void ReadMemberSetXML(XmlReader reader, MemberSelectionCollection memsels, string strTag)
		{
			if (reader.LocalName != strTag)
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();
			while (true)
				switch (reader.LocalName)
				{
					// Descendants is expected to hold a Level and then a Member. The selection is
					// added at once with offset -1, and the real level number is set by a fixup
					// once the data engine can look it up.
					case "Descendants":
						{
							reader.Read();

							string level = ReadLevelXML(reader, "");
							Member mem = ReadMemberXML(reader, "Descendants");

							if (!string.IsNullOrEmpty(level) && mem != null)
							{
								MemberSelection Sel = new MemberSelection(mem, MemberSelectionType.Descendants, -1);
								memsels.Add(Sel);

								PageFixups.Add((DataEngine de, Connection conn) =>
								{
									var lvl = de.GetLevelProp(conn, level, "LEVEL_NUMBER");
									// int.Parse throws if the engine's LEVEL_NUMBER is not
									// numeric. The fixup sets the offset on the same
									// MemberSelection object that is already in the collection.
									Sel.Offset = new IntVariable(int.Parse(lvl));
								});
							}

							reader.Read();
						}
						break;

					case "DescendantsLevel":
						{
							// The lIndex2 attribute is read before moving on, because attributes
							// belong to the start tag. If it does not parse, the selection is not
							// added.
							string lIndex2 = reader["lIndex2"];
							reader.Read();
							Member mem = ReadMemberXML(reader, "DescendantsLevel");

							if (mem != null && int.TryParse(lIndex2, out int lvl))
							{
								MemberSelection Sel = new MemberSelection(mem, MemberSelectionType.Descendants, lvl);
								memsels.Add(Sel);
							}

							reader.Read();
						}
						break;

					case "NamedSet":
						{
							reader.Read();
							// The parsed name is used as both caption and unique name of the named
							// set.
							string name = ParseMemberOrSetCaption(ReadNamedSetXML(reader, "NamedSet"));
							if (!string.IsNullOrEmpty(name))
							{
								var ns = new NamedSet();
								ns.Caption = name;
								ns.UniqueName = name;
								memsels.Add(new MemberSelection(ns));
							}
							reader.Read();
						}
						break;

					case "Children":
						{
							reader.Read();
							Member mem = ReadMemberXML(reader, "Children");
							if (mem != null)
							{
								var sel = new MemberSelection(mem, MemberSelectionType.Children, 0);
								memsels.Add(sel);
							}
							reader.Read();
						}
						break;

					case "Member":
						{
							// A self-closing Member element is skipped, because it has no inner
							// Member to read.
							if (!reader.IsEmptyElement)
							{
								reader.Read();
								Member mem = ReadMemberXML(reader, "Member");
								if (mem != null)
								{
									MemberSelection Sel = new MemberSelection(mem, MemberSelectionType.Member, 0);
									memsels.Add(Sel);
								}
								reader.Read();
							}
							else
							{
								reader.Read();
							}
						}
						break;

					default:
						// The wrapper's own closing tag ends the method. strTag is a name, such as
						// MemberSet, SortTuple or FilterTuple, that has no case of its own above.
						if (reader.LocalName == strTag)
						{
							reader.Read();
							return;
						}
						reader.Read();
						break;
				}
		}

		private void ReadConnectionXML(XmlReader reader)
		{
			if (reader.LocalName != "ConnectionInfo")
				throw new Exception("Unexpected Node");

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}

			reader.Read();

			// A non-empty ConnectionInfo starts from a new Connection, so fields not present in
			// this element are left at their defaults rather than carried over.
			Connection = new TalmeVio.Data.Connection();

			while (true)
			{
				switch (reader.LocalName)
				{
					case "ConnectionInfo":
						reader.Read();
						return;

					case "Provider":
						var caption = reader["Caption"];
						Connection.Type = caption == "MSOLAP" ? ConnectionType.AnalysisServices : ConnectionType.AnalysisServices;
						reader.Read();
						break;

					case "Server":
						Connection.Server = new StringVariable(reader["Name"]);
						reader.Read();
						break;

					case "Catalog":
						Connection.Database = new StringVariable(reader["Name"]);
						reader.Read();
						break;

					case "Cube":
						// The cube is taken from the Caption attribute, while server and catalog
						// come from the Name attribute.
						Connection.Cube = new StringVariable(reader["Caption"]);
						reader.Read();
						break;

					default:
						reader.Read();
						break;
				} 
			}
		}

		/// <summary>
		/// Must be called after ReadXml with the engine and connection that should resolve
		/// hierarchies and levels. Filters and descendant offsets are applied first, then sorts.
		/// </summary>
		public void RunPostFixes(DataEngine dataEngine, Connection conn)
		{
			PageFixups.ForEach(a => a.Invoke(dataEngine, conn));
			PageFixups.Clear();

			PageFinalFixups.ForEach(a => a.Invoke(dataEngine, conn));
			PageFixups.Clear();
		}

		#endregion

		/// <summary>
		/// ProClarity documents are only imported; they are never written back.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			throw new NotSupportedException();
		}
	}
}
