    /*
     * Records the Position of each pager the workbook finds for a report object, and clears each
     * pager's cache. Dispose later puts back every position that changed. Work done between
     * construction and Dispose, as in a using block, therefore leaves the pagers where they were.
     */
    using System;
    using System.Linq;
    using TalmeVio.Model;

    namespace TalmeVio.View
    {
        public class PagerPositionMaintainer : IDisposable
        {
            Pager[] _pagers;
            int[] _positions;
            Action _refreshRequired;

            public PagerPositionMaintainer(Workbook book, IGuidObject obj, Action refreshRequired)
            {
                this._refreshRequired = refreshRequired;

                _pagers = book.FindPagersForReport(obj).ToArray();
                _positions = new int[_pagers.Length];

                for (int pos = 0; pos < _pagers.Length; pos++)
                {
                    _positions[pos] = _pagers[pos].Position;
                    _pagers[pos].ClearCache();
                }
            }

            /// <summary>
            /// The refresh callback runs at most once, and only when at least one position had to
            /// be restored.
            /// </summary>
            public void Dispose()
            {
                if (_pagers.Length == 0) return;

                bool needsReset = false;

                for (int pos = 0; pos < _pagers.Length; pos++)
                {
                    if (_pagers[pos].Position != _positions[pos])
                    {
                        _pagers[pos].Position = _positions[pos];
                        needsReset = true;
                    }
                }

                if (needsReset)
                {
                    _refreshRequired();
                }
            }
        }
    }
