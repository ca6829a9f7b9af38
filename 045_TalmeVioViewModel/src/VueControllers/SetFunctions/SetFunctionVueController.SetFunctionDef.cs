/*
 * Applies a JSON definition to the set-function model the view model currently holds: the JSON is
 * parsed once and passed, usually with the query parameters, to the Set method for that model's
 * runtime type.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.VueControllers.SetFunctions
{
    public partial class SetFunctionVueController : VueController
    {

        public string SetSetFunctionDef(Dictionary<string, string> query, string json)
        {
            // Parsed with no target type, so handlers read fields dynamically at run time.
            dynamic deserializedObj = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
            
            // The first matching case wins; a model of any other type is left unchanged and still
            // reports success.
            switch (ViewModel.Model)
            {
                case Ranking ranking:
                    SetRanking(ranking, query, deserializedObj);
                    break;
                case Filter filter:
                    SetFilter(filter, query, deserializedObj);
                    break;
                case Sorting sorting:
                    SetSort(sorting, query, deserializedObj);
                    break;
                case Search search:
                    SetSearch(search, query, deserializedObj);
                    break;
                case SubsetGrouping grouping:
                    SetSubsetGrouping(grouping, query, deserializedObj);
                    break;
                // These handlers receive no query parameters.
                case Subset subset:
                    SetSubset(subset, deserializedObj);
                    break;
                case NonEmpty nonEmpty:
                    SetNonEmpty(nonEmpty, query, deserializedObj);
                    break;
                case Exists exists:
                    SetExists(exists, query, deserializedObj);
                    break;
                case AggregateSetMember aggregateSetMember:
                    SetAggregate(aggregateSetMember, deserializedObj);
                    break;
            }

            // Produces the quoted JSON string "ok" regardless of the branch taken.
            return Newtonsoft.Json.JsonConvert.SerializeObject("ok");
        }
    }
}
