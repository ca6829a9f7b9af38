/*
 * Edits a SQL query's parameters by wrapping the query in a parameter collection view model. It
 * links each parameter to related ones in that collection and starts with the first parameter
 * selected.
 */
using System.Linq;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.PivotDefinition
{
    public class PivotViewParameterEditorViewModel: SerialisableObjectViewModelBase
    {
        public override string HelpUrl => @"https://help.docs.example/pivot-views-45223bea-3385-46b7-9ac4-e4d93a7b7a68";

        public PivotViewParameterEditorViewModel(ApplicationContext ctx, SqlQuery query) : base(ctx)
        {
            EditingObject = query;
            Parameters = new QueryParameterCollectionViewModel(ctx, query);
            // The links run only after the collection is fully built, so every related parameter
            // can be found in it.
            foreach (QueryParameterViewModel p in Parameters)
            {
                p.UpdateRelatedParameter(Parameters);
            }
            // A query with no parameters leaves SelectedParameter null.
            SelectedParameter = Parameters.FirstOrDefault();
        }
        QueryParameterViewModel _selectedParameter;
        public QueryParameterViewModel SelectedParameter
        {
            get
            {
                return _selectedParameter;
            }
            set
            {
                if (value != SelectedParameter)
                {
                    _selectedParameter = value;
                    OnPropertyChanged(() => SelectedParameter);
                }
            }
        }

        public QueryParameterCollectionViewModel Parameters { get; private set; }
    }
}
