/*
 * Writes the command text for one part of a query into the generator's cell location and registers
 * a refresh formula for it on the workbook. Serialise picks the text by QueryPart: the whole
 * query, one axis by index, or one hierarchy found by name. Clear empties that location.
 */
using System;
using System.Drawing;
using TalmeVio.Data;

namespace TalmeVio.View {
	public class QueryGeneratorSerialiser {
		protected DataEngine _de = null;
		protected Model.Workbook _book = null;
		protected Model.QueryGenerator _gen = null;

		public bool Changed { get; private set; }

		public QueryGeneratorSerialiser(DataEngine de, Model.Workbook book, Model.QueryGenerator gen) {
			_de = de;
			_book = book;
			_gen = gen;
			Changed = false;
		}

		public void Serialise() {
			String test;
			switch (_gen.QueryPart) {
			case Model.QueryGenerator.QueryParts.Query:
				test = _de.GetCommandText(_gen.Query);
				break;
			case Model.QueryGenerator.QueryParts.Axis:
				test = _de.GetCommandText(_gen.Report.Connection, _gen.Report.Axes[_gen.QueryAxis]);
				break;
			case Model.QueryGenerator.QueryParts.Hierarchy:
				test = _de.GetCommandText(_gen.Report.Connection, _gen.Report.FindDimension(_gen.QueryHierarchy));
				break;
			default:
				throw new NotImplementedException("Unknown QueryPart");
			}

			// The text is stored with a leading apostrophe. Changed is only ever set to true here
			// and is never reset afterwards.
			if ((_gen.Location.Value as String) != test) {
				_gen.Location.Value = "'" + test;
				Changed = true;
			}

			// Runs even when the value was left unchanged.
			_book.SetRefreshFormula("querygenerator", _gen);
		}

		public void Clear() {
			this._gen.Location.Clear();
		}

		/// <summary>
		/// With an offset, the range shifted by that amount from the generator's location is
		/// cleared. With null, the location itself is cleared.
		/// </summary>
		public static void Clear(Model.QueryGenerator _gen, Model.Worksheet _sheet, Point? offset = null) {
			Model.Range rng = _gen.Location;
			if (offset != null) rng = rng.Offset(offset.Value);
			rng.Clear();
		}
	}
}
