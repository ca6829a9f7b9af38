using System.Collections.Generic;


namespace TalmeVio.Model
{
    /// <summary>
    /// Abstract class for accessing ALL workbooks of a model. Every OperationSet has and expect to have access to this.
    /// While some OpSets only operate on one workbook, others operate on many.
    /// </summary>
    public abstract class WorkbookSet
    {
        /// <summary>
        /// The workbooks
        /// </summary>
        public abstract IEnumerable<Workbook> Workbooks { get; }

        /// <summary>
        /// Ensures the format sheet exists.
        /// </summary>
        /// <param name="wb">The workbook to use.</param>
        public abstract void EnsureFormatSheetExists(Workbook wb);

        /// <summary>
        /// Ensures the business rule sheet exists.
        /// </summary>
        /// <param name="wb">The workbook to use.</param>
        public abstract void EnsureBusinessRuleSheetExists(Workbook wb);

        /// <summary>
        /// Gets detailed debug info for extensions.
        /// </summary>
        /// <returns>A string containing debug info.</returns>
        public abstract string GetExtensionsDebugInfo();
    }
}
