/*
 * Edits a date-time alias generator through its input and output cultures and format strings. Each
 * setter writes straight to the generator and raises a notification only when the value changes.
 * The culture pickers are lists built once from all cultures sorted by display name. Selected
 * items are not stored; they are looked up from the generator's cultures, so a culture change also
 * raises the matching selected-item notification.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.Alias;

namespace TalmeVio.ViewModel.Alias
{
	public class DateTimeAliasGeneratorViewModel : AliasGeneratorViewModel
	{
		private List<ListItemViewModel<CultureInfo>> _inputCultures;
		private List<ListItemViewModel<CultureInfo>> _outputCultures;

		/// <summary>
		/// The URL to the help page describing how to use this feature.
		/// </summary>
		public override string HelpUrl => "https://help.example/aliases-2fc91fd0-d6a5-4b56-a84a-2ab8da67ff2b";

		public DateTimeAliasGeneratorViewModel(ApplicationContext ctx):base(ctx)
		{
			_inputCultures = new List<ListItemViewModel<CultureInfo>>();
			_outputCultures = new List<ListItemViewModel<CultureInfo>>();

			// Initialise culture lists
			var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).OrderBy(c => c.DisplayName).ToArray();
			// The input list holds only real cultures, with no entry whose value is null.
			_inputCultures.AddRange(cultures.Select(c => new ListItemViewModel<CultureInfo>(ctx, c.DisplayName, c)));
			// Only the output list starts with a Local entry whose value is null;
			// SelectedOutputCulture finds it when OutputCulture is null, because its lookup
			// compares names through null-conditional access (null == null).
			_outputCultures.Add(new ListItemViewModel<CultureInfo>(ctx, "Local", null));
			_outputCultures.AddRange(cultures.Select(c => new ListItemViewModel<CultureInfo>(ctx, c.DisplayName, c)));
		}

		private DateTimeAliasGenerator DateGen => (DateTimeAliasGenerator)Generator;
		public List<ListItemViewModel<CultureInfo>> InputCultures => _inputCultures;
		public List<ListItemViewModel<CultureInfo>> OutputCultures => _outputCultures;

		public ListItemViewModel<CultureInfo> SelectedInputCulture
		{
			// Items are matched by culture Name rather than by reference, so the generator's
			// CultureInfo selects the list item built from GetCultures.
			get => InputCultures.FirstOrDefault(c => c.Value.Name == InputCulture.Name);
			set => InputCulture = value.Value;
		}

		public ListItemViewModel<CultureInfo> SelectedOutputCulture
		{
			get => OutputCultures.FirstOrDefault(c => c.Value?.Name == OutputCulture?.Name);
			set => OutputCulture = value.Value;
		}

		public CultureInfo InputCulture
		{
			get => DateGen.InputCulture;
			set
			{
				if (InputCulture != value)
				{
					DateGen.InputCulture = value;
					OnPropertyChanged();
					// SelectedInputCulture is derived from InputCulture, so the bound list
					// selection is told to read it again.
					OnPropertyChanged(nameof(SelectedInputCulture));
				}
			}
		}

		public string InputFormat
		{
			get => DateGen.InputFormat;
			set
			{
				if (InputFormat != value)
				{
					DateGen.InputFormat = value;
					OnPropertyChanged();
				}
			}
		}

		public CultureInfo OutputCulture
		{
			get => DateGen.OutputCulture;
			set
			{
				if (OutputCulture != value)
				{
					DateGen.OutputCulture = value;
					OnPropertyChanged();
					OnPropertyChanged(nameof(SelectedOutputCulture));
				}
			}
		}

		public string OutputFormat
		{
			get => DateGen.OutputFormat;
			set
			{
				if (OutputFormat != value)
				{
					DateGen.OutputFormat = value;
					OnPropertyChanged();
				}
			}
		}
	}
}
