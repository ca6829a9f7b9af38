/*
 * Lets the user either link a connection setting to a worksheet range or keep the source
 * variable's fixed value, then builds the resulting variable. The constructor starts in range mode
 * only when the source is a RangeVariable, and the RangeViewModel callback switches the mode
 * whenever a range is set or cleared. Every real change through the public setters marks the
 * object as edited.
 */
using System;
using System.Text;
using TalmeVio.Model;
using TalmeVio.Core;
using TalmeVio.Controller;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
   public  class ConnectionRangeViewModel : ViewModelBase
    {
        private IVariable _source;
        private bool _isRange;

        public ConnectionRangeViewModel(ApplicationContext ctx, string part, IVariable source, bool isBool = false) : base(ctx)
        {
            _source = source;
            IsBool = isBool;
            Part = part;
            // The display label is looked up by the resource key "chkDynamic" followed by the
            // part, e.g. part "Server" gives key "chkDynamicServer".
            Name = TextResources.GetString("chkDynamic" + part);
            Range r = null;
            // Only a RangeVariable supplies a starting range; for any other source the range view
            // model starts with null.
            if (source is RangeVariable)
            {
                r = ((RangeVariable)source).Range;
                _isRange = true;
            }
            else
            {
                _isRange = false;
            }
            // Choosing a range switches IsRange to true, and clearing it switches IsRange back to
            // false.
            Range = new RangeViewModel(ctx, r, true, (rng) => { OnRangeChange(rng); });
        }

        private bool IsBool { get; set; }

        private void OnRangeChange(Range r)
        {
            IsRange = (r != null);
        }

        public bool IsRange {
            get { return _isRange; }
            set
            {
                // Assigning the current value again neither notifies nor marks the object as
                // edited.
                if (_isRange != value)
                {
                    _isRange = value;
                    OnPropertyChanged("IsRange");
                    OnEdited();
                }
            }
        }

        public RangeViewModel Range { get; private set; }

        private bool _createWebParm;
        public bool CreateWebParm
        {
            get { return _createWebParm; }
            set
            {
                if (_createWebParm != value)
                {
                    _createWebParm = value;
                    OnPropertyChanged("CreateWebParm");
                    OnEdited();
                }
            }

        }

        private string _webParm;
        public string WebParm
        {
            get { return _webParm; }
            set
            {
                if (_webParm != value)
                {
                    _webParm = value;
                    OnPropertyChanged("WebParm");
                    OnEdited();
                }
            }

        }

        public string Part { get; private set; }

        public string Name { get; private set; }

        public bool Edited { get; private set; }

        /// <summary>
        /// Edited is only ever set to true here and is never reset.
        /// </summary>
        private void OnEdited()
        {
            Edited = true;
        }
      

        /// <summary>
        /// Range mode wraps the selected range in a cached bool or string variable. Fixed mode
        /// copies the source's current value, even when the source was a RangeVariable whose range
        /// has since been cleared.
        /// </summary>
        internal IVariable GetVariable()
        {
            if (IsRange)
            {
                if (IsBool)
                {
                    return new BoolCachedRangeVariable(Range.Range);
                }
                else
                {
                    return new StringCachedRangeVariable(Range.Range);
                }
            }
            else
            {
                if (IsBool)
                {
                    // The source's boxed value must be a bool, otherwise the cast throws
                    // InvalidCastException.
                    return new BoolVariable((bool)_source.BoxedValue);
                }
                else
                {
                    return new StringVariable(_source.FormattedValue);
                }
            }


        }
    }
}
