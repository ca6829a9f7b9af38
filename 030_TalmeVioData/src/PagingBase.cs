/*
 * Derives page numbers and navigation flags from a total record count, a page size and a record
 * position. The count and size are IVariable<int> values read afresh on each access, and Position
 * is the only stored offset.
 */
using System;
using TalmeVio.Xml.Serialization;


namespace TalmeVio.Data
{
    public abstract class PagingBase : SerialisableObject
    {
        public PagingBase()
            :base()
        {
            TotalSize = new IntVariable(-1);
            PageSize = new IntVariable(10);
            Position = 0;
        }

        public IVariable<int> TotalSize { get; set; }
        public IVariable<int> PageSize { get; set; }

        public int Position { get; set; }

        public int PageCount
        {
            get
            {
                int totalRecords = TotalSize.Value;
                int pageSize = PageSize.Value;

                // Rounds up: 25 records at size 10 gives 2 remainder 5, so 3 pages. A
                // PageSize.Value of 0 throws DivideByZeroException here and in CurrentPage.
                int pageCount = (int)(totalRecords / pageSize);
                int fraction = (totalRecords % pageSize);

                if (fraction != 0)
                {
                    pageCount++;
                }

                return pageCount;
            }
        }

        public int CurrentIndex
        {
            get
            {
                return TotalSize.Value == 0 ? 0 : CurrentPage * PageSize.Value;
            }
        }

        public int CurrentPage
        {
            get
            {
                // Position 15 at size 10 gives page 1; a Position past TotalSize clamps to the
                // last page, e.g. 40 with 25 records gives 2.
                return Position > TotalSize.Value ? PageCount - 1 : Position / PageSize.Value;
            }
            set
            {
                // Page 2 at size 10 sets Position to 20.
                Position = PageSize.Value * value;
            }
        }

        public bool HasPagesBefore
        {
            get
            {
                return Position > 0;
            }
        }

        public bool HasPagesAfter
        {
            get
            {
#pragma warning disable S2184 // Math operands should be cast before assignment
                // With 25 records at size 10, Position 10 gives true (25 > 20) and Position 20
                // gives false (25 > 30 fails).
                return TotalSize.Value > Position + PageSize.Value;
#pragma warning restore S2184 // Math operands should be cast before assignment
            }
        }
    }
}
