/*
 * Holds a query-cancel view's title and button text, falling back to localised defaults when
 * either argument is null.
 */
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.ViewModels
{
    public class QueryCancellerViewModel : ViewModelBase
    {
        public QueryCancellerViewModel(string caption, string buttonText)
        {
            // Only null falls back to the default; an empty string is kept as given.
            Title = caption ?? TextResources.GetString("CancelQueryForm");
            ButtonText = buttonText ?? TextResources.GetString("CancelQuery");
        }

        public string Title { get; }

        public string ButtonText { get; }
    }
}
