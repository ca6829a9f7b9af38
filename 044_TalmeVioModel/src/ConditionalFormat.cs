/*
 * Abstract base for a conditional format rule: a type, a comparison operator, two formulas and
 * text or date operators, plus the cell format properties required by ICellFormat. Subclasses
 * supply the values and change the rule through Modify. The base class fixes a few ICellFormat
 * members to constant behaviour.
 */
using System;
using System.Drawing;

namespace TalmeVio.Model
{
	public abstract class ConditionalFormat : ICellFormat
	{
		public abstract ConditionalFormatType Type { get; }
		public abstract ComparisonOperators Operation { get; }
		public abstract string Formula1 { get; }
		public abstract string Formula2 { get; }

		/// <summary>
		/// None is -1, which keeps it apart from the ten real periods numbered 0 to 9.
		/// </summary>
		public enum TimePeriods
		{
			None = -1,
			Today = 0,
			Yesterday = 1,
			Last7Days = 2,
			ThisWeek = 3,
			LastWeek = 4,
			LastMonth = 5,
			Tomorrow = 6,
			NextWeek = 7,
			NextMonth = 8,
			ThisMonth = 9
		}

		public abstract Color BackColor { get; set; }
		public abstract CellFormat.DoFormatting Bold { get; set; }
		public abstract CellFormat.DoFormatting Strikethrough { get; set; }
		public abstract IBorders Borders { get; }
		public abstract string FontFamily { get; set; }
		public abstract int FontSize { get; set; }
		public abstract Color ForeColor { get; set; }
		public abstract int IndentLevel { get; set; }
		public abstract CellFormat.DoFormatting Italic { get; set; }
		public abstract string NumberFormat { get; set; }
		public abstract CellFormat.HorizontalAlignments TextAlignment { get; set; }
		public abstract CellFormat.DoFormatting Underline { get; set; }
		/// <summary>
		/// WrapText, Protected and Orientation are fixed for every subclass: each getter returns a
		/// constant and each setter discards the value.
		/// </summary>
		public CellFormat.DoFormatting WrapText { get => CellFormat.DoFormatting.Off; set { } }

		public CellFormat.DoFormatting Protected { get => CellFormat.DoFormatting.Automatic; set { } }

		public int Orientation { get => 0; set { } }

		public abstract void Modify(ConditionalFormatType type, ComparisonOperators op, string formula1, string formula2);

		/// <summary>
		/// UseCustomMerging is false, and CustomMerge ignores its arguments and changes nothing.
		/// </summary>
		public bool UseCustomMerging => false;

		public void CustomMerge(ICellFormat format, bool IgnoreBorders = false)
		{
		}

		public abstract CellFormat.VerticalAlignments VerticalAlignment { get; set; }
		public abstract SearchStringTypes TextOperator { get; }
		public abstract string Text { get; }
		public abstract TimePeriods DateOperator { get; }
		public abstract Color PatternColor { get; set; }
		public abstract Patterns Pattern { get; set; }
	}
}
