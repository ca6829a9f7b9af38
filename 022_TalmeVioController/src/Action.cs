/*
 * Groups an ordered list of commands under a title and state number, so that they can be applied
 * or reverted together as one undo/redo step.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace TalmeVio.Controller
{
	[DebuggerDisplay("{Title} - ({Commands.Count})")]
	public class Action
	{
		public Action(int StateID, string Title)
		{
			m_StateID = StateID;
			m_Title = Title;
			m_Commands = new List<Command>();
		}

		public int StateID => m_StateID;

		public string Title => m_Title;

		public List<Command> Commands => m_Commands;

		public void Execute()
		{
			for (int Index = 0; Index < Commands.Count; Index++)
			{
				Commands[Index].Execute();
			}
		}

		/// <summary>
		/// Walks the list backwards, so each command is reverted before the ones that ran earlier.
		/// </summary>
		public void Undo()
		{
			for (int Index = Commands.Count - 1; Index >= 0; Index--)
			{
				Commands[Index].Undo();
			}
		}

		private int m_StateID;
		private string m_Title;
		private readonly List<Command> m_Commands;
	}
}
