using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Globalization;
using System.Windows.Media;

using DFFontFamily       = System.Windows.Media.FontFamily;
using DFFontStyle        = System.Windows.FontStyle;
using DFFontStyles       = System.Windows.FontStyles;
using DFFontWeight       = System.Windows.FontWeight;
using DFFontWeights      = System.Windows.FontWeights;
using DFFontStretch      = System.Windows.FontStretch;
using DFFontStretches    = System.Windows.FontStretches;
using DFSize             = System.Drawing.Size;
using DFSizeConverter    = System.Drawing.SizeConverter;
using DFControl          = System.Windows.Controls.Control;

using DFFont             = System.Drawing.Font;
using DFFontSysUnitConv  = System.Windows.FontSizeConverter;

namespace TalmeVio.Excel.UserInterface.Wpf
{
	public static class UserControlExtension
	{
		/// <summary>
		/// Searches ancestors only, not the item itself; returns null when the root is reached
		/// without a match.
		/// </summary>
		public static T FindParent<T>(this DependencyObject item) where T : DependencyObject
		{
			//Check if this is the end of the tree
			DependencyObject parentObject = VisualTreeHelper.GetParent(item);

			if (parentObject is T)
			{
				return (T)parentObject;
			}
			else if (parentObject != null)
			{
				return FindParent<T>(parentObject);
			}

			return default(T);
		}

		/// <summary>
		/// Ancestors of type T that fail the predicate are skipped and the search continues upward.
		/// </summary>
		public static T FindParent<T>(this DependencyObject item, Predicate<T> predicate) where T : DependencyObject
		{
			//Check if this is the end of the tree
			DependencyObject parentObject = VisualTreeHelper.GetParent(item);

			if (parentObject is T t && predicate(t))
			{
				return t;
			}
			else if (parentObject != null)
			{
				return FindParent<T>(parentObject, predicate);
			}

			return default(T);
		}

		/// <summary>
		/// Find visual child of template types
		/// </summary>
		public static IEnumerable<object> FindChildren(this DependencyObject parent, Type type)
		{
			// Depth-first, parent before its descendants; a null parent yields nothing.
			if (parent != null)
			{
				// Also look inside WindowsFormsHost, Windows Forms hosted in WPF is a thing
				int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
				for (int i = 0; i < childrenCount; i++)
				{
					var child = VisualTreeHelper.GetChild(parent, i);
					// If type is WindowsFormsHost and child type inherits from WindowsFormsHost we want to
					// return the WinForm item itself rather than the WindowsFormsHost
					if(child is System.Windows.Forms.Integration.WindowsFormsHost winFormsHost)
					{
						// The hosted Windows Forms control is returned in place of the host, and
						// the host itself is never tested against the type.
						if(winFormsHost.Child != null && type.IsAssignableFrom(winFormsHost.Child.GetType()))
						{
							yield return winFormsHost.Child;
						}
					}
					else
					{
						// Is the child of the required type
						if (type.IsAssignableFrom(child.GetType()))
						{
							yield return child;
						}
					}

					// Need to walk tree of child as well
					foreach (var recChild in FindChildren(child, type))
					{
						yield return recChild;
					}
				}
			}
		}

		/// <summary>
		/// Finds the first child of the given type
		/// </summary>
		public static T FindChild<T>(this DependencyObject parent) where T : DependencyObject
		{
			// Every non-null child passes, so the first T found depth-first is returned.
			return FindChild<T>(parent, (T obj) => obj != null);
		}

		/// <summary>
		/// Return the first child matching
		/// </summary>
		public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
		{
			// An empty or null name returns null without searching.
			if (childName.IsNullOrEmpty())
			{
				return default(T);
			}
			else
			{
				// Matching runs over all FrameworkElements; the first named match of the wrong
				// type still ends the search and yields null.
				DependencyObject matchingChild = FindChild<FrameworkElement>(parent, (child) => child.Name == childName);
				if(matchingChild is T matchingChildAsT)
				{
					return matchingChildAsT;
				}

				return default;
			}
		}

		/// <summary>
		/// Find first child of type and matching the given predicate
		/// </summary>
		public static T FindChild<T>(this DependencyObject parent, Predicate<T> predicate) where T : DependencyObject
		{
			if (parent == null)
			{
				return default(T);
			}

			T foundChild = default(T);

			// Needs this to load visual tree - see http://stackoverflow.com/a/12467540
			if ((parent is FrameworkElement) && (VisualTreeHelper.GetChildrenCount(parent) == 0))
			{
				( (FrameworkElement)parent ).ApplyTemplate();
			}

			// Children are scanned in order and each subtree is searched fully before the next
			// sibling.
			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
			for(int i = 0; i < childrenCount; i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(parent, i);

				T isChild = child as T;
				if(isChild != null && predicate(isChild))
				{
					foundChild = isChild;
					break;
				}

				// Overwrites foundChild on each pass; only a non-null result stops the loop.
				foundChild = FindChild<T>(child, predicate);

				if(foundChild != null)
				{
					break;
				}
			}

			return foundChild;
		}

		public static double PointsToDUI(this double pts)
		{
			// One point is 1/72 inch and one unit 1/96 inch, so 12 pt gives 16 units.
			return pts / 0.75;
		}

		public static double PointsToDUI(this float pts)
		{
			return PointsToDUI((double)pts);
		}

		public static double PointsToDUI(this int pts)
		{
			return PointsToDUI((double)pts);
		}

		public static double DUIToPoints(this double dui)
		{
			return dui * 0.75;
		}

		public static void SetFont(this DFControl ctrl, DFFont font)
		{
			ctrl.FontFamily = new DFFontFamily(font.FontFamily.Name);
			// Going through the "pt" suffix converts points to WPF units; the invariant culture
			// keeps a dot as the decimal separator.
			ctrl.FontSize = (double)(new DFFontSysUnitConv()).ConvertFromInvariantString(font.SizeInPoints.ToString(CultureInfo.InvariantCulture) + "pt");
			ctrl.FontStretch = DFFontStretches.Normal;
			ctrl.FontStyle = font.Italic ? DFFontStyles.Italic : DFFontStyles.Normal;
			ctrl.FontWeight = font.Bold ? DFFontWeights.Bold : DFFontWeights.Normal;
		}
	}
}
