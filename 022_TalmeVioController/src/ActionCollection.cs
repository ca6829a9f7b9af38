/*
 * Keeps a linear undo/redo history of actions, where m_StateID holds the state number of the last
 * applied action and -1 means nothing is applied. In standard mode, executing a new action drops
 * every action after the current one and then appends the new action. Composite mode collects
 * commands into one pending action created by BeginCompositeAction, which EndCompositeAction
 * executes and appends if it has commands. Automatic mode executes its pending commands and merges
 * them into the current action. CreateAction returns that shared pending action outside standard
 * mode, so a Begin call must come before commands are added and an End or Cancel call must come
 * after.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Controller
{
	// Class to record undo/redo actions
	public class ActionCollection : List<Action>
	// Class to group actions.
	// All actions in a composite action can be undone all at once.
	{
		public ActionCollection()
		{
			m_StateIDIndexCounter = 0;
			m_StateID = -1;
			m_ActionExecutionMode = ActionExecutionModes.Standard;
		}

		public void BeginCompositeAction(string Title)
		{
			m_InternalAction = CreateActionInternal(Title);
			m_ActionExecutionMode = ActionExecutionModes.Composite;
		}

		/// <summary>
		/// The finally block returns to standard mode even if a command throws during execution.
		/// </summary>
		public void EndCompositeAction()
		{
			try
			{
				if (m_InternalAction != null)
				{
					if (m_InternalAction.Commands.Count > 0)
					{
						ExecuteAndAddActionInternal(m_InternalAction);
					}
				}
			}
			finally
			{
				m_InternalAction = null;
				m_ActionExecutionMode = ActionExecutionModes.Standard;
			}
		}

		/// <summary>
		/// Only composite mode is cleared here, so a pending automatic action is left in place.
		/// </summary>
		public void CancelCompositeAction()
		{
			if (m_ActionExecutionMode == ActionExecutionModes.Composite)
			{
				m_InternalAction = null;
				m_ActionExecutionMode = ActionExecutionModes.Standard;
			}
		}

		public void BeginAutomaticAction()
		{
			m_InternalAction = CreateActionInternal("");
			m_ActionExecutionMode = ActionExecutionModes.Automatic;
		}

		/// <summary>
		/// If the history is empty, the commands still execute but are not recorded anywhere.
		/// </summary>
		public void EndAutomaticAction()
		{
			ExecuteAndAddCommandsInternal(m_InternalAction);
			m_InternalAction = null;
			m_ActionExecutionMode = ActionExecutionModes.Standard;
		}

		public void Undo()
		{
			Undo(Steps: 1);
		}

		/// <summary>
		/// Starts at the current action and walks back one position per step. For example, with
		/// state numbers [0,1,2] and the state at 2, Undo(2) reverts 2 and then 1, and leaves the
		/// state at 0.
		/// </summary>
		public void Undo(int Steps)
		{
			int stateIndex = FindIndex(delegate(Action a)
			{
				return a.StateID == StateID;
			});

			for (int stepIndex = 0; stepIndex < Steps; stepIndex++)
			{
				this[stateIndex].Undo();

				if (stateIndex == 0)
				{
					m_StateID = -1;
				}
				else
				{
					m_StateID = this[stateIndex - 1].StateID;
				}

				stateIndex--;
			}
		}

		public void Redo()
		{
			Redo(Steps: 1);
		}

		/// <summary>
		/// State -1 starts the walk at index 0. For example, with state numbers [0,1,2] and the
		/// state at -1, Redo(2) reapplies 0 and then 1, and leaves the state at 1.
		/// </summary>
		public void Redo(int Steps)
		{
			int stateIndex;
			if (StateID == -1)
			{
				stateIndex = -1;
			}
			else
			{
				stateIndex = FindIndex(delegate(Action a)
				{
					return a.StateID == StateID;
				});
			}

			for (int stepIndex = 0; stepIndex < Steps; stepIndex++)
			{
				this[stateIndex + 1].Execute();
				m_StateID = this[stateIndex + 1].StateID;

				stateIndex++;
			}
		}

		/// <summary>
		/// In composite or automatic mode every caller gets the same pending action, so their
		/// commands build up together.
		/// </summary>
		public Action CreateAction(string Title)
		{
			if (m_ActionExecutionMode == ActionExecutionModes.Standard)
			{
				return CreateActionInternal(Title);
			}

			return m_InternalAction;
		}

		/// <summary>
		/// The counter increases for every created action, including cancelled or empty ones, so
		/// state numbers stay unique and FindIndex by StateID matches one entry.
		/// </summary>
		private Action CreateActionInternal(string Title)
		{
			Action result = new Action(m_StateIDIndexCounter, Title);
			m_StateIDIndexCounter++;
			return result;
		}

		public void ExecuteAndAddAction(Action action)
		{
			if (m_ActionExecutionMode == ActionExecutionModes.Standard)
			{
				ExecuteAndAddActionInternal(action);
			}
		}

		private void ExecuteAndAddActionInternal(Action action)
		{
			ExecuteAction(action);
			AddAction(action);
		}

		private void ExecuteAndAddCommandsInternal(Action action)
		{
			ExecuteAction(action);
			AddCommands(action);
		}

		/// <summary>
		/// Drops the redo tail before executing. For example, with state numbers [0,1,2] and the
		/// state at 1, the index is 1, so one entry is removed starting at index 2.
		/// </summary>
		private void ExecuteAction(Action action)
		{
			if (Count > 0)
			{
				int stateIndex;
				if (StateID == -1)
				{
					stateIndex = -1;
				}
				else
				{
					stateIndex = FindIndex(delegate(Action a)
					{
						return a.StateID == StateID;
					});
				}

				if (stateIndex < Count - 1)
				{
					RemoveRange(stateIndex + 1, Count - stateIndex - 1);
				}
			}

			action.Execute();
		}

		private void AddAction(Action action)
		{
			Add(action);
			m_StateID = action.StateID;
		}

		private void AddCommands(Action action)
		{
			if (Count == 0)
			{
				return;
			}

			Action cachedAction = Find(delegate(Action a)
			{
				return a.StateID == StateID;
			});

			for (int i = 0; i < action.Commands.Count; i++)
			{
				cachedAction.Commands.Add(action.Commands[i]);
			}
		}

		public int StateID => m_StateID;

		/// <summary>
		/// Converts both state numbers to list positions and then undoes or redoes by their
		/// difference. For example, going from position 3 to position 1 calls Undo(2).
		/// </summary>
		public void DoTo(int ToStateID)
		{
			// Perform undo/redo so that we are at a given state
			int fromStatePosition;
			if (StateID == -1)
			{
				fromStatePosition = -1;
			}
			else
			{
				fromStatePosition = FindIndex(delegate(Action a)
				{
					return a.StateID == StateID;
				});
			}

			int toStatePosition;
			if (ToStateID == -1)
			{
				toStatePosition = -1;
			}
			else
			{
				toStatePosition = FindIndex(delegate(Action a)
				{
					return a.StateID == ToStateID;
				});
			}

			if (fromStatePosition > toStatePosition)
			{
				Undo(fromStatePosition - toStatePosition);
			}
			else if (fromStatePosition < toStatePosition)
			{
				Redo(toStatePosition - fromStatePosition);
			}
		}

		public void GetActionDescriptions(out string[] Undos, out string[] Redos)
		{
			GetActionDescriptions(StateID, out Undos, out Redos);
		}

		/// <summary>
		/// Undos lists titles from the given state back to the oldest, and Redos lists the titles
		/// after it. For example, with Count 4 and Pos 1, Undos is [title1, title0] and Redos is
		/// [title2, title3]. If no action matches, Pos is -1, so Undos is empty and Redos holds
		/// every title.
		/// </summary>
		public void GetActionDescriptions(int RelativeStateID, out string[] Undos, out string[] Redos)
		{
			int Pos = FindIndex(delegate(Action a)
			{
				return a.StateID == RelativeStateID;
			});

			Undos = new string[Pos + 1];
			Redos = new string[Count - Pos - 1];

			int ActionDescriptionIndex = 0;
			for (int i = Pos; i >= 0; i--)
			{
				Undos[ActionDescriptionIndex] = this[i].Title;
				ActionDescriptionIndex++;
			}
			ActionDescriptionIndex = 0;
			for (int i = Pos + 1; i < Count; i++)
			{
				Redos[ActionDescriptionIndex] = this[i].Title;
				ActionDescriptionIndex++;
			}
		}

		private enum ActionExecutionModes
		{
			Standard,
			Composite,
			Automatic
		}

		private ActionExecutionModes m_ActionExecutionMode;
		private Action m_InternalAction;
		private int m_StateIDIndexCounter;
		private int m_StateID;
	}
}
