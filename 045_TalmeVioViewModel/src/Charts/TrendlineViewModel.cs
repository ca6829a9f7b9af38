/*
 * Edits one chart trendline: the series it applies to, caption, color, dash style, width, fit type
 * and equation order. Most values go through the base class's GetValue and SetValue, while Series
 * writes the model's variable directly. Linear and polynomial fits share one stored type, so the
 * view model tells them apart by EquationOrder. Every path that picks Linear, Polynomial or
 * MovingAverage (the SelectedType drop-down or the Is* flags) sets the order before the type,
 * which keeps the two values consistent.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Model;
using static TalmeVio.Model.Borders;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel.Charts
{
    public class TrendlineViewModel : ObjectPropertiesBaseViewModel
    {
        public Trendline Trendline { get; private set; }

        /// <summary>
        /// The first entry has a null key and the localized All caption; the rest copy the given
        /// series key and caption pairs.
        /// </summary>
        public List<KeyValuePair<string, string>> SeriesList { get; private set; }


        public TrendlineViewModel(ApplicationContext ctx, Trendline trendline, List<KeyValuePair<string, string>> series)
            : base(ctx, trendline)
        {
            Trendline = trendline;

            SeriesList = new List<KeyValuePair<string, string>>();
            SeriesList.Add(new KeyValuePair<string, string>(null, TextResources.GetString("All")));
            foreach (var item in series)
            {
                SeriesList.Add(new KeyValuePair<string, string>(item.Key, item.Value));
            }

            // Linear and Polynomial both map to TrendlineTypes.Linear, so the stored Type alone
            // cannot tell them apart; EquationOrder decides which one is shown.
            Types = new List<KeyValuePair<string, Trendline.TrendlineTypes>>()
            { 
                new KeyValuePair<string,Trendline.TrendlineTypes>("Linear", Trendline.TrendlineTypes.Linear),
                new KeyValuePair<string,Trendline.TrendlineTypes>("Polynomial", Trendline.TrendlineTypes.Linear),
                new KeyValuePair<string,Trendline.TrendlineTypes>("Exponential", Trendline.TrendlineTypes.Exponential),
                new KeyValuePair<string,Trendline.TrendlineTypes>("Logarithmic", Trendline.TrendlineTypes.Logarithmic),
                new KeyValuePair<string,Trendline.TrendlineTypes>("Power", Trendline.TrendlineTypes.Power),
                new KeyValuePair<string,Trendline.TrendlineTypes>("MovingAverage", Trendline.TrendlineTypes.MovingAverage),
            };
        }

        /// <summary>
        /// An empty stored series reads as null, so the All entry is matched. Choosing All stores a
        /// StringVariable holding null.
        /// </summary>
        public string Series
        {
            get { return Trendline.Series.Value.IsNullOrEmpty() ? null : Trendline.Series.Value; }
            set { if (Series != value) { Trendline.Series = new StringVariable(value); OnPropertyChanged(nameof(Series)); } }
        }

        public string Caption
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public Color Color
        {
            get { return GetValue<Color>(); }
            set { SetValue(value); }
        }

        public BorderStyles BorderDashStyle
        {
            get { return GetValue<BorderStyles>(); }
            set { SetValue(value); }
        }

        public int BorderWidth
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        public List<KeyValuePair<string, Trendline.TrendlineTypes>> Types { get; private set; }

        /// <summary>
        /// Trendline Type, since linear and polynomial have the same Type, must resolve this
        /// </summary>
        public KeyValuePair<string, Trendline.TrendlineTypes> SelectedType
        {
            // Example: Type Linear with EquationOrder 3 matches both Linear and Polynomial and
            // resolves to Polynomial, while order 1 resolves to Linear. Any other type matches
            // exactly one entry.
            get
            {
                var enumeratedKvp = Types.Where(kvp => kvp.Value == Type);
                // If only one, return it;
                if (enumeratedKvp.Count() > 1)
                {
                    if(this.EquationOrder == 1)
                        return enumeratedKvp.SingleOrDefault(kvp => kvp.Key == "Linear");

                    return enumeratedKvp.SingleOrDefault(kvp => kvp.Key == "Polynomial");
                }

                return enumeratedKvp.First();
            }
            set
            {
                // Linear forces order 1. Polynomial and MovingAverage reset the order to 2 even if
                // a higher order was set. Other types keep the order.
                if (SelectedType.Key != value.Key) //ie they've changed the selected drop-down
                {
                    if (value.Key == "Linear")
                        EquationOrder = 1;
                    else if (value.Key == "Polynomial" || value.Key == "MovingAverage")
                        EquationOrder = 2;

                    Type = value.Value;
                    // Raised here as well because switching between Linear and Polynomial leaves
                    // Type unchanged, so the Type setter raises nothing.
                    OnPropertyChanged(nameof(HasEquationOrder));
                    OnPropertyChanged(nameof(EquationOrderHeader));
                }
            }
        }

        /// <summary>
        /// HasEquationOrder and EquationOrderHeader depend on Type, so they are raised only when
        /// SetValue returns true.
        /// </summary>
        public Trendline.TrendlineTypes Type
        {
            get { return GetValue<Trendline.TrendlineTypes>(); }
            set
            {
                if (SetValue(value))
                {
                    OnPropertyChanged(nameof(HasEquationOrder));
                    OnPropertyChanged(nameof(EquationOrderHeader));
                }
            }
        }

        /// <summary>
        /// Flags for a one-of-many choice. Each Is* setter acts only when the value differs, and it
        /// always selects its own type.
        /// </summary>
        public bool IsLinear
        {
            get { return (Type == Trendline.TrendlineTypes.Linear && EquationOrder == 1); }
            set
            {
                if (IsLinear != value)
                {
                    // The order is set before Type, so the notifications raised by the Type setter
                    // already see the new order.
                    this.EquationOrder = 1;
                    Type = Trendline.TrendlineTypes.Linear;
                }
            }
        }

        public bool IsPolynomial
        {
            get { return (Type == Trendline.TrendlineTypes.Linear && EquationOrder != 1); }
            set
            {
                if (IsPolynomial != value)
                {
                    // Any order other than 1 is kept; only order 1 is bumped to 2 so the type
                    // reads as polynomial.
                    if (this.EquationOrder == 1)
                        this.EquationOrder = 2;

                    Type = Trendline.TrendlineTypes.Linear;
                }
            }
        }

        public bool IsExponential
        {
            get { return Type == Trendline.TrendlineTypes.Exponential; }
            set { if (IsExponential != value) Type = Trendline.TrendlineTypes.Exponential; }
        }

        public bool IsLogarithmic
        {
            get { return Type == Trendline.TrendlineTypes.Logarithmic; }
            set { if (IsLogarithmic != value) Type = Trendline.TrendlineTypes.Logarithmic; }
        }

        public bool IsPower
        {
            get { return Type == Trendline.TrendlineTypes.Power; }
            set { if (IsPower != value) Type = Trendline.TrendlineTypes.Power; }
        }

        public bool IsMovingAverage
        {
            get { return Type == Trendline.TrendlineTypes.MovingAverage; }
            set
            {
                if (IsMovingAverage != value)
                {
                    // Same rule as IsPolynomial: order 1 becomes 2, and here the order serves as
                    // the period.
                    if (this.EquationOrder == 1)
                        this.EquationOrder = 2;

                    Type = Trendline.TrendlineTypes.MovingAverage;
                }
            }
        }

        /// <summary>
        /// EquationOrder is changed and SetValue is used, but only a Type or drop-down change raises
        /// this property. A change in order alone does not update bindings to it.
        /// </summary>
        public bool HasEquationOrder => IsPolynomial || IsMovingAverage;

        public int EquationOrder
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The order field is labeled Period for a moving average and Order otherwise.
        /// </summary>
        public string EquationOrderHeader => (this.IsMovingAverage)
                                                        ? TextResources.GetString("Period")
                                                        : TextResources.GetString("Order");
    }
}
