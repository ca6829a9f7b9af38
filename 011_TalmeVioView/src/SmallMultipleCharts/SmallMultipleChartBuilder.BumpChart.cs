using System.Collections.Generic;
using System.Reflection;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View.SmallMultipleCharts
{
    public partial class SmallMultipleChartBuilder
    {
        /// <summary>
        /// The ReportBuilder for Bump Charts, which are just a slope chart with a rank.
        /// </summary>
        private partial class BumpChartReportBuilder : StandardReportBuilder
        {
            /// <summary>
            /// Records which defaults get filled in, so that RestoreBumpReport can undo exactly
            /// those and nothing the user chose.
            /// </summary>
            internal override void SetupReport(DataEngine de)
            {
                // It's *very* easy not to set up the hierarchy for the rank calc.
                _hadNoXYZHierarchy = string.IsNullOrEmpty(SmallMultipleChart.XYZHierarchy);

                if (_hadNoXYZHierarchy)
                {
                    // Use the measures hierarchy if none is chosen.
                    SmallMultipleChart.XYZHierarchy = SmallMultipleChart.Report.MeasuresHierarchyUniqueName;
                }

                // The XYZ hierarchy may have just been set to the measures hierarchy above, so
                // this finds the dimension either way.
                Dimension xyzDimension = SmallMultipleChart.Report.FindDimension(SmallMultipleChart.XYZHierarchy);

                // It's *quite* easy not to set up a member either.
                _hadNoXYZMember = xyzDimension.MemberSelections.Count == 0;

                // When no member is chosen, the default member is added at index 0; the rank below
                // is then inserted ahead of it at index 0, which is why the restore removes index
                // 0 a second time.
                if (_hadNoXYZMember)
                {
                    // Use the default member if none is chosen.
                    Member member = de.InitMember(SmallMultipleChart.Report.Connection, xyzDimension.DefaultMember);

                    xyzDimension.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Member, false));
                }

                // Create a RankCalculatedMember that ranks by the XYZ hierarchy and measure.
                RankCalculatedMember rank = new RankCalculatedMember()
                {
                    Caption = "xl3_Rank",
                    UniqueName = de.FixMemberName(SmallMultipleChart.Report.Connection, "xl3_Rank", xyzDimension.UniqueName),
                    AxisToRank = Axes.Values,
                    RankBy = new Tuple(),
                    RemoveNulls = true
                };

                // Ranks by the first selection, which is the user's member or the default member
                // added above.
                rank.RankBy.Selections.Add(xyzDimension.MemberSelections[0].Item);

                // The rank must sit at index 0, because RestoreBumpReport removes index 0 on the
                // assumption that it is the rank.
                xyzDimension.MemberSelections.Insert(0, new MemberSelection(rank));

                // Required for XYZAxis to know what to do.
                SmallMultipleChart.HasZValues = true;

                // Rebuilds the dimension so the data engine picks up the added rank and member
                // before the base setup runs.
                de.RebuildDimension(SmallMultipleChart.Report.Connection, xyzDimension);

                // Do the base stuff.
                base.SetupReport(de);
            }

            internal override void RestoreReport(DataEngine de)
            {
                // Runs before the base restore so the rank and any default member are removed
                // while the XYZ hierarchy still names the dimension they were added to.
                RestoreBumpReport();

                // The base handles the calculation model restore.
                base.RestoreReport(de);
            }

            internal override void RestoreReport(DataEngine de, Dictionary<Axes, IEnumerable<Dimension>> originalSetup)
            {
                RestoreBumpReport();

                // The base handles the calculation model restore.
                base.RestoreReport(de, originalSetup);
            }

            /// <summary>
            /// Undoes SetupReport in reverse: rank first, then the default member, then the
            /// hierarchy. It relies on the rank still being at index 0 and the default member
            /// behind it.
            /// </summary>
            private void RestoreBumpReport()
            {
                Dimension xyzDimension = SmallMultipleChart.Report.FindDimension(SmallMultipleChart.XYZHierarchy);

                // Remove the rank (always added).
                xyzDimension.MemberSelections.RemoveAt(0);

                if (_hadNoXYZMember)
                {
                    // If there was no member originally, remove the member too.
                    xyzDimension.MemberSelections.RemoveAt(0);
                }

                // Cleared last, because FindDimension above needs the substituted hierarchy name
                // to locate the dimension.
                if (_hadNoXYZHierarchy)
                {
                    // If there was no hierarchy originally, re-set to null.
                    SmallMultipleChart.XYZHierarchy = null;
                }

                SmallMultipleChart.HasZValues = false;
            }
        }
    }
}
