/*
 * Defers building the wrapped range: each member access calls the supplied function until it
 * returns a non-null range, then keeps it.
 */
using System;

namespace TalmeVio.Model
{
    public class DetachedRange : PreAccessRange
    {
        protected readonly Func<Range> _attach;

        public DetachedRange(Func<Range> attach)
            : base()
        {
            _attach = attach;
        }

        protected override void PreAccess()
        {
            if (_range == null) _range = _attach();
        }
    }
}
