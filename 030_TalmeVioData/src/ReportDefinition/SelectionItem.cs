/*
 * Turns report-definition XML into selection items and copies existing ones. The XML entry point
 * accepts either a raw string, which it wraps in a reader and a serialisation culture scope, or a
 * reader already positioned on an element. It then picks the concrete type from the element's
 * local name and lets that instance read itself. Clone uses a chain of type checks to build a
 * fresh instance of the same type and fill it through that type's CopyFrom. An unknown tag makes
 * reading return false, while an unknown type makes cloning throw.
 */
using System;
using System.IO;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Base for everything that can appear inside a member selection. Reading and cloning are
    /// static here because the concrete type is not known until the tag or the runtime type has
    /// been inspected.
    /// </summary>
    public abstract class SelectionItem : OlapObject
    {
        /// <summary>
        /// Uses an as-cast, so this is null when the item has no parent or its parent is not a
        /// MemberSelection.
        /// </summary>
        public MemberSelection MemberSelection => Parent as MemberSelection;

        /// <summary>
        /// Null or empty input returns false with a null item and never creates a reader. Otherwise
        /// the result is whatever the reader overload decides for the root element.
        /// </summary>
        public static bool TryReadSelectionItem(ISerialisableObject sender, string xml, out SelectionItem item)
        {
            if (string.IsNullOrEmpty(xml))
            {
                item = null;
                return false;
            }

            // Uses the shared default reader settings, so string input is parsed the same way as
            // other serialised objects.
            var readerSettings = GetDefaultReadSettings();

            using var s = new StringReader(xml);
            // The culture scope stays open until the method returns, so it covers the whole nested
            // ReadXml call. The using declarations are disposed in reverse order: reader first,
            // then the scope, then the StringReader.
            using var serialisation = SerialisationCulture.BeginSerialisation();
            using var r = XmlReader.Create(s, readerSettings);

            // Skips the XML declaration, whitespace and comments so that LocalName below is the
            // root element's name rather than a prolog node.
            r.MoveToContent();
            return TryReadSelectionItem(sender, r, out item);
        }


        /// <summary>
        /// Dispatches on the current element's local name. Matching is case-sensitive, so "Member"
        /// falls to the default branch. Each recognised case builds a new instance and hands the
        /// reader to its ReadXml. The method returns true for every case except the default one.
        /// </summary>
        public static bool TryReadSelectionItem(ISerialisableObject sender, XmlReader reader, out SelectionItem item)
        {
            switch (reader.LocalName)
            {
                case "member":
                    var member = new Member();
                    member.ReadXml(reader);
                    item = member;
                    break;
                case "customselectionitem":
                    // The only case that goes through ReadUnknownElement with the sender instead
                    // of a typed ReadXml. A direct cast is used, so a result of another type
                    // throws InvalidCastException rather than falling to false.
                    var customSelectionItem = (CustomSelectionItem)ReadUnknownElement(sender, reader);
                    item = customSelectionItem;
                    break;
                case "currentmember":
                    var currentMember = new CurrentMember();
                    currentMember.ReadXml(reader);
                    item = currentMember;
                    break;
                case "defaultmember":
                    var defaultMember = new DefaultMember();
                    defaultMember.ReadXml(reader);
                    item = defaultMember;
                    break;
                case "level":
                    var level = new Level();
                    level.ReadXml(reader);
                    item = level;
                    break;
                case "kpi":
                    var kpi = new Kpi();
                    kpi.ReadXml(reader);
                    item = kpi;
                    break;
                case "microchartmember":
                    var element = new MicroChartMember();
                    element.ReadXml(reader);
                    item = element;
                    break;
                case "servercalculation":
                    var calculatedMember = new ServerCalculatedMember();
                    calculatedMember.ReadXml(reader);
                    item = calculatedMember;
                    break;
                case "rankcalculation":
                    var rankCalculatedMember = new RankCalculatedMember();
                    rankCalculatedMember.ReadXml(reader);
                    item = rankCalculatedMember;
                    break;
                case "runningtotalcalculation":
                    var runningTotalCalculatedMember = new RunningTotalCalculatedMember();
                    runningTotalCalculatedMember.ReadXml(reader);
                    item = runningTotalCalculatedMember;
                    break;
                case "tabularaggregatemeasure":
                    var tabularAggregateMeasure = new TabularAggregateMeasure();
                    tabularAggregateMeasure.ReadXml(reader);
                    item = tabularAggregateMeasure;
                    break;
                case "namedset":
                    var namedSet = new NamedSet();
                    namedSet.ReadXml(reader);
                    item = namedSet;
                    break;
                case "mdxstring":
                    var mdxSelection = new MdxStringSelectionItem();
                    mdxSelection.ReadXml(reader);
                    item = mdxSelection;
                    break;
                case "betweenset":
                    var betweenSelection = new BetweenSelectionItem();
                    betweenSelection.ReadXml(reader);
                    item = betweenSelection;
                    break;
                case "hierarchymembers":
                    var fullHierarchy = new HierarchyMembers();
                    fullHierarchy.ReadXml(reader);
                    item = fullHierarchy;
                    break;
                case "tupleset":
                    var tupleSet = new TupleSet();
                    tupleSet.ReadXml(reader);
                    item = tupleSet;
                    break;
                case "tuplearray":
                    var newItem = new TupleArray();
                    newItem.ReadXml(reader);
                    item = newItem;
                    break;
                case "aggregatemember":
                    var aggregateMember = new AggregateMember();
                    aggregateMember.ReadXml(reader);
                    item = aggregateMember;
                    break;
                case "absmember":
                    var absMember = new AbsMember();
                    absMember.ReadXml(reader);
                    item = absMember;
                    break;
                case "tablefilter":
                    var tableFilterSelectionItem = new TableFilterSelectionItem();
                    tableFilterSelectionItem.ReadXml(reader);
                    item = tableFilterSelectionItem;
                    break;
                default:
                    // The reader is left on the unrecognised element. A caller looping over
                    // siblings must skip it itself, or it will see the same node again.
                    item = null;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Copies by runtime type. The first matching check wins, so if one of these types derived
        /// from an earlier one, it would be cloned as that earlier type. Keep more specific types
        /// above their bases when adding cases. Several types handled here, such as
        /// SearchedCaseExpression, have no tag in TryReadSelectionItem.
        /// </summary>
        internal static SelectionItem Clone(SelectionItem item)
        {
            if (item is Member member)
            {
                var member2 = new Member();
                member2.CopyFrom(member);
                return member2;
            }
            else if (item is CurrentMember)
            {
                // CurrentMember and DefaultMember are recreated empty. No state is copied from the
                // source instance.
                return new CurrentMember();
            }
            else if (item is DefaultMember)
            {
                return new DefaultMember();
            }
            else if (item is Level level)
            {
                var level2 = new Level();
                level2.CopyFrom(level);
                return level2;
            }
            else if (item is Kpi kpi)
            {
                var kpi3 = new Kpi();
                kpi3.CopyFrom(kpi);
                return kpi3;
            }
            else if (item is ServerCalculatedMember calc)
            {
                var calc2 = new ServerCalculatedMember();
                calc2.CopyFrom(calc);
                return calc2;
            }
            else if (item is RankCalculatedMember rankCalc)
            {
                var rankCalc2 = new RankCalculatedMember();
                rankCalc2.CopyFrom(rankCalc);
                return rankCalc2;
            }
            else if (item is RunningTotalCalculatedMember runningTotalCalc)
            {
                var runningTotalCalc2 = new RunningTotalCalculatedMember();
                runningTotalCalc2.CopyFrom(runningTotalCalc);
                return runningTotalCalc2;
            }
            else if (item is TabularAggregateMeasure tabularAggregateMeasure)
            {
                var tabularAggregateMeasure2 = new TabularAggregateMeasure();
                tabularAggregateMeasure2.CopyFrom(tabularAggregateMeasure);
                return tabularAggregateMeasure2;
            }
            else if (item is CustomSelectionItem customSelectionItem)
            {
                // Custom items supply their own Clone instead of the new-and-CopyFrom pattern used
                // for the other types.
                var custom = customSelectionItem.Clone();
                return custom;
            }
            else if (item is NamedSet namedSet)
            {
                var namedSet2 = new NamedSet();
                namedSet2.CopyFrom(namedSet);
                return namedSet2;
            }
            else if (item is MdxStringSelectionItem mdxSelection)
            {
                var mdxSelection2 = new MdxStringSelectionItem();
                mdxSelection2.CopyFrom(mdxSelection);
                return mdxSelection2;
            }
            else if (item is BetweenSelectionItem betweenSelection)
            {
                var betweenSelection2 = new BetweenSelectionItem();
                betweenSelection2.CopyFrom(betweenSelection);
                return betweenSelection2;
            }
            else if (item is HierarchyMembers members)
            {
                var members2 = new HierarchyMembers();
                members2.CopyFrom(members);
                return members2;
            }
            else if (item is MicroChartMember element)
            {
                var element2 = new MicroChartMember();
                element2.CopyFrom(element);
                return element2;
            }
            else if (item is TupleSet tupleSet)
            {
                var tupleSet2 = new TupleSet();
                tupleSet2.CopyFrom(tupleSet);
                return tupleSet2;
            }
            else if (item is TupleArray tupleArray)
            {
                var tupleArray2 = new TupleArray();
                tupleArray2.CopyFrom(tupleArray);
                return tupleArray2;
            }
            else if (item is AggregateMember aggregateMember)
            {
                var aggregateMember2 = new AggregateMember();
                aggregateMember2.CopyFrom(aggregateMember);
                return aggregateMember2;
            }
            else if (item is AbsMember absMember)
            {
                var absMember2 = new AbsMember();
                absMember2.CopyFrom(absMember);
                return absMember2;
            }
            else if (item is SearchedCaseExpression searchedCaseExpression)
            {
                var expr2 = new SearchedCaseExpression();
                expr2.CopyFrom(searchedCaseExpression);
                return expr2;
            }
            else if (item is AscendantCountCalculatedMember ascendantCountCalculatedMember)
            {
                var calc2 = new AscendantCountCalculatedMember();
                calc2.CopyFrom(ascendantCountCalculatedMember);
                return calc2;
            }
            else if (item is AncestorPositionComparerCalculatedMember ancestorCalculatedMember)
            {
                var calc2 = new AncestorPositionComparerCalculatedMember();
                calc2.CopyFrom(ancestorCalculatedMember);
                return calc2;
            }
            else if(item is TableFilterSelectionItem tableFilterSelectionItem)
            {
                var filter2 = new TableFilterSelectionItem();
                filter2.CopyFrom(tableFilterSelectionItem);
                return filter2;
            }
            // Reached for null input as well as for any type not listed above, because the
            // is-checks fail on null.
            throw new NotImplementedException("Unknown SelectionItem");
        }
    }
}
