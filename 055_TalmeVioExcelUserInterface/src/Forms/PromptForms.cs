using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>Asks for a number (INumberPrompt); Text is the question, Number the answer after OK.</summary>
	public class NumberPrompt : VueFormHost<INumberPrompt>
	{
		public double Number { get; set; }

		public string Text { get; set; }

		protected override void Configure(INumberPrompt form)
		{
			form.Number = Number;
			if (Text != null)
				form.Text = Text;
		}

		protected override void Accept(INumberPrompt form) => Number = form.Number;
	}

	/// <summary>Groups the members given into a new selection of the hierarchy (IGroupMembersForm).</summary>
	public class GroupMembersForm : VueFormHost<IGroupMembersForm>
	{
		private readonly Dimension _hierarchy;
		private readonly Connection _connection;
		private readonly IEnumerable<string> _members;

		public GroupMembersForm(Dimension hierarchy, Connection connection, WorkbookSet workbookSet, IEnumerable<string> members)
		{
			_hierarchy = hierarchy;
			_connection = connection;
			_members = members;
			Owner = workbookSet.Hwnd;
		}

		protected override void Configure(IGroupMembersForm form) => form.SetContext(_hierarchy, _connection, _members);
	}
}
