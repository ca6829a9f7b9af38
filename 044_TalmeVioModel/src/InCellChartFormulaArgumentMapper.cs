using System;
using System.Linq;

namespace TalmeVio.Model.InCellChartFormulaArgumentMapper
{
    /// <summary>
    /// Maps an argument position of an in-cell chart function in the older add-in's order (MC)
    /// to the position the same argument has in the formula being evaluated.
    /// </summary>
    public interface IArgumentMapper
    {
        int FromMC(int mcIndex);
    }

    /// <summary>Formulas written in the MC order: every position maps to itself.</summary>
    public class MicrochartMapper : IArgumentMapper
    {
        public int FromMC(int mcIndex) { return mcIndex; }
    }

    /// <summary>
    /// Base of the XL3 mappers. The map holds, for each XL3 position, its MC position; it is a
    /// permutation, so it serves both directions.
    /// </summary>
    public abstract class XL3ArgumentMapper : IArgumentMapper
    {
        protected abstract int[] Map { get; }

        public int FromMC(int mcIndex)
        {
            int i = Array.IndexOf(Map, mcIndex);
            return i < 0 ? mcIndex : i;
        }

        /// <summary>
        /// Builds the map from (XL3, MC) pairs of positions with the same meaning; the other XL3
        /// positions take the MC positions left over, in order.
        /// </summary>
        protected static int[] Build(int count, params int[] pairs)
        {
            int[] map = Enumerable.Repeat(-1, count).ToArray();
            for (int i = 0; i < pairs.Length; i += 2)
                map[pairs[i]] = pairs[i + 1];
            var free = Enumerable.Range(0, count).Except(map).GetEnumerator();
            for (int i = 0; i < count; i++)
                if (map[i] < 0 && free.MoveNext())
                    map[i] = free.Current;
            return map;
        }
    }

    /// <summary>Functions whose arguments are in the same order in both: positions map to themselves.</summary>
    public class XL3SparkNoMapping : XL3ArgumentMapper
    {
        static readonly int[] map = Build(30);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkLine : XL3ArgumentMapper
    {
        // Data, Output, InRows, LineType, LineColor, StartColor, MaxColor, ReferenceValues,
        // ReferenceValueColor, Minimum, Maximum, LowerBounds, UpperBounds, NormalBandColor,
        // AreaColor, MissingValueHandling, Label
        static readonly int[] map = Build(31, 0, 0, 1, 2, 2, 1, 3, 7, 4, 5, 9, 24, 12, 20, 13, 17, 14, 12,
            15, 19, 16, 18, 18, 15, 19, 14, 20, 13, 21, 4, 23, 21, 24, 22);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkLineM : XL3ArgumentMapper
    {
        // Data, LineType
        static readonly int[] map = Build(30, 0, 0, 1, 1);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkColumns : XL3ArgumentMapper
    {
        // Data, Output, InRows, BarColor, ColumnWidth, Label
        static readonly int[] map = Build(30, 0, 0, 1, 2, 2, 1, 3, 3, 5, 7, 18, 16);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkColumnsM : XL3ArgumentMapper
    {
        static readonly int[] map = Build(30, 0, 0);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkBar : XL3ArgumentMapper
    {
        // Data, Output, InRows, Color1-8 (bar, fill, outline for positive and negative values,
        // background, frame), IsStacked, FontName, FontSize, FormatString, DataLabelColor,
        // AxisType, Label
        static readonly int[] map = Build(30, 0, 0, 1, 2, 2, 1, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11,
            11, 12, 12, 3, 17, 16, 18, 13, 19, 15, 21, 14, 22, 18, 26, 25);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkBarM : XL3ArgumentMapper
    {
        static readonly int[] map = Build(30, 0, 0);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkWinLose : XL3ArgumentMapper
    {
        // Data, Output, InRows, WinColor, LoseColor, DrawColor, Label
        static readonly int[] map = Build(30, 0, 0, 1, 2, 2, 1, 3, 5, 4, 4, 5, 3, 6, 6);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkWinLoseM : XL3ArgumentMapper
    {
        static readonly int[] map = Build(30, 0, 0);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkBullet : XL3ArgumentMapper
    {
        // Data, Output, InRows, BulletType, Width, PerformanceColor, QualitativeRanges, Color1-5,
        // ReferenceValues, ReferenceColor, ProjectionValues, ProjectionColor, AxisType,
        // TickMarkFormat, Label
        static readonly int[] map = Build(30, 0, 0, 1, 2, 2, 1, 3, 10, 4, 11, 5, 3, 6, 4, 7, 5, 8, 6, 9, 7,
            10, 8, 11, 9, 13, 13, 14, 12, 15, 15, 16, 14, 19, 19, 22, 22, 23, 23);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkIcon : XL3ArgumentMapper
    {
        // Data, Output, InRows, Border1-4, Label
        static readonly int[] map = Build(30, 0, 0, 1, 2, 2, 1, 6, 6, 7, 7, 8, 8, 9, 9, 24, 16);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }

    public class XL3SparkPie : XL3ArgumentMapper
    {
        // Data, Output, InRows, Color1-7 (slices), Color8 (background), Label
        static readonly int[] map = Build(30, 0, 0, 1, 2, 2, 1, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10,
            10, 3, 11, 11);
        protected override int[] Map { get { return map; } }
        public static int XL3ToMC(int xl3Index) { return map[xl3Index]; }
    }
}
