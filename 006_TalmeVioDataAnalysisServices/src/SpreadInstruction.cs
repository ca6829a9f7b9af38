/*
 * Holds the settings of one spreading instruction: the method, the directions to spread in, two
 * numeric values, a relative flag and an optional reference cube and tuple. An extension method
 * tells the hold and release-hold methods apart from the spreading ones.
 */
using System;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// This encapsulates a Spread instruction in a format we can use in the spreadsheet client. 
	/// </summary>
	public class SpreadInstruction : CustomInstruction
	{
        /// <summary>
        /// Directions combine bitwise: Up | Left is 5, Vertical is 3 and All is 15.
        /// </summary>
        [Flags]
        public enum SpreadingDirections
        {
            None = 0,
            Up = 1 << 0,
            Down = 1 << 1,
            Left = 1 << 2,
            Right = 1 << 3,
            Horizontal = Left | Right,
            Vertical = Up | Down,
            All = Horizontal | Vertical
        };

		/// <summary>
		/// Values are implicit and numbered from 0 in declaration order, so inserting a member
		/// shifts the numbers of every member after it.
		/// </summary>
		public enum SpreadingMethods
		{
			ProportionalSpread,
			EqualSpread,
			Repeat,
			PercentChange,
			StraightLine,
			GrowthPercentage,
			Clear,
			RelativeProportionalSpread,
			RelativePercentAdjustment,
			RepeatLeaves,
			EqualSpreadLeaves,
			LeafHold,
			ReleaseLeafHold,
			ConsolidationHold,
            ReleaseConsolidationHold
		}
        public SpreadingMethods Method { get; set; }
		public SpreadingDirections Direction { get; set; }
		public double Value { get; set; }
        public double Value2 { get; set; }
        public bool Relative { get; set; }
        public string ReferenceCube { get; set; }
        public TalmeVio.Data.ReportDefinition.Tuple ReferenceTuple { get; set; }
    }

    public static class SpreadInstructionExtensions
    {
        /// <summary>
        /// True only for the four hold and release-hold methods; every other method returns false.
        /// </summary>
        public static bool IsHold(this SpreadInstruction.SpreadingMethods method)
        {
            switch (method)
            {
                case SpreadInstruction.SpreadingMethods.LeafHold:
                case SpreadInstruction.SpreadingMethods.ReleaseLeafHold:
                case SpreadInstruction.SpreadingMethods.ConsolidationHold:
                case SpreadInstruction.SpreadingMethods.ReleaseConsolidationHold:
                    return true;
                default:
                    return false;
            }
        }
    }
}
