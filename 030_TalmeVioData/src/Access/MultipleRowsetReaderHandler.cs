/*
 * Holds a fixed array of rowset handlers copied from the given sequence; the constructor throws
 * InvalidOperationException when the sequence is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.Access
{
    public class MultipleRowsetReaderHandler : RowsetReaderHandler
    {

        public RowsetReaderHandler[] Handlers { get; private set; }

        public MultipleRowsetReaderHandler(IEnumerable<RowsetReaderHandler> handlers)
        {
            Handlers = handlers.ToArray();
            if (Handlers.Length == 0)
            {
                throw new InvalidOperationException("No handlers found.");
            }
        }
    }

}
