namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// The kinds of cube action, as the ACTION_TYPE flags of the server's actions schema rowset
	/// give them (ActionsController.Action.Type).
	/// </summary>
	internal static class ActionType
	{
		public const int Website = 0x01;
		public const int Html = 0x02;
		public const int Procedure = 0x04;
		public const int CrossTab = 0x08;
		public const int Rowset = 0x10;
		public const int CommandLine = 0x20;
		public const int Proprietary = 0x40;
		public const int Report = 0x80;
		public const int Drillthrough = 0x100;
	}
}
