/*
 * Turns one Power BI display object into the JSON shapes used for embedding: filters, embed
 * options and output columns. The builder keeps only the object passed to its constructor, and
 * each Get method reads that object again on every call, so later changes to the object show up in
 * later results. Filter values are flattened and nulls are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using WPowerBI = TalmeVio.Model.PowerBI;

namespace TalmeVio.View {
	public class PowerBIBuilder {
		private WPowerBI.DisplayObject _obj;

		public PowerBIBuilder(WPowerBI.DisplayObject obj) {
			_obj = obj;
		}

		public WPowerBI.Json.Filter[] GetFilters() {
			List<WPowerBI.Json.Filter> filters = new List<WPowerBI.Json.Filter>();
			foreach(WPowerBI.Filter wf in _obj.Filters) {
				WPowerBI.Json.Filter jf = new WPowerBI.Json.Filter() {
					Table = wf.Column.TableName,
					Column = wf.Column.ColumnName
				};

				List<object> filtvals = new List<object>();
				object val = wf.Value.BoxedValue;
				// An array value adds each non-null element on its own, so {1, null, 3} gives
				// Values [1, 3]. A single value adds one entry, or none if it is null.
				if(val is System.Array) {
					foreach(object single in (val as System.Array)) {
						TryAddValue(filtvals, single);
					}
				} else {
					TryAddValue(filtvals, val);
				}

				jf.Values = filtvals.ToArray();
				filters.Add(jf);
			}

			return filters.ToArray();
		}

		private bool TryAddValue(List<object> filtvals, object val) {
			if(val != null) {
				filtvals.Add(val);
				return true;
			} else {
				return false;
			}
		}

		public WPowerBI.Json.EmbedOptions GetEmbedOptions() {
			// View and Display take the names of their enum values through ToString.
			return new WPowerBI.Json.EmbedOptions() {
				View = _obj.ViewMode.ToString(),
				Display = _obj.DisplayOption.ToString(),
				FilterPane = _obj.FilterPaneEnabled,
				NavPane = _obj.NavContentPaneEnabled
			};
		}

		public WPowerBI.Json.Output[] GetOutputs() {
			return _obj.Outputs.Select(o => new WPowerBI.Json.Output() {
				Table = o.Column.TableName,
				Column = o.Column.ColumnName
			}).ToArray();
		}
	}
}
