/*
 * Stacks child controls top to bottom in a single column, stretching each to the panel's client
 * width, and lets the user reorder them or drop new content by drag and drop. During a drag over
 * the panel, a thin placeholder control is put into Controls and moved in front of the hovered
 * child, and its Tag records that child, or null for the end. On drop, the derived class does the
 * work through MoveControl, MoveControlToEnd, AddControlAt or AddControlToEnd, or through
 * SwapControls when SingleChildControlOnly is true. The nested ControlUpdateSuspender turns off
 * layout and repainting for a batch of changes and restores both when disposed.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using TalmeVio.Core.Interop;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public abstract class ControlFlowContainer : FlowLayoutPanel
    {

        /// <summary>
        /// Created once and added to Controls on the first accepted drag-over. After that it stays
        /// in the collection, only hidden, which is why GetLowestChildControlBottom filters with
        /// IsChildControlType.
        /// </summary>
        private PlaceHolderControl _dragInsertPoint;

        /// <summary>
        /// Must be true only for real items and false for the placeholder. OnDragOver and
        /// GetLowestChildControlBottom rely on it to ignore the placeholder.
        /// </summary>
        protected abstract bool IsChildControlType(Control potentialControl);

        /// <summary>
        /// True when the drag carries an existing child being moved. GetChildControlDataObject then
        /// extracts that control for MoveControl, MoveControlToEnd or SwapControls.
        /// </summary>
        protected abstract bool IsChildControlDrag(DragEventArgs e);

        protected abstract Control GetChildControlDataObject(DragEventArgs e);

        /// <summary>
        /// Called on drop with the dragged child and the child the placeholder sat in front of.
        /// </summary>
        protected abstract void MoveControl(Control control, Control destinationControl);

        protected abstract void MoveControlToEnd(Control control);

        /// <summary>
        /// Starts at MinValue so the first drag-scroll is never throttled.
        /// </summary>
        DateTime _lastScrollTime = DateTime.MinValue;
        public ControlFlowContainer()
        {
            // The 178 pixel width is replaced by ResizeChildControlToFit when the placeholder is
            // added. The 7 pixel height is the gap shown between items.
            _dragInsertPoint = new PlaceHolderControl()
            {
                Margin = new Padding(0),
                Size = new Size(178, 7),
                Visible = false
            };

            this.FlowDirection = FlowDirection.TopDown;
            this.WrapContents = false;
            this.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// The placeholder is disposed explicitly because it is not in Controls until the first
        /// drag, so disposal of the panel's children alone would not reach it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_dragInsertPoint != null)
            {
                _dragInsertPoint.Dispose();
                _dragInsertPoint = null;
            }
            base.Dispose(disposing);
        }

        private void HideDragInsertPoint()
        {
            this._dragInsertPoint.Visible = false;
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            this.ResizeChildControlToFit(e.Control);
            base.OnControlAdded(e);
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            // Resizing every child with layout and redraw suspended avoids a relayout and repaint
            // per child. Scrollbars are recalculated afterwards only when one is showing.
            using (this.SuspendControlUpdate())
            {
                foreach (Control childControl in this.Controls)
                {
                    this.ResizeChildControlToFit(childControl);
                }
            }

            if (this.HScroll || this.VScroll)
            {
                this.AdjustFormScrollbars(this.AutoScroll);
            }
            base.OnClientSizeChanged(e);
        }

        protected void ResizeChildControlToFit(Control childControl)
        {
            // Width is the client width minus the child's left and right margins, so 200 - (3 + 3)
            // = 194. Assigning only on change avoids a needless resize and layout.
            if (childControl.Width != this.ClientSize.Width - childControl.Margin.Horizontal)
            {
                childControl.Width = this.ClientSize.Width - childControl.Margin.Horizontal;
            }
        }

        protected Control GetControlAtCursor()
        {
            // Cursor.Position is in screen coordinates, so it is converted before the child
            // lookup. Returns null over empty space.
            Point cursorPosition = this.PointToClient(Cursor.Position);
            return this.GetChildAtPoint(cursorPosition);
        }

        /// <summary>
        /// Scrolls by bringing the neighbouring child into view instead of by pixels, so each step
        /// moves one item.
        /// </summary>
        void DragScroll(DragEventArgs e)
        {
            //scroll the view - but no faster than 1 time per .5 seconds.

            if ((DateTime.Now - _lastScrollTime).TotalMilliseconds > 500)
            {
            }
            else
            {
                return;
            }

            Point cursorPosition = this.PointToClient(Cursor.Position);
            Control childControl = this.GetChildAtPoint(cursorPosition);
            if (childControl != null)
            {
                //get the index of this control

                int controlIndex = this.Controls.IndexOf(childControl);
                bool scrolledView = false;
                // Near the bottom the next child is targeted: with Height 300, a cursor at Y 280
                // gives 310 > 300. Otherwise the cursor is compared with Top + 30 and the previous
                // child is targeted.
                if (cursorPosition.Y + 30 > this.Height)
                {
                    //we are past the lower control - scroll on
                    controlIndex += 1;
                    scrolledView = true;
                }
                else
                {
                    if (cursorPosition.Y < this.Top + 30)
                    {
                        controlIndex -= 1;
                        scrolledView = true;
                    }
                }
                if (scrolledView)
                {
                    // The range check stops at the first and last child. The timestamp is updated
                    // only when a scroll actually happens, so hovering mid-panel never delays the
                    // next scroll.
                    if (controlIndex >= 0 && controlIndex < this.Controls.Count)
                    {
                        this.ScrollControlIntoView(this.Controls[controlIndex]);
                        _lastScrollTime = DateTime.Now;
                    }
                }
            }
        }

        protected virtual bool SingleChildControlOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// By default any foreign drag is rejected and the add and swap hooks below do nothing. A
        /// derived class receives new content only if it overrides these.
        /// </summary>
        protected virtual bool IsAcceptableDrag(DragEventArgs e)
        {
            return false;
        }

        protected virtual void AddControlAt(DragEventArgs drgevent, Control destinationControl)
        {
        }

        protected virtual void AddControlToEnd(DragEventArgs drgevent)
        {
        }

        protected virtual void SwapControls(Control newControl)
        {
        }

        protected virtual void SwapControls(DragEventArgs drgevent)
        { 
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);

            if (this.IsChildControlDrag(e) || this.IsAcceptableDrag(e))
            {
                e.Effect = DragDropEffects.All;
                if (!this.SingleChildControlOnly)
                {
                    this.DragScroll(e);
                    // DragEventArgs coordinates are screen coordinates, hence the conversion.
                    Point cursorPosition = this.PointToClient(new Point(e.X, e.Y));
                    Control destinationControl = this.GetChildAtPoint(cursorPosition);
                    // Ensure the drag insert point is visible first
                    if (!this.Controls.Contains(_dragInsertPoint))
                    {
                        // The first drag-over adds the placeholder sized to the panel. It is
                        // appended at the end and repositioned by the steps below.
                        this.ResizeChildControlToFit(_dragInsertPoint);
                        _dragInsertPoint.Visible = true;
                        this.Controls.Add(_dragInsertPoint);
                    }
                    if (destinationControl != null)
                    {
                        if (this.IsChildControlType(destinationControl))
                        {
                            // A Tag equal to the hovered child means the placeholder already sits
                            // before it, so repeated DragOver events on the same child do no work.
                            if (_dragInsertPoint.Tag != destinationControl)
                            {
                                int currentInsertIndex = Controls.GetChildIndex(_dragInsertPoint);
                                int newInsertIndex = Controls.GetChildIndex(destinationControl);
                                // SetChildIndex removes the control before reinserting it, so when
                                // the placeholder is above the target the index drops by one. With
                                // Controls [A, P, B, C, D], hovering D at index 4 with P at 1 sets
                                // index 3, giving [A, B, C, P, D].
                                if (currentInsertIndex < newInsertIndex)
                                {
                                    newInsertIndex--;
                                }
                                if (currentInsertIndex != newInsertIndex)
                                {
                                    Controls.SetChildIndex(_dragInsertPoint, newInsertIndex);
                                    _dragInsertPoint.Visible = true;
                                    _dragInsertPoint.Tag = destinationControl;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Check to see if the drag has gone below the last child control, in which case
                        // the insert point moves to the end.
                        
                        if ((cursorPosition.Y > GetLowestChildControlBottom()))
                        {
                            // Passing the count places the placeholder after every child, and a
                            // null Tag tells OnDragDrop to append. GetLowestChildControlBottom
                            // returns -1 when there is no real child, so over an empty panel this
                            // branch always runs.
                            Controls.SetChildIndex(_dragInsertPoint, Controls.Count);
                            _dragInsertPoint.Tag = null;

                        }
                    }
                }
                else
                {
                    // With a single child there is no placeholder. Tag stays null and OnDragDrop
                    // swaps instead.
                    _dragInsertPoint.Tag = null;    // End of the line
                }
            }
            else
            {
                // A drag that is neither a child move nor acceptable content gets no effect, so
                // the drop is refused.
                e.Effect = DragDropEffects.None;
            }
        }

        private int GetLowestChildControlBottom()
        {
            // Searches from the end because the panel lays children out top-down in index order,
            // so the last real child is the lowest. The placeholder is skipped by
            // IsChildControlType.
            for (int currentIndex = Controls.Count - 1; currentIndex >= 0; currentIndex--)
            {
                Control childControl = Controls[currentIndex];
                if (IsChildControlType(childControl))
                {
                    return childControl.Bottom;
                }
            }
            return -1;
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            try
            {
                // Hidden first so it is out of view whatever the drop does. It stays in Controls.
                HideDragInsertPoint();

                if (!this.SingleChildControlOnly)
                {
                    // Test if we are moving a child control, or adding new content

                    if (this.IsChildControlDrag(drgevent))
                    {
                        if (_dragInsertPoint.Tag == null)
                        {
                            MoveControlToEnd(this.GetChildControlDataObject(drgevent));
                        }
                        else
                        {
                            // Tag is cleared after use, so a later drop without a fresh DragOver
                            // falls back to the end.
                            MoveControl(this.GetChildControlDataObject(drgevent), _dragInsertPoint.Tag as Control);
                            _dragInsertPoint.Tag = null;
                        }
                    }
                    else if (this.IsAcceptableDrag(drgevent))
                    {
                        if (_dragInsertPoint.Tag == null)
                        {
                            this.AddControlToEnd(drgevent);
                        }
                        else
                        {
                            this.AddControlAt(drgevent, _dragInsertPoint.Tag as Control);
                            _dragInsertPoint.Tag = null;
                        }
                        // ItemsDropped is raised only for new content, not for reordering existing
                        // children.
                        OnItemsDropped();
                    }
                }
                else
                {
                    // Test if we are moving a child control, or adding new content

                    if (this.IsChildControlDrag(drgevent))
                    {
                        this.SwapControls(this.GetChildControlDataObject(drgevent));
                    }
                    else if (this.IsAcceptableDrag(drgevent))
                    {
                        this.SwapControls(drgevent);
                        OnItemsDropped();
                    }

                }
                base.OnDragDrop(drgevent);
            }
            catch (Exception ex)
            {
                // Any failure during the drop is shown in a message box instead of escaping the
                // drag-drop callback.
                MessageBox.Show(ex);
            }
        }

        protected override void OnDragLeave(EventArgs e)
        {
            // Leaving only hides the placeholder. Its position and Tag remain until the next
            // DragOver moves them.
            HideDragInsertPoint();
            base.OnDragLeave(e);
        }

        protected void ClearChildControls()
        {
            // The placeholder is kept so later drags can reuse it.
            this.Controls.ClearAndDisposeExcept(_dragInsertPoint);
        }

        public event EventHandler ItemsDropped;

        protected virtual void OnItemsDropped()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a call through null.
            EventHandler handler = ItemsDropped;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
      
        protected IDisposable SuspendControlUpdate()
        {
            // Returned already suspended, for use in a using block whose end resumes layout and
            // redraw.
            ControlFlowContainer.ControlUpdateSuspender updateSuspender = new ControlFlowContainer.ControlUpdateSuspender(this);
            updateSuspender.SuspendControlRedrawing();
            return updateSuspender;
        }

        public class ControlUpdateSuspender : IDisposable
        {
            private readonly Control _control;
            private const int WM_SETREDRAW = 0x000B;

            public ControlUpdateSuspender(Control ctl)
            {
                this._control = ctl;
            }

            public void SuspendControlRedrawing()
            {
                if (this._control == null)
                    return;
                this._control.SuspendLayout();
                // WM_SETREDRAW false stops the window painting while the children change. Reading
                // Handle creates the window handle if it does not yet exist.
                this.SuspendRedraw(this._control.Handle);
            }

            private void SuspendRedraw(IntPtr handle)
            {
                DllImports.SendMessage(handle, WM_SETREDRAW, false, IntPtr.Zero);
            }

            private void ResumeRedraw(IntPtr handle)
            {
                DllImports.SendMessage(handle, WM_SETREDRAW, true, IntPtr.Zero);
            }

            public void Dispose()
            {
                if (this._control == null)
                    return;
                // Each resume step swallows its own failure so the other step and the final
                // Refresh still run. Refresh is needed because re-enabling redraw does not repaint
                // by itself.
                try
                {
                    this.ResumeRedraw(this._control.Handle);
                }
                catch { }
                try
                {
                    this._control.ResumeLayout();
                }
                catch { }
                this._control.Refresh();
            }
        }
    }
}
