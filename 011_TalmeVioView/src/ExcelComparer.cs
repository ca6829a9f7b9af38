/*
 * Exposes shared comparers for nullable numbers, dates, bools and strings, all built once in the
 * static constructor. Each one runs the base Compare, which in ascending mode puts a null after
 * any non-null value and then defers to DefaultCompare. For the struct types DefaultCompare is the
 * framework's nullable comparer; for strings it is a culture-aware ignore-case comparison. In
 * descending mode Compare returns DefaultCompare's result unchanged.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.View
{
	/// <summary>
	/// This class provides a set of comparers that sort in the way that Excel's sorts do.
	/// 
	/// In ascending comparers nulls are higher than everything - the opposite of the system default nullable comparer.
	/// </summary>
	public static class ExcelComparer
	{
		private static ExcelNumericComparer _numAscComparer;
		private static ExcelNumericComparer _numDescComparer;
		private static ExcelDateTimeComparer _dtAscComparer;
		private static ExcelDateTimeComparer _dtDescComparer;
		private static ExcelBoolComparer _boolAscComparer;
		private static ExcelBoolComparer _boolDescComparer;
		private static ExcelStringComparer _strAscComparer;
		private static ExcelStringComparer _strDescComparer;

		/// <summary>
		/// All eight comparers exist before any property is read, and each property returns the
		/// same instance every time; the only state an instance holds is its direction.
		/// </summary>
		static ExcelComparer()
		{
			_numAscComparer = new ExcelNumericComparer(SortingDirection.Ascending);
			_numDescComparer = new ExcelNumericComparer(SortingDirection.Descending);
			_dtAscComparer = new ExcelDateTimeComparer(SortingDirection.Ascending);
			_dtDescComparer = new ExcelDateTimeComparer(SortingDirection.Descending);
			_boolAscComparer = new ExcelBoolComparer(SortingDirection.Ascending);
			_boolDescComparer = new ExcelBoolComparer(SortingDirection.Descending);
			_strAscComparer = new ExcelStringComparer(SortingDirection.Ascending);
			_strDescComparer = new ExcelStringComparer(SortingDirection.Descending);
		}

		public static IComparer<double?> NumericAscendingComparer
		{
			get { return _numAscComparer; }
		}

		public static IComparer<double?> NumericDescendingComparer
		{
			get { return _numDescComparer; }
		}

		public static IComparer<DateTime?> DateTimeAscendingComparer
		{
			get { return _dtAscComparer; }
		}

		public static IComparer<DateTime?> DateTimeDescendingComparer
		{
			get { return _dtDescComparer; }
		}

		public static IComparer<bool?> BoolAscendingComparer
		{
			get { return _boolAscComparer; }
		}

		public static IComparer<bool?> BoolDescendingComparer
		{
			get { return _boolDescComparer; }
		}

		public static IComparer<string> StringAscendingComparer
		{
			get { return _strAscComparer; }
		}

		public static IComparer<string> StringDescendingComparer
		{
			get { return _strDescComparer; }
		}

		private abstract class ExcelComparerBase<T> : IComparer<T>
		{
			private SortingDirection _dir;
			internal ExcelComparerBase(SortingDirection dir)
			{
				_dir = dir;
			}

			/// <summary>
			/// Ascending with x null and y 5 returns 1, so x sorts after y; when both are null or
			/// both are present, the decision falls to DefaultCompare.
			/// </summary>
			public int Compare(T x, T y)
			{
				if (_dir == SortingDirection.Ascending)
				{
					// Handle nulls
					bool xNull = x == null;
					bool yNull = y == null;
					if (xNull != yNull)
					{
						return xNull ? 1 : -1;
					}
				}
				return DefaultCompare(x, y);
			}

			protected abstract int DefaultCompare(T x, T y);
		}

		/// <summary>
		/// The constraint lets Comparer&lt;T?&gt;.Default compare the underlying values; it places
		/// null below every value and treats two nulls as equal.
		/// </summary>
		private abstract class ExcelStructComparer<T> : ExcelComparerBase<T?> where T : struct, IComparable<T>, IComparable
		{
			internal ExcelStructComparer(SortingDirection dir)
				: base(dir)
			{
			}

			protected override int DefaultCompare(T? x, T? y)
			{
				return Comparer<T?>.Default.Compare(x, y);
			}
		}

		private class ExcelNumericComparer : ExcelStructComparer<double>
		{
			internal ExcelNumericComparer(SortingDirection dir)
				: base(dir)
			{
			}
		}

		private class ExcelDateTimeComparer : ExcelStructComparer<DateTime>
		{
			internal ExcelDateTimeComparer(SortingDirection dir)
				:
				base(dir)
			{
			}
		}

		private class ExcelBoolComparer : ExcelStructComparer<bool>
		{
			internal ExcelBoolComparer(SortingDirection dir)
				: base(dir)
			{
			}
		}

		private class ExcelStringComparer : ExcelComparerBase<string>
		{
			internal ExcelStringComparer(SortingDirection dir)
				: base(dir)
			{
			}

			protected override int DefaultCompare(string x, string y)
			{
				// "apple" and "Apple" compare equal, and the current culture is read on each call.
				return StringComparer.CurrentCultureIgnoreCase.Compare(x, y);
			}
		}
	}
}
