/*
 * Base for the callbacks a rowset source makes while reading: begin and end, a header phase with
 * one OnHeader per column, and a data phase with one typed OnData per cell. Every method is an
 * empty default, so a subclass overrides only what it needs.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Abstract class defining the methods and necessary capabilities of a Rowset Reader.
    /// </summary>
    public abstract class RowsetReaderHandler
    {
        /// <summary>
        /// Both default to false, so a subclass must opt in; the filter handler checks ReadHeaders
        /// before forwarding header calls.
        /// </summary>
        public virtual bool ReadHeaders => false;
        public virtual bool ReadData => false;
        public virtual void OnBegin()
        {
        }

        public virtual void OnBeforeHeaders()
        {
        }

        public virtual void OnHeader(RowsetColumn Column)
        {
        }

        public virtual void OnAfterHeaders()
        {
        }

        public virtual void OnBeforeData()
        {
        }

        public virtual void OnData(int Column, int Row, string Value)
        {
        }

        public virtual void OnData(int Column, int Row, double? Value)
        {
        }

        public virtual void OnData(int Column, int Row, DateTime? Value)
        {
        }

        public virtual void OnData(int Column, int Row, bool? Value)
        {
        }

        public virtual void OnDataFormat(List<string[]> cellFormats)
        {
        }

        public virtual void OnAfterData()
        {
        }
        public virtual void OnEnd()
        {
        }
    }
}
