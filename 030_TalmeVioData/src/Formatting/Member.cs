/*
 * Builds a hierarchy member's display text: an optional drill indicator, then optional
 * indentation, then the caption. The indicator comes from the HasChildren and IsDrilled flags, and
 * the indentation comes from a shared table of space strings that the static constructor builds
 * once.
 */
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Formatting
{
	public class Member
	{
		private const string plus = "+";
		private const string minus = "-";
		private const string arrowRight = "▷";
		private const string arrowDown = "▽";
		/// <summary>
		/// Entry n holds n spaces for n from 1 to 99; entry 0 is never assigned and stays null.
		/// </summary>
		static readonly string[] Prefixes;
		
		static Member()
		{
			Prefixes = new string[100];
			for(int Loop=0; Loop<Prefixes.Length; Loop++)
			{
				for(int Count=0; Count<Loop; Count++)
				{
					Prefixes[Loop] += " ";
				}
			}
		}
		
		public string DrillBlankIndicator
		{
			get; set;
		}

		public string DrillPlusIndicator
		{
			get; set;
		}

		public string DrillMinusIndicator
		{
			get; set;
		}
		
		public Member()
		{
			DrillBlankIndicator = " ";
			DrillPlusIndicator = plus;
			DrillMinusIndicator = minus;
		}

		public string GetCaption(IDrillFormat fmt, string caption, int level, MemberDisplayInfo info)
		{
			// A part whose option is off is null and adds nothing to the result.
			return (fmt.ShowDrillIndicator ? GetDrillDownChar(info) : null) + (fmt.IndentDrilledMembers ? GetIndentation(level, fmt.IndentSpaces) : null) + caption;
		}
		
		public string GetDrillDownChar(MemberDisplayInfo DisplayInfo)
		{
			return GetDrillDownChar(MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.HasChildren),
			                        MemberDisplay.IsFlagSet(DisplayInfo, MemberDisplayInfo.IsDrilled));
		}
		                        
		public string GetDrillDownChar(bool hasChildren, bool isDrilled)
		{
			if (hasChildren)
			{
				if (!isDrilled)
					return DrillPlusIndicator;
				else
					return DrillMinusIndicator;
			}
			else
				return DrillBlankIndicator;
		}

		public string GetIndentation( int Level, int IndentCount)
		{
			// Level 2 with 3 indent spaces gives index 6, which is six spaces; products above 99
			// are capped at 99, and negative ones use the null entry 0.
			int Prefix = Level * IndentCount;
			if( Prefix < 0)
			{
				Prefix = 0;
			}
			else if( Prefix >= Prefixes.Length)
			{
				Prefix = Prefixes.Length-1;
			}
				
			return Prefixes[Prefix];
		}
			
	}
}
