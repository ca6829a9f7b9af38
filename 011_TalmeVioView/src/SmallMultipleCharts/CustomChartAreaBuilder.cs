/*
 * Rebuilds the small multiple chart's CustomAreaPositions map. Each key is a Point whose X is a
 * panel index into the member list, and each value is that panel's grid Rectangle. Members named
 * by manual layouts get their layout's rectangle, auto layouts claim members that no layout names,
 * and every remaining member gets a placeholder Rectangle(-1, -1, 0, 0). With wrapping on, each
 * uncovered grid cell becomes a 1x1 panel keyed after the members. The map is left empty when
 * there are no manual layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TalmeVio.Extensions;
using TalmeVio.Model;
using static TalmeVio.Model.SmallMultipleChart;
using TalmeVio.Data;

namespace TalmeVio.View.SmallMultipleCharts
{
    /// <summary>
    /// Class to assist with building custom chart area objects
    /// </summary>
    internal class CustomChartAreaBuilder
    {
        #region Private Properties

        /// <summary>
        /// Chart model whose CustomAreaPositions map is cleared and rewritten; its layouts,
        /// retrieved members, grid size and wrapping flag are only read.
        /// </summary>
        private TalmeVio.Model.SmallMultipleChart SmallMultipleChart;
        private SmallMultipleChartBuilder.ChartObjectBuilder _builder;

        #endregion

        #region Constructors

        internal CustomChartAreaBuilder(TalmeVio.Model.SmallMultipleChart smc, SmallMultipleChartBuilder.ChartObjectBuilder builder)
        {
            SmallMultipleChart = smc;
            _builder = builder;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Update Custom Chart Areas
        /// </summary>
        internal void UpdateCustomChartAreas()
        {
            SmallMultipleChart.CustomAreaPositions.Clear();

            if (SmallMultipleChart.ManualLayouts.Any())
            {
                List<string> memberList = new List<string>();
                List<string> unplottedMemberList = new List<string>();

                int replaceIndex;
                // Members come from the first list of RetrievedMembers[2]; when it has none, both
                // lists stay empty and only wrapping cells can be added.
                if (SmallMultipleChart.RetrievedMembers[2].Count > 0)
                {
                    MemberInfoList plainColMemberNames = SmallMultipleChart.RetrievedMembers[2][0];
                    memberList.AddRange(plainColMemberNames.Select(inf => inf.UniqueName));

                    // Unplotted members are those that no layout names, kept in member-list order;
                    // auto layouts address them by their Index.
                    unplottedMemberList.AddRange(plainColMemberNames.Where(inf => !SmallMultipleChart.ManualLayouts.Any(l => l.Member == inf.UniqueName)).Select(inf => inf.UniqueName));
                }

                // Counts unplotted members claimed by auto layouts, so the fill loop below
                // continues from the next unclaimed one.
                replaceIndex = 0;
                foreach (ManualLayoutItem layout in SmallMultipleChart.ManualLayouts)
                {
                    Point p = new Point(-1, 0);
                    if (layout.IsAuto)
                    {
                        if (layout.Index < unplottedMemberList.Count && layout.Index >= 0)
                        {
                            p.X = memberList.IndexOf(unplottedMemberList[layout.Index]);
                            replaceIndex++;
                        }
                    }
                    else if (memberList.Contains(layout.Member))
                    {
                        p.X = memberList.IndexOf(layout.Member);
                    }

                    // A member claimed twice keeps the first layout's rectangle; layouts whose
                    // member is absent or whose Index is out of range add nothing.
                    if (p.X != -1 && !SmallMultipleChart.CustomAreaPositions.ContainsKey(p))
                    {
                        SmallMultipleChart.CustomAreaPositions.Add(p, layout.Position);
                    }
                }

                // Members still without an entry get a zero-size placeholder, taken from the
                // unplotted list in order, until every member has a key.
                while (SmallMultipleChart.CustomAreaPositions.Count < memberList.Count)
                {
                    SmallMultipleChart.CustomAreaPositions.Add(new Point(memberList.IndexOf(unplottedMemberList[replaceIndex++]), 0), new Rectangle(-1, -1, 0, 0));
                }

                if (SmallMultipleChart.IsWrappingOn)
                {
                    int totalChartPositions = SmallMultipleChart.GridSize.Width * SmallMultipleChart.GridSize.Height;
                    // This sums the areas of positioned rectangles, so a 2x1 and a 1x2 give 4.
                    int definedAreaWidth = SmallMultipleChart.CustomAreaPositions.Values.Where(r => r.X > -1 && r.Y > -1).Select(r => r.Width * r.Height).Sum();

                    //Define a filled array for the definedPositions in a Grid Size area.
                    bool[,] chartAreaPositions = new bool[SmallMultipleChart.GridSize.Width, SmallMultipleChart.GridSize.Height];
                    // Placeholders have zero width and height, so their loops do not run and they
                    // mark no cell.
                    foreach (Rectangle pos in SmallMultipleChart.CustomAreaPositions.Values)
                    {
                        for (int w = pos.Left; w < pos.Right; w++)
                        {
                            for (int h = pos.Top; h < pos.Bottom; h++)
                            {
                                chartAreaPositions[w, h] = true;
                            }
                        }
                    }

                    int index = memberList.Count;
                    // Free cells are visited column by column, with w in the outer loop, and each
                    // becomes a 1x1 panel keyed from memberList.Count upward.
                    for (int w = 0; w < SmallMultipleChart.GridSize.Width; w++)
                    {
                        for (int h = 0; h < SmallMultipleChart.GridSize.Height; h++)
                        {
                            if (!chartAreaPositions[w, h])
                            {
                                SmallMultipleChart.CustomAreaPositions.Add(new Point(index, 0), new Rectangle(w, h, 1, 1));
                                index++;
                            }
                        }
                    }

                    int unfilledRects = totalChartPositions - definedAreaWidth;
                    // This reduces to definedAreaWidth minus memberList.Count. For a 3x2 grid with
                    // 3 members, one 2x2 rectangle and two placeholders, defined is 4 and unfilled
                    // is 2 (keys 3 and 4). Skip is then 1 (key 5), so the map holds all 6
                    // positions; a negative result adds nothing.
                    int skipPositions = totalChartPositions - memberList.Count - unfilledRects;
                    for (int i = 0; i < skipPositions; i++)
                    {
                        SmallMultipleChart.CustomAreaPositions.Add(new Point(index + i, 0), new Rectangle(-1, -1, 0, 0));
                    }
                }
            }
        }

        #endregion
    }
}
