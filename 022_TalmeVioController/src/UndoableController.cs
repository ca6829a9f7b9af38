/*
 * Abstract base that gives a controller an undo/redo history by handing every operation to one
 * private ActionCollection. The collection's StateID marks where the controller sits in the
 * history: CurrentAction is the action carrying that ID, and NextAction is the one after it, which
 * a redo would apply. Subclasses record a change by getting an action from CreateAction and then
 * passing it to ExecuteAndAddAction. Callers can group several changes under one title by calling
 * BeginCompositeAction, then EndCompositeAction or CancelCompositeAction.
 */
using System.Collections.Generic;
using System.Linq;


namespace TalmeVio.Controller
{
    public abstract class UndoableController
    {
        /// <summary>
        /// Holds the whole history and the current state; the controller keeps no undo state of its
        /// own.
        /// </summary>
        private readonly ActionCollection m_Actions;

        public UndoableController()
        {
            m_Actions = new ActionCollection();
        }

        #region Public Functions
        public IReadOnlyList<Action> Actions
        {
            get { return m_Actions.AsReadOnly(); }
        }

        /// <summary>
        /// Returns the current state in the undo chain
        /// </summary>
        public Action CurrentAction
        {
            get
            {
                //should never be null as current state will always be in undo chain
                return Actions.FirstOrDefault(a => a.StateID == StateID);
            }
        }

        public Action NextAction
        {
            get
            {
                // IndexOf returns -1 when no action matches StateID, so a non-empty list then
                // yields its first action.
                var idx = m_Actions.IndexOf(CurrentAction);

                // At the last action there is nothing to redo, so the result is null. An empty
                // list also gives null, because -1 equals Count - 1.
                if(idx != m_Actions.Count - 1)
                {
                    return m_Actions[idx + 1];
                }

                return null;
            }
        }

        public void ClearUndoStack()
        {
            m_Actions.Clear();
        }

        public void BeginCompositeAction(string Title)
        {
            m_Actions.BeginCompositeAction(Title);
        }

        public void EndCompositeAction()
        {
            m_Actions.EndCompositeAction();
        }
        #endregion


        protected void BeginAutomaticAction()
        {
            m_Actions.BeginAutomaticAction();
        }

        protected void EndAutomaticAction()
        {
            m_Actions.EndAutomaticAction();
        }

        #region Internal Functions
        public void CancelCompositeAction()
        {
            m_Actions.CancelCompositeAction();
        }

        public void Undo()
        {
            this.Undo(1);
        }

        /// <summary>
        /// Virtual so that a subclass can run its own steps around the collection's multi-step
        /// undo; Undo() is this call with one step.
        /// </summary>
        public virtual void Undo(int Steps)
        {
            m_Actions.Undo(Steps);
        }

        public void Redo()
        {
            this.Redo(1);
        }

        /// <summary>
        /// Virtual for the same reason as Undo; Redo() is this call with one step.
        /// </summary>
        public virtual void Redo(int Steps)
        {
            m_Actions.Redo(Steps);
        }

        protected Action CreateAction(string Title)
        {
            return m_Actions.CreateAction(Title);
        }

        protected void ExecuteAndAddAction(Action action)
        {
            m_Actions.ExecuteAndAddAction(action);
        }
        #endregion


        public int StateID
        {
            get { return m_Actions.StateID; }
        }

        public void DoTo(int ToStateID)
        {
            m_Actions.DoTo(ToStateID);
        }

        public void GetCanDos(out bool CanUndo, out bool CanRedo)
        {
            GetActionDescriptions(out string[] Undos, out string[] Redos);
            // Both flags come from the description arrays, so an action counts as undoable or
            // redoable only when the collection reports a description for it.
            CanUndo = Undos.Length > 0;
            CanRedo = Redos.Length > 0;
        }


        public void GetActionDescriptions(out string[] Undos, out string[] Redos)
        {
            // pass-through to Action Collection
            m_Actions.GetActionDescriptions(out Undos, out Redos);
        }

        public void GetActionDescriptions(int StateID, out string[] Undos, out string[] Redos)
        {
            // pass-through to Action Collection
            m_Actions.GetActionDescriptions(StateID, out Undos, out Redos);
        }
    }
}
