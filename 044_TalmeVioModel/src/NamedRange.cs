using System;

namespace TalmeVio.Model
{
    /// <summary>
    /// Implements a Range referencing a defined name on a Worksheet.
    /// </summary>
    public class NamedRange : PreAccessRange
    {
        /// <summary>
        /// The sheet that supplies the workbook for global names and the name table for
        /// sheet-scoped names.
        /// </summary>
        protected Worksheet _wsContext;
        protected string _name;
        protected Name.Scopes _scope;

        /// <summary>
        /// Answered from the stored fields, without resolving the name, so it works even when the
        /// name does not exist.
        /// </summary>
        public override String Name
        {
            get { return _name; }
        }

        public override Name.Scopes NameScope
        {
            get { return _scope; }
        }

        /// <summary>
        /// Construct a NamedRange.
        /// </summary>
        /// <param name="wsContext">Worksheet containing the name.</param>
        /// <param name="name">Name to look up.</param>
        /// <param name="scope">Worksheet or Workbook scope depending on the context in which
        /// the name is defined.</param>
        public NamedRange(Worksheet wsContext, string name, Name.Scopes scope)
            : base()
        {
            _wsContext = wsContext;

            _name = name;

            _scope = scope;
        }

        /// <summary>
        /// The name is looked up again on every access, so redefining the name in the sheet takes
        /// effect straight away.
        /// </summary>
        protected override void PreAccess()
        {
            try
            {
                // Global names are looked up in the workbook's name table; any other scope is
                // looked up in the context sheet's names.
                if (this.NameScope == TalmeVio.Model.Name.Scopes.Workbook)
                    _range = _wsContext.Workbook.Names[this.Name].RefersToRange;
                else
                    _range = _wsContext.Names[this.Name].RefersToRange;
            }
            catch // if named range not found, create an invalid range.
            {
                // Any failure in the lookup leaves _range null. Later delegated members then throw
                // NullReferenceException, while GetRange returns null.
                _range = null;
            }
        }

        /// <summary>
        /// This is used on the output side to determine what to put
        /// into a formula if this Range is one of its arguments.
        /// </summary>
        public override string GetAddressForFormula(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeSheetName, ReferenceStyles refStyle = ReferenceStyles.A1)
        {
            // Formulas refer to the name itself rather than a cell address, so the reference keeps
            // following the name. The address options are ignored.
            return AddressForFormula;
        }

        public override string AddressForFormula
        {
            get
            {
                return this.Name;
            }
        }
    }
}
