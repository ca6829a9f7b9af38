// Stand-in for ActiveQueryBuilder.View.WPF (the WPF query builder and SQL text editor of Active Query Builder 3) and the
// ActiveQueryBuilder.View drag object, which no registry serves. The builder draws no diagram: it keeps its providers
// and options, and its SQL is parsed by ActiveQueryBuilder.Core's SQLQuery; the editor is a plain text box.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ActiveQueryBuilder.Core;

namespace ActiveQueryBuilder.View
{
	public class MetadataDragObject
	{
		public List<MetadataItem> MetadataDragged { get; } = new List<MetadataItem>();
	}
}

namespace ActiveQueryBuilder.View.WPF
{
	public class QueryBuilder : UserControl
	{
		private readonly SQLContext _context = new SQLContext();
		private SQLQuery _query;

		public QueryBuilder() { _query = new SQLQuery(_context); }

		public event EventHandler SQLUpdated;
		public BaseMetadataProvider MetadataProvider { get { return _context.MetadataProvider; } set { _context.MetadataProvider = value; } }
		public BaseSyntaxProvider SyntaxProvider { get { return _context.SyntaxProvider; } set { _context.SyntaxProvider = value; } }
		public MetadataContainer MetadataContainer { get { return _context.MetadataContainer; } }
		public MetadataStructure MetadataStructure { get; } = new MetadataStructure();
		public SQLFormattingOptions SQLFormattingOptions { get; } = new SQLFormattingOptions();
		public SQLGenerationOptions SQLGenerationOptions { get; } = new SQLGenerationOptions();
		public ParameterList Parameters { get { return _query.QueryParameters; } }
		public string FormattedSQL { get { return _query.FormattedSQL; } }

		/// <summary>Setting the text parses it (SQLParsingException when it does not parse) and raises SQLUpdated.</summary>
		public string SQL
		{
			get { return _query.SQL; }
			set
			{
				var query = new SQLQuery(_context) { SQL = value };
				_query = query;
				SQLUpdated?.Invoke(this, EventArgs.Empty);
			}
		}

		public void ClearMetadata() { MetadataContainer.Clear(); MetadataStructure.Items.Clear(); }
		public void RefreshDatasourcesMetadata() { }
	}
}

namespace ActiveQueryBuilder.View.WPF.ExpressionEditor
{
	public class SqlTextEditor : TextBox
	{
		public SqlTextEditor() { AcceptsReturn = true; AcceptsTab = true; }

		/// <summary>The text offset nearest to a point in the editor.</summary>
		public int GetOffsetFromPoint(CPoint point)
		{
			int index = GetCharacterIndexFromPoint(new Point(point.X, point.Y), true);
			return index < 0 ? Text.Length : index;
		}

		/// <summary>The query builder whose SQL the editor shows (kept for the caller; the text box colours nothing).</summary>
		public QueryBuilder QueryProvider { get; set; }

		public int TextLength => Text.Length;

		public void ReplaceSelection(string text) { SelectedText = text; }
	}
}
