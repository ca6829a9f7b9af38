namespace TalmeVio.Controller
{
	/// <summary>
	/// One undoable step of an <see cref="Action"/>: what to run, and what puts it back.
	/// </summary>
	public class Command
	{
		public delegate void ExecuteDelegate();

		public delegate void UndoDelegate();

		private readonly ExecuteDelegate m_Execute;
		private readonly UndoDelegate m_Undo;

		public Command(ExecuteDelegate execute, UndoDelegate undo)
		{
			m_Execute = execute;
			m_Undo = undo;
		}

		public void Execute() => m_Execute?.Invoke();

		public void Undo() => m_Undo?.Invoke();
	}
}
