/*
 * Edits a REST query object, covering its URL, its parameter range, its response type (XML, JSON
 * or CSV), its parsing settings and its column definitions. Assigning RestQuery rebuilds the
 * parameter range view model, sets the delimiter flags from the CSV delimiter and rewraps the
 * column lists. The parameter range and the four fixed-delimiter flags live only in this view
 * model until UpdateQuery writes them back, and AcceptEdit, preview and column generation each
 * call it first. Preview and column generation both run the query through DataEngine into a
 * RowsetReader. DateTimeFormat and Culture read the config of the current response type but write
 * to all three configs.
 */
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Input;
using System.Xml;
using System.Xml.XPath;

using Newtonsoft.Json.Linq;

using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

using static TalmeVio.Data.Relational.RestQuery;

namespace TalmeVio.ViewModel
{
	public partial class RestQueryViewModel
		: SerialisableObjectViewModelBase
	{
		/// <summary>
		/// Edited separately from the query; it reaches RestQuery.Parameters only through
		/// UpdateQuery.
		/// </summary>
		private RangeViewModel _queryParameters;

		/// <summary>
		/// Preview keeps at most this many rows; the rest are removed before the dialog is shown.
		/// </summary>
		private const int PreviewSize = 100;
		/// <summary>
		/// Longer string cells are cut to this length in the preview, and "..." is appended.
		/// </summary>
		private const int PreviewMaxTextLength = 1000;

		// Avoid recreation on every UI element creation
		private static ListItemViewModel<CultureInfo>[] _cultures;

		public override string HelpUrl => "https://docs.example/rest-data-sources";

		public RestQueryViewModel(ApplicationContext ctx)
			: base(ctx)
		{
			PickQueryUrlRange = new RelayCommand(_ => OnPickQueryUrlRange());
			AutoGenerateColumns = new RelayCommand(_ => OnAutoGenerateColumns());
			PreviewData = new RelayCommand(_ => OnPreviewData());
		}

		public ICommand PickQueryUrlRange { get; set; }
		public ICommand AutoGenerateColumns { get; private set; }
		public ICommand PreviewData { get; private set; }

		/// <summary>
		/// Works on the base EditingObject cast to RestQuery, so any other editing object reads as
		/// null here.
		/// </summary>
		public RestQuery RestQuery
		{
			get => EditingObject as RestQuery;
			set
			{
				if (RestQuery != value)
				{
					EditingObject = value;
					// The range is taken only when Parameters is a StringRangeVariableArray;
					// otherwise the view model wraps a null range.
					QueryParameters = RestQuery == null ? null : new RangeViewModel(Context, (RestQuery.Parameters as StringRangeVariableArray)?.Range);
					if (QueryParameters != null)
						QueryParameters.AllowNull = true;

					// The backing fields are set directly so that no per-flag notification fires;
					// the single OnPropertyChanged(null) below refreshes them all. For example, a
					// delimiter of '|' falls to the default case and sets only _IsDelimCustom.
					_IsDelimTab = _IsDelimSemicolon = _IsDelimComma = _IsDelimSpace = _IsDelimCustom = false;
					switch (RestQuery?.CsvConfig.Delimiter)
					{
						// Reached when RestQuery is null, which leaves all five flags false.
						case null:
							break;
						case '\t':
							_IsDelimTab = true;
							break;
						case ';':
							_IsDelimSemicolon = true;
							break;
						case ',':
							_IsDelimComma = true;
							break;
						case ' ':
							_IsDelimSpace = true;
							break;
						default:
							_IsDelimCustom = true;
							break;
					}
					// BindColumns dereferences the query's configs, so it runs only when a query
					// is set.
					if (RestQuery != null)
						BindColumns();

					OnPropertyChanged(null);
				}
			}
		}

		/// <summary>
		/// Wraps the query's own XML and JSON column lists; each model column gets a definition
		/// view model, which maps back to the model through its Column property.
		/// </summary>
		private void BindColumns()
		{
			XmlColumns = new SyncedSerialisableObservableCollection<XmlConfiguration.ColumnDefinition, XmlColumnDefinition>(RestQuery.XmlConfig.Columns, c => new XmlColumnDefinition(Context, c), c => c.Column);
			JsonColumns = new SyncedSerialisableObservableCollection<JsonConfiguration.ColumnDefinition, JsonColumnDefinition>(RestQuery.JsonConfig.Columns, c => new JsonColumnDefinition(Context, c), c => c.Column);
		}

		private void UpdateQuery()
		{
			// A null range clears the query's parameters rather than keeping the old ones.
			RestQuery.Parameters = (QueryParameters?.Range == null) ? null : new StringRangeVariableArray(QueryParameters.Range);

			// The first set flag wins, in the order tab, semicolon, comma, space. The custom flag
			// has no branch, because the Delimiter setter writes a custom character straight to
			// the query; if no flag is set, the delimiter is left unchanged.
			if (IsDelimTab)
				RestQuery.CsvConfig.Delimiter = '\t';
			else if (IsDelimSemicolon)
				RestQuery.CsvConfig.Delimiter = ';';
			else if (IsDelimComma)
				RestQuery.CsvConfig.Delimiter = ',';
			else if (IsDelimSpace)
				RestQuery.CsvConfig.Delimiter = ' ';
		}

		public override void AcceptEdit()
		{
			// Flushes the view-model-only state before the base commits the edit, or changes to
			// the range and delimiter would be lost.
			UpdateQuery();
			base.AcceptEdit();
		}

		public IVariable<string> QueryUrl
		{
			get => RestQuery?.Url;
			set
			{
				if (RestQuery != null && RestQuery.Url != value)
				{
					RestQuery.Url = value;
					OnPropertyChanged();
				}
			}
		}

		public RangeViewModel QueryParameters
		{
			get => _queryParameters;
			set
			{
				if (QueryParameters != value)
				{
					_queryParameters = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// For each generated column, the first configured column with the same JPath passes on its
		/// Name and DataType. For example, generated "id" with caption "id" next to a configured
		/// "id" named "Identifier" of type Int ends up as "Identifier"/Int.
		/// </summary>
		private void UpdatePreviewColumns(JsonConfiguration.ColumnDefinitionCollection columns)
		{
			var cols = RestQuery.JsonConfig.Columns;
			foreach (var col in columns)
			{
				var rc = cols.FirstOrDefault(c => c.JPath == col.JPath);
				if (rc != null)
				{
					col.Name = rc.Name;
					col.DataType = rc.DataType;
				}
			}
		}

		/// <summary>
		/// Works like the JSON overload but matches on XPath; it must run while
		/// RestQuery.XmlConfig.Columns still holds the old definitions.
		/// </summary>
		private void UpdatePreviewColumns(XmlConfiguration.ColumnDefinitionCollection columns)
		{
			var cols = RestQuery.XmlConfig.Columns;
			foreach (var col in columns)
			{
				var rc = cols.FirstOrDefault(c => c.XPath == col.XPath);
				if (rc != null)
				{
					col.Name = rc.Name;
					col.DataType = rc.DataType;
				}
			}
		}

		private void OnPreviewData()
		{
			UpdateQuery();

			var reader = new RowsetReader();
			// Fills reader.Rowset with the full result; the trimming below happens only
			// afterwards.
			DataEngine.ExecuteQueryReader(RestQuery, reader);

			var rs = reader.Rowset;

			// For example, 250 rows give RemoveRange(100, 150), which leaves the first 100.
			if (rs.Data.Count > PreviewSize)
				rs.Data.RemoveRange(PreviewSize, rs.Data.Count - PreviewSize);

			foreach (var row in rs.Data)
			{
				for (int i = 0; i < reader.Rowset.Columns.Count; i++)
				{
					if (reader.Rowset.Columns[i].DataType == DataTypes.String)
					{
						// A cell that is null or not a string gives a null length, and the
						// comparison below is then false, so the cell is left as it is.
						int? l = (row[i] as string)?.Length;
						// For example, a 1500-character value becomes its first 1000 characters
						// plus "...", which is 1003 characters.
						if (l > PreviewMaxTextLength)
							row[i] = (row[i] as string).Substring(0, PreviewMaxTextLength) + "...";
					}
				}
			}

			FormExtensions.ShowDialog<ViewModel.Forms.IDataTableViewer>(f => f.Rowset = rs);
		}

		/// <summary>
		/// Runs the query with generated columns and keeps them as the configured columns of the
		/// response type (each field's path, caption and type); a column already configured for
		/// the same path keeps its name and type.
		/// </summary>
		private void OnAutoGenerateColumns()
		{
			UpdateQuery();
			bool isXml = RestQuery.ResponseType == RestQuery.ResponseTypes.Xml;
			// Only XML and JSON responses support column generation; CSV returns here, after
			// UpdateQuery has already run.
			if (!isXml && RestQuery.ResponseType != RestQuery.ResponseTypes.Json)
				return;

			// Generation is switched on so that the engine derives the columns from the actual
			// response.
			if (isXml) RestQuery.XmlConfig.AutoGenerateColumns = true; else RestQuery.JsonConfig.AutoGenerateColumns = true;
			var reader = new RowsetReader();
			DataEngine.ExecuteQueryReader(RestQuery, reader);

			if (isXml)
			{
				var cols = new XmlConfiguration.ColumnDefinitionCollection();
				// Each result column's FieldName becomes the path and its Caption becomes the
				// name.
				cols.AddRange(reader.Rowset.Columns.Select(c => new XmlConfiguration.ColumnDefinition { XPath = c.FieldName, Name = c.Caption, DataType = c.DataType }));
				// This must come before Clear, because it reads the existing definitions to keep
				// their names and types.
				UpdatePreviewColumns(cols);
				RestQuery.XmlConfig.Columns.Clear();
				RestQuery.XmlConfig.Columns.AddRange(cols);
				// Switched off again so that later runs use the explicit list that was just
				// stored.
				RestQuery.XmlConfig.AutoGenerateColumns = false;
			}
			else
			{
				var cols = new JsonConfiguration.ColumnDefinitionCollection();
				cols.AddRange(reader.Rowset.Columns.Select(c => new JsonConfiguration.ColumnDefinition { JPath = c.FieldName, Name = c.Caption, DataType = c.DataType }));
				UpdatePreviewColumns(cols);
				RestQuery.JsonConfig.Columns.Clear();
				RestQuery.JsonConfig.Columns.AddRange(cols);
				RestQuery.JsonConfig.AutoGenerateColumns = false;
			}
			// The column lists were refilled in place, so the view-model wrappers are rebuilt to
			// match.
			BindColumns();
			OnPropertyChanged(null);
		}


		/// <summary>
		/// Preselects the current range only when the URL is already range-bound. The URL is
		/// replaced only when the dialog returns true; a false or null result leaves it as it was.
		/// </summary>
		private void OnPickQueryUrlRange()
		{
			Range curSel = null;
			Range range = null;
			if (QueryUrl is StringRangeVariable rangeVar)
				curSel = rangeVar.Range;

			if (FormExtensions.ShowDialog<Forms.IRangePicker>(f => f.Selection = curSel, f => range = f.Selection) ?? false)
				QueryUrl = new StringRangeVariable(range);
		}

		/// <summary>
		/// DateTimeFormat and Culture depend on the response type, so they are refreshed along with
		/// the three type flags.
		/// </summary>
		private void ResponseTypeChanged()
		{
			OnPropertyChanged("IsXml");
			OnPropertyChanged("IsJson");
			OnPropertyChanged("IsCsv");

			OnPropertyChanged("DateTimeFormat");
			OnPropertyChanged("Culture");
		}

		/// <summary>
		/// Works as one of a radio-style group: the setter switches the query to XML only when it
		/// is not XML already and then notifies the whole group.
		/// </summary>
		public bool IsXml
		{
			get => RestQuery?.ResponseType == RestQuery.ResponseTypes.Xml;
			set
			{
				if (RestQuery != null && RestQuery.ResponseType != RestQuery.ResponseTypes.Xml)
				{
					RestQuery.ResponseType = RestQuery.ResponseTypes.Xml;
					ResponseTypeChanged();
				}
			}
		}
		public bool IsJson
		{
			get => RestQuery?.ResponseType == RestQuery.ResponseTypes.Json;
			set
			{
				if (RestQuery != null && RestQuery.ResponseType != RestQuery.ResponseTypes.Json)
				{
					RestQuery.ResponseType = RestQuery.ResponseTypes.Json;
					ResponseTypeChanged();
				}
			}
		}
		public bool IsCsv
		{
			get => RestQuery?.ResponseType == RestQuery.ResponseTypes.Csv;
			set
			{
				if (RestQuery != null && RestQuery.ResponseType != RestQuery.ResponseTypes.Csv)
				{
					RestQuery.ResponseType = RestQuery.ResponseTypes.Csv;
					ResponseTypeChanged();
				}
			}
		}

		public bool ContentTypeInHeaders
		{
			get => RestQuery?.ContentTypeInHeaders ?? false;
			set
			{
				if (RestQuery != null && ContentTypeInHeaders != value)
				{
					RestQuery.ContentTypeInHeaders = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// A response type other than the three returns null. The setter compares against the
		/// current type's value but writes all three configs, so the format survives a change of
		/// type.
		/// </summary>
		public string DateTimeFormat
		{
			get
			{
				if (RestQuery == null)
					return null;
				switch (RestQuery.ResponseType)
				{
					case RestQuery.ResponseTypes.Csv:
						return RestQuery.CsvConfig.DateTimeFormat;
					case RestQuery.ResponseTypes.Json:
						return RestQuery.JsonConfig.DateTimeFormat;
					case RestQuery.ResponseTypes.Xml:
						return RestQuery.XmlConfig.DateTimeFormat;
				}
				return null;
			}
			set
			{
				if (RestQuery != null && DateTimeFormat != value)
				{
					RestQuery.CsvConfig.DateTimeFormat = RestQuery.JsonConfig.DateTimeFormat = RestQuery.XmlConfig.DateTimeFormat = value;
					OnPropertyChanged();
				}
			}
		}
		/// <summary>
		/// The culture is matched by Name against the cached list. The setter writes the chosen
		/// culture to all three configs.
		/// </summary>
		public ListItemViewModel<CultureInfo> Culture
		{
			get
			{
				if (RestQuery == null)
					return null;
				CultureInfo ci = null;
				switch (RestQuery.ResponseType)
				{
					case RestQuery.ResponseTypes.Csv:
						ci = RestQuery.CsvConfig.Culture;
						break;
					case RestQuery.ResponseTypes.Json:
						ci = RestQuery.JsonConfig.Culture;
						break;
					case RestQuery.ResponseTypes.Xml:
						ci = RestQuery.XmlConfig.Culture;
						break;
				}
				return _cultures.FirstOrDefault(c => c.Value.Name == ci.Name);
			}
			set
			{
				if (RestQuery != null && Culture != value)
				{
					RestQuery.CsvConfig.Culture = RestQuery.JsonConfig.Culture = RestQuery.XmlConfig.Culture = value.Value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Builds the list on first read from neutral and installed cultures. The invariant
		/// culture, which has an empty name, gets an empty caption and sorts first; the rest are
		/// ordered by caption.
		/// </summary>
		public IEnumerable<ListItemViewModel<CultureInfo>> Cultures
		{
			get
			{
				if (_cultures == null)
				{
					_cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.InstalledWin32Cultures)
						.Select(ci => new ListItemViewModel<CultureInfo>(Context, ci.Name == "" ? "" : ci.DisplayName, ci))
						.OrderBy(ci => ci.Value.Name == CultureInfo.InvariantCulture.Name ? 0 : 1)
						.ThenBy(ci => ci.Caption).ToArray();
				}

				return _cultures;
			}
		}

		/// <summary>
		/// Assigning null stores false.
		/// </summary>
		public bool? HasHeaders
		{
			get => RestQuery?.CsvConfig?.HasHeaders;
			set
			{
				if (RestQuery != null && RestQuery.CsvConfig.HasHeaders != value)
				{
					RestQuery.CsvConfig.HasHeaders = value ?? false;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// These flags are UI state only; UpdateQuery turns them into a delimiter character.
		/// </summary>
		private bool _IsDelimTab;
		private bool _IsDelimSemicolon;
		private bool _IsDelimComma;
		private bool _IsDelimSpace;
		private bool _IsDelimCustom;

		/// <summary>
		/// All five flags are notified whenever any one changes; the setters do not clear the other
		/// flags themselves.
		/// </summary>
		private void DelimChanged()
		{
			OnPropertyChanged("IsDelimTab");
			OnPropertyChanged("IsDelimSemicolon");
			OnPropertyChanged("IsDelimComma");
			OnPropertyChanged("IsDelimSpace");
			OnPropertyChanged("IsDelimCustom");
		}

		public bool IsDelimTab
		{
			get => _IsDelimTab;
			set
			{
				if (IsDelimTab != value)
				{
					_IsDelimTab = value;
					DelimChanged();
				}
			}
		}
		public bool IsDelimSemicolon
		{
			get => _IsDelimSemicolon;
			set
			{
				if (IsDelimSemicolon != value)
				{
					_IsDelimSemicolon = value;
					DelimChanged();
				}
			}
		}
		public bool IsDelimComma
		{
			get => _IsDelimComma;
			set
			{
				if (IsDelimComma != value)
				{
					_IsDelimComma = value;
					DelimChanged();
				}
			}
		}
		public bool IsDelimSpace
		{
			get => _IsDelimSpace;
			set
			{
				if (IsDelimSpace != value)
				{
					_IsDelimSpace = value;
					DelimChanged();
				}
			}
		}
		public bool IsDelimCustom
		{
			get => _IsDelimCustom;
			set
			{
				if (IsDelimCustom != value)
				{
					_IsDelimCustom = value;
					DelimChanged();
				}
			}
		}

		/// <summary>
		/// The setter uses only the first character: "|x" stores '|', and an empty string yields
		/// the default char.
		/// </summary>
		public string Delimiter
		{
			get => RestQuery?.CsvConfig?.Delimiter.ToString();
			set
			{
				var c = value.FirstOrDefault();
				if (RestQuery != null && RestQuery.CsvConfig.Delimiter != c)
				{
					RestQuery.CsvConfig.Delimiter = c;
					OnPropertyChanged();
				}
			}
		}

		public string RowsXPath
		{
			get => RestQuery?.XmlConfig?.RowsXPath;
			set
			{
				if (RestQuery != null && RowsXPath != value)
				{
					RestQuery.XmlConfig.RowsXPath = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Assigning null stores false, as with JsonAutoGenerateColumns.
		/// </summary>
		public bool? XmlAutoGenerateColumns
		{
			get => RestQuery?.XmlConfig?.AutoGenerateColumns;
			set
			{
				if (RestQuery != null && XmlAutoGenerateColumns != value)
				{
					RestQuery.XmlConfig.AutoGenerateColumns = value ?? false;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Edits an XML column model in place. The parameterless constructor makes a new empty
		/// column and takes the application context from the service provider.
		/// </summary>
		public class XmlColumnDefinition
			: ViewModelBase
		{
			public XmlColumnDefinition() : this( ServiceProvider.Current.GetInstance<ApplicationContext>(), new XmlConfiguration.ColumnDefinition()){}
			public XmlColumnDefinition(ApplicationContext ctx, XmlConfiguration.ColumnDefinition column) : base(ctx)
			{
				Column = column;
			}

			public XmlConfiguration.ColumnDefinition Column { get; private set; }

			public string XPath
			{
				get => Column.XPath;
				set
				{
					if (XPath != value)
					{
						Column.XPath = value;
						OnPropertyChanged();

						// An empty name is filled from the text after the last '@' or '/':
						// "item/@id" gives "id" and "book/title" gives "title". A path with
						// neither character gives index -1, so the whole path is used.
						if (Name.IsNullOrEmpty() && !XPath.IsNullOrEmpty())
						{
							int i = XPath.LastIndexOfAny(new[] { '@', '/' });
							Name = XPath.Substring(i + 1);
						}
					}
				}
			}

			public string Name
			{
				get => Column.Name;
				set
				{
					if (Name != value)
					{
						Column.Name = value;
						OnPropertyChanged();
					}
				}
			}

			public DataTypes? DataType
			{
				get => Column.DataType;
				set
				{
					if (DataType != value)
					{
						Column.DataType = value;
						OnPropertyChanged();
					}
				}
			}
		}

		public bool? JsonAutoGenerateColumns
		{
			get => RestQuery?.JsonConfig?.AutoGenerateColumns;
			set
			{
				if (RestQuery != null && JsonAutoGenerateColumns != value)
				{
					RestQuery.JsonConfig.AutoGenerateColumns = value ?? false;
					OnPropertyChanged();
				}
			}
		}

		public string RowsJPath
		{
			get => RestQuery?.JsonConfig?.RowsJPath;
			set
			{
				if (RestQuery != null && RowsJPath != value)
				{
					RestQuery.JsonConfig.RowsJPath = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// The JSON counterpart of XmlColumnDefinition, keyed by JPath instead of XPath.
		/// </summary>
		public class JsonColumnDefinition
			: ViewModelBase
		{
			public JsonColumnDefinition() : this(ServiceProvider.Current.GetInstance<ApplicationContext>(), new JsonConfiguration.ColumnDefinition()) { }
			public JsonColumnDefinition(ApplicationContext ctx, JsonConfiguration.ColumnDefinition column) : base(ctx)
			{
				Column = column;
			}

			public JsonConfiguration.ColumnDefinition Column { get; private set; }

			public string JPath
			{
				get => Column.JPath;
				set
				{
					if (JPath != value)
					{
						Column.JPath = value;
						OnPropertyChanged();

						// The name is derived from the text after the last '.' or '^':
						// "data.user.name" gives "name", "a^b" gives "b" and "id" stays "id".
						if (Name.IsNullOrEmpty() && !JPath.IsNullOrEmpty())
						{
							int i = JPath.LastIndexOfAny(new[] { '.', '^' });
							Name = JPath.Substring(i + 1);
						}
					}
				}
			}

			public string Name
			{
				get => Column.Name;
				set
				{
					if (Name != value)
					{
						Column.Name = value;
						OnPropertyChanged();
					}
				}
			}

			public DataTypes? DataType
			{
				get => Column.DataType;
				set
				{
					if (DataType != value)
					{
						Column.DataType = value;
						OnPropertyChanged();
					}
				}
			}
		}

		private SyncedSerialisableObservableCollection<XmlConfiguration.ColumnDefinition, XmlColumnDefinition> _xmlColumns;
		/// <summary>
		/// Replaced as a whole by BindColumns, so the UI is notified of a new collection instead of
		/// item changes.
		/// </summary>
		public SyncedSerialisableObservableCollection<XmlConfiguration.ColumnDefinition, XmlColumnDefinition> XmlColumns
		{
			get => _xmlColumns;
			set
			{
				if (XmlColumns != value)
				{
					_xmlColumns = value;
					OnPropertyChanged();
				}
			}
		}

		private SyncedSerialisableObservableCollection<JsonConfiguration.ColumnDefinition, JsonColumnDefinition> _jsonColumns;
		public SyncedSerialisableObservableCollection<JsonConfiguration.ColumnDefinition, JsonColumnDefinition> JsonColumns
		{
			get => _jsonColumns;
			set
			{
				if (JsonColumns != value)
				{
					_jsonColumns = value;
					OnPropertyChanged();
				}
			}
		}
	}
}
