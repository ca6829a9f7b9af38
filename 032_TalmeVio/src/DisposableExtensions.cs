/*
 * Bundles a sequence of disposables into one, so a caller can release them all with one Dispose
 * call. The list is read when the bundle is made, and each item is disposed at most once through
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio
{
    public static class DisposableExtensions
    {
        /// <summary>
        /// One IDisposable that disposes each of the given ones in list order (null entries are skipped).
        /// </summary>
        public static IDisposable ToDisposable(this IEnumerable<IDisposable> disposables)
        {
            // ToList reads the sequence now, so later changes to the source do not reach the
            // bundle.
            return new CompositeDisposable(disposables.ToList());
        }

        private sealed class CompositeDisposable : IDisposable
        {
            private List<IDisposable> _disposables;

            public CompositeDisposable(List<IDisposable> disposables)
            {
                _disposables = disposables;
            }

            public void Dispose()
            {
                var disposables = _disposables;
                // Clearing the field before disposing makes a second Dispose call return without
                // disposing anything again.
                _disposables = null;
                if (disposables == null)
                    return;
                foreach (IDisposable disposable in disposables)
                    disposable?.Dispose();
            }
        }
    }
}
