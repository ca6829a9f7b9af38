/*
 * Preloads the formatted text box with fixed word lists, where each word's type picks its color in
 * FormatText: member functions red, set functions cadet blue, keywords blue and the special word
 * lime green. Comments, strings and bracketed names are all colored as well.
 */
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class MDXTextBox : FormattedTextBox
	{
		public MDXTextBox()
		{
			InitMDXFunctions();
		}

		public override bool ShowComments
		{
			get
			{
				return true;
			}
		}

		public override bool ShowStrings
		{
			get
			{
				return true;
			}
		}

		public override bool ShowUniqueNames
		{
			get
			{
				return true;
			}
		}

		private void InitMDXFunctions()
		{
			// Words match case-insensitively, so the mixed case of entries such as Tail has no
			// effect on highlighting.
			AddMemberFunction("descendants");
			AddMemberFunction("children");
			AddMemberFunction("defaultmember");
			AddMemberFunction("currentmember");
			AddMemberFunction("firstchild");
			AddMemberFunction("lastchild");
			AddMemberFunction("firstsibling");
			AddMemberFunction("lastsibling");
			AddMemberFunction("nextmember");
			AddMemberFunction("prevmember");

			AddSetFunction("sum");
			AddSetFunction("avg");
			AddSetFunction("min");
			AddSetFunction("max");
			AddSetFunction("count");
			AddSetFunction("aggregate");
			AddSetFunction("visualtotals");
			AddSetFunction("ytd");
			AddSetFunction("qtd");
			AddSetFunction("mtd");
			AddSetFunction("lastperiods");
			AddSetFunction("openingperiod");
			AddSetFunction("closingperiod");
			AddSetFunction("parallelperiod");
			AddSetFunction("periodstodate");
			// descendants is also a member function. Both patterns match at the same index, and
			// the one FormatText checks first keeps the color.
			AddSetFunction("descendants");
			AddSetFunction("nonempty");
			AddSetFunction("exists");
			AddSetFunction("item");
			AddSetFunction("head");
			AddSetFunction("Tail");
			AddSetFunction("Intersect");
			AddSetFunction("Except");
			AddSetFunction("Union");

			AddKeyWord("with");
			AddKeyWord("set");
			AddKeyWord("select");
			AddKeyWord("with");
			AddKeyWord("on");
			AddKeyWord("columns");
			AddKeyWord("rows");
			AddKeyWord("from");
			AddKeyWord("where");
			// A phrase with a space still matches, but only with exactly one space between its
			// words.
			AddKeyWord("Cell Properties");
			AddKeyWord("VALUE");
			AddKeyWord("UPDATEABLE");

			AddSpecialWord("xl3parm");
		}

		private void AddSpecialWord(string strSpecial)
		{
			// Empty parameters leave the item's parameter table empty.
			AddAutoCompleteItem(AutoCompleteItemType.SpecialWord, strSpecial, "", "");
		}

		private void AddKeyWord(string strKeyWord)
		{
			AddAutoCompleteItem(AutoCompleteItemType.KeyWord, strKeyWord, "", "");
		}

		private void AddMemberFunction(string strFunction)
		{
			AddAutoCompleteItem(AutoCompleteItemType.MemberFunction, strFunction, "", "");
		}

		private void AddSetFunction(string strFunction)
		{
			AddAutoCompleteItem(AutoCompleteItemType.SetFunction, strFunction, "", "");
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint (pe);
		}
	}
}
