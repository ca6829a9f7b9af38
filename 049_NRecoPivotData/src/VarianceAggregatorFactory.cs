using System;

namespace NReco.PivotData {
	/// <summary>
	/// AggregatorFactory that produces VarianceAggregator instances and produces aggregated value with specified type. 
	/// </summary>
	public class VarianceAggregatorFactory : IAggregatorFactory {
		string fld;
		VarianceAggregatorValueType valueType;

		/// <summary>
		/// Gets field name for subsequent VarianceAggregator instances. 
		/// </summary>
		public string Field {
			get { return fld; }
		}

		/// <summary>
		/// Creates instance of VarianceAggregatorFactory that produces value with VarianceAggregatorValueType.Variance type. 
		/// </summary>
		public VarianceAggregatorFactory(string field)
			: this(field, VarianceAggregatorValueType.Variance) {
		}

		/// <summary>
		/// Creates instance of VarianceAggregatorFactory that produces aggregated value of specified value type. 
		/// </summary>
		public VarianceAggregatorFactory(string field, VarianceAggregatorValueType aggrValueType) {
			// The field name is stored unchecked; null or empty passes to every aggregator
			// created.
			this.fld = field;
			this.valueType = aggrValueType;
		}

		/// <summary>
		/// Instantinates VarianceAggregator with specified field name and aggregation value type. 
		/// </summary>
		public IAggregator Create() {
			return new VarianceAggregator(this.fld, valueType);
		}

		/// <summary>
		/// Instantinates VarianceAggregator with state support. 
		/// </summary>
		public IAggregator Create(object state) {
			return new VarianceAggregator(this.fld, valueType, state);
		}

		/// <summary>
		/// Checks equality with other object. 
		/// </summary>
		public override bool Equals(object obj) {
			var af = obj as VarianceAggregatorFactory;
			if (af == null)
				return false;
			// Equal only when both field name (ordinal, case-sensitive) and value type match; two
			// null fields count as equal.
			return af.fld == this.fld && af.valueType==this.valueType;
		}

		/// <summary>
		/// Returns text representation of this object. 
		/// </summary>
		public override string ToString() {
			// The value type is left out, so unequal factories differing only in value type print
			// the same text.
			return String.Format("Variance of {0}", Field);
		}

	}

}
