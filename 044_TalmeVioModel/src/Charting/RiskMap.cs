/*
 * Turns a 4 by 4 grid of band numbers into per-column counts for each band, plus a list of three
 * colours. CalculateBoundries picks the colour order from corner cells, then counts how many cells
 * in each column hold each band. It stores the counts for bands 0, 1 and 2 in ChartValues.
 * ChartValues stays null until that method runs and does not follow later changes to Boundries on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Drawing;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Charting
{
    public class RiskMap : SerialisableObject
    {
        #region Constructors

        public RiskMap()
        {
            Boundries = new int[4, 4];
            Colours = new List<Color>();
        }

        #endregion

        #region Public Methods

        public void CalculateBoundries()
        {
            Colours.Clear();
            // The top-right cell chooses the colour order, and a value of 1 defers to the
            // bottom-left cell. For example, [0,3]=1 with [3,0]=0 gives red, yellow, green. Any
            // value other than 0, 1 or 2 leaves Colours empty.
            switch (Boundries[0, 3])
            {
                case 0:
                    Colours.AddRange(new[] { Color.Green, Color.Yellow, Color.Red });
                    break;
                case 1:
                    if (Boundries[3, 0] == 0) { Colours.AddRange(new[] { Color.Red, Color.Yellow, Color.Green }); }
                    else { Colours.AddRange(new[] { Color.Green, Color.Yellow, Color.Red }); }
                    break;
                case 2:
                    Colours.AddRange(new[] { Color.Red, Color.Yellow, Color.Green });
                    break;
            }

            var boundries = new Dictionary<int, int[]>();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    int boundary = Boundries[row, col];
                    if (!boundries.TryGetValue(boundary, out var counts))
                    {
                        counts = new int[4];
                        boundries.Add(boundary, counts);
                    }
                    // counts[c] ends up as the number of rows, out of four, whose column c holds
                    // this band.
                    counts[col]++;
                }
            }

            ChartValues = new int[3][];
            for (int idx = 0; idx < 3; idx++)
            {
                if (boundries.ContainsKey(idx))
                {
                    // The counts are reversed so that column 3 comes first; for example, band
                    // counts {0,0,0,2} become {2,0,0,0}. Bands outside 0 to 2 are counted but
                    // dropped, and a band that never occurs gets four zeros.
                    ChartValues[idx] = System.Linq.Enumerable.Reverse(boundries[idx]).ToArray();
                }
                else
                {
                    ChartValues[idx] = new[] { 0, 0, 0, 0 };
                }
            }
        }

        #endregion

        #region Properties

        public int[][] ChartValues { get; set; }

        public int[,] Boundries { get; set; }

        public Range DataSource { get; set; }

        public List<Color> Colours { get; private set; }

        #endregion

        #region Implmented Abstract ReadXml, WriteXml
        public override void ReadXml(XmlReader reader) {
        }

        public override void WriteXml(XmlWriter writer) {
        }
        #endregion
    }
}
