using System;
using System.Linq;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Represents a named range that can keep its original address
	/// </summary>
	public class NamedRange : TalmeVio.Model.NamedRange
	{
        private string _originalAddress;
        private TalmeVio.Model.Range _fixedRange;  // the range resolved from the original address.

        /// <summary>
        /// Assumes the worksheet's workbook is a WebBook; any other workbook type throws
        /// InvalidCastException here.
        /// </summary>
        private bool CanEvaluate => ((WebBook)_wsContext.Workbook).CanEvaluate;

        /// <inheritdoc/>
		public NamedRange(TalmeVio.Model.Worksheet wsContext, string name, TalmeVio.Model.Name.Scopes scope)
            : this(wsContext, name, scope, null)
		{

		}

        /// <summary>
        /// Initializes a new instance of the <see cref="NamedRange"/> class.
        /// </summary>
        /// <param name="wsContext">Worksheet context.</param>
        /// <param name="name">Named Range name.</param>
        /// <param name="scope">Scope.</param>
        /// <param name="originalAddress">Original address of the named range.</param>
        public NamedRange(TalmeVio.Model.Worksheet wsContext, string name, TalmeVio.Model.Name.Scopes scope, string originalAddress)
            : base(wsContext, name, scope)
        {
            _originalAddress = originalAddress;
        }

        /// <summary>
        /// Check if we should update the named range before accessing it.
        /// </summary>
        protected override void PreAccess()
        {
            // if we can evaluate, the range is always resolved from the name.
            if (this.CanEvaluate)
            {
                // Drops any cached address so that when evaluation later stops, the original
                // address is resolved again.
                _fixedRange = null;
                base.PreAccess();
            }
            else
            {
                // otherwise the original address is used, resolved only once.
                if (_fixedRange == null)
                {
                    if (_originalAddress != null)
                    {
                        // Resolved once and cached in both fields; later calls reuse _fixedRange
                        // until evaluation becomes possible again.
                        _range = _fixedRange = _wsContext.Cells[_originalAddress];
                    }
                    else
                    {
                        // With no original address, _fixedRange stays null, so this branch runs on
                        // every access.
                        base.PreAccess();  // no original address, resolve from the name.
                    }
                }
            }
        }
	}
}
