/*
 * Base type for resolvers that remove members from, or insert extra members such as subtotals
 * into, a grid's per-dimension member lists. A subclass works out the axis it acts on and fills
 * Removals and Insertions. After each insertion it raises ExternalMemberInserted, so the owning
 * collection can tell every other resolver to shift its recorded positions. The collection calls
 * FindRemovals, FindInsertions and AfterResolution in that order, and the base versions do
 * nothing. The GetCellReference overloads build A1- or R1C1-style references for formulas that
 * subclasses produce.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Data;
using System.Drawing;

namespace TalmeVio.View.Grids.ExternalMemberResolution
{
    public abstract class ExternalMemberResolver
    {
        /// <summary>
        /// Stays false until a subclass has validated its setup; while it is false, insert notices
        /// from other resolvers are ignored.
        /// </summary>
        protected bool m_IsValid = false;
        protected int _langID;

        public ExternalMemberResolver(IExternalMember externalMember, int langID)
        {
            m_ExternalMember = externalMember;
            _langID = langID;
        }

        private readonly IExternalMember m_ExternalMember;
        public IExternalMember ExternalMember { get { return m_ExternalMember; } }

        /// <summary>
        /// Called by the collection when another resolver has inserted a member at Position. Only
        /// insertions on this resolver's own axis matter, and each recorded insertion at or after
        /// Position moves one place along.
        /// </summary>
        internal virtual void OtherExternalMemberInserted(Axes axis, int Position)
        {
            if (!m_IsValid || Axis != axis) return;

            if (m_Insertions != null)
            {
                foreach (ExternalMemberInsertion insertion in m_Insertions)
                {
                    insertion.OtherExternalMemberInserted(Position);
                }
            }
        }

        /// <summary>
        /// The collection subscribes to this and relays each event to every other resolver's
        /// OtherExternalMemberInserted, never back to the sender.
        /// </summary>
        public event EventHandler<ExternalMemberInsertedEventArgs> ExternalMemberInserted;
        protected void OnExternalMemberInserted(Axes Axis, int Position)
        {
            if (ExternalMemberInserted != null)
            {
                ExternalMemberInserted(this, new ExternalMemberInsertedEventArgs(Axis, Position));
            }
        }

        public class ExternalMemberInsertedEventArgs : EventArgs
        {
            private readonly Axes m_Axis;
            private readonly int m_Position;

            public ExternalMemberInsertedEventArgs(Axes Axis, int Position)
            {
                m_Axis = Axis;
                m_Position = Position;
            }

            public Axes Axis { get { return m_Axis; } }
            public int Position { get { return m_Position; } }
        }

        protected Axes m_Axis;
        public Axes Axis { get { return m_Axis; } }

        protected int m_FoundAtIndex;
        public int FoundAtIndex { get { return m_FoundAtIndex; } }

        protected List<ExternalMemberRemoval> m_Removals;
        public List<ExternalMemberRemoval> Removals { get { return m_Removals; } }

        public class ExternalMemberRemoval
        {
            public int RemovalPosition { get; private set; }
            public string[] Tuple { get; private set; }

            public ExternalMemberRemoval(int removalPosition, string[] tuple)
            {
                this.RemovalPosition = removalPosition;
                this.Tuple = tuple;
            }
        }

        protected List<ExternalMemberInsertion> m_Insertions;
        public List<ExternalMemberInsertion> Insertions { get { return m_Insertions; } }

        public abstract class ExternalMemberInsertion
        {
            public int InsertPosition { get; private set; }

            public ExternalMemberInsertion(int insertPosition)
            {
                this.InsertPosition = insertPosition;
            }

            internal virtual void OtherExternalMemberInserted(int Position)
            {
                // Example: an insertion recorded at 5 becomes 6 when another member is inserted at
                // 3, and one at 2 stays 2. An equal position also shifts, because the new member
                // lands in front of it.
                if (InsertPosition >= Position)
                {
                    InsertPosition++;
                }
            }

            public abstract string Formula { get; }
        }

        public abstract bool InsertionsHaveFormulae { get; }

        internal abstract int GetRemovalMappedPosition(int pos, Grid grd);

        internal virtual void FindInsertions(DataEngine de, Grid grd)
        {
        }

        internal virtual void FindRemovals(DataEngine de, Grid grd)
        {
        }

        internal virtual void AfterResolution(DataEngine de, Grid grd, Worksheet sheet)
        {
        }

        /// <summary>
        /// A1-style reference with one part fixed. On Columns the offset moves the column and a "$"
        /// precedes the column letter; on Rows the offset moves the row and the "$" precedes the
        /// row number. Rows come out 1-based, so p.Y of 4 with no offset gives row 5.
        /// </summary>
        protected string GetCellReference(Axes axis, Point p, int Offset)
        {
            if (axis == Axes.Columns)
            {
                return "$" + SpreadsheetCommon.ColumnLetter(p.X + Offset) + (p.Y + 1).ToString();
            }
            else
            {
                return SpreadsheetCommon.ColumnLetter(p.X) + "$" + (p.Y + Offset + 1).ToString();
            }
        }

        /// <summary>
        /// The relative offset is the reference position minus the formula position: a formula at 7
        /// pointing to 4 yields -3, which on Columns becomes RC[-3].
        /// </summary>
        protected string GetCellReference(Axes axis, int FormulaLocation, int ReferenceLocation)
        {
            return GetCellReference(axis, ReferenceLocation - FormulaLocation);
        }

        /// <summary>
        /// Relative R1C1 form: Columns keeps the row and shifts the column (RC[n]); Rows shifts the
        /// row and keeps the column (R[n]C).
        /// </summary>
        protected string GetCellReference(Axes axis, int Offset)
        {
            if (axis == Axes.Columns)
            {
                return "RC[" + Offset.ToString() + "]";
            }
            else
            {
                return "R[" + Offset.ToString() + "]C";
            }
        }

        /// <summary>
        /// Absolute R1C1 reference from a zero-based point, so (2,4) gives R5C3.
        /// </summary>
        protected string GetCellReference(Point p)
        {
            return "R" + (p.Y + 1).ToString() + "C" + (p.X + 1).ToString();
        }

    }
}
