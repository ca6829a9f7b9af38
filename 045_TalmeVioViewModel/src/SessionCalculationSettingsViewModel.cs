/*
 * Edits the time settings of a session calculation for one connection: a time hierarchy plus the
 * names of its years, quarters and months levels. Every change is written straight into the
 * wrapped settings model. The hierarchy picker drives Levels: choosing a hierarchy stores it,
 * rebuilds the level list and resets all three levels to the blank entry. The level properties
 * hold no state of their own; each looks up the stored level name in Levels. AutoDetectSettings
 * fills the model from another connection's settings or from cube metadata, and
 * ShowDetectedSettings then updates the picker and lists without that reset.
 */
using TalmeVio.Model;
using System.Collections.Generic;
using YasModel = TalmeVio.Data.ReportDefinition.SessionCalculationSettings;
using YasRes = TalmeVio.Resources.TextResources;
using TalmeVio.Data;
using TalmeVio.Extensions;
using System.ComponentModel;
using System;
using System.Windows.Input;
using System.Globalization;
using System.Linq;
using YasModelProp = TalmeVio.Data.Properties;
using System.Runtime.CompilerServices;

namespace TalmeVio.ViewModel
{
    public class SessionCalculationSettingsViewModel : SerialisableObjectViewModelBase
    {
        public SessionCalculationSettingsViewModel(ApplicationContext ctx, Connection conn, YasModel settings) : base(ctx)
        {
            InitVM(conn, settings);
        }

        public SessionCalculationSettingsViewModel(Connection conn, YasModel settings)
        {
            InitVM(conn, settings);
        }

        private void InitVM(Connection conn, YasModel settings)
        {
            Connection = conn;

            EditingObject = settings;

            // Language ids to try when matching translated names: Settings.LanguageID first, then
            // every value of TextResourcesLanguage as an int, with duplicates dropped. The current
            // language is therefore always tried first.
            _langs = new[] { Settings.LanguageID }.Concat(System.Enum.GetValues(typeof(YasRes.TextResourcesLanguage)).Cast<YasRes.TextResourcesLanguage>().Cast<int>()).Distinct().ToArray();

            AutoDetect = new RelayCommand(_ => AutoDetectSettings());

            // The picker starts on the hierarchy already stored in the settings. Its change
            // handler is attached only at the end of InitVM, so this initial selection does not
            // reset the stored levels, and it does not reach Levels before it has been built.
            HierarchyPicker = new HierarchyPickerViewModel(Context, Connection, null, new string[0], null) {
                SelectedHierarchy = settings.TimeHierarchy
            };

            // Null level names become empty strings, matching the blank entry PopulateLevels
            // builds from empty values. The setters can still store null when given a null item.
            if (CalcSettings.YearsLevel == null) CalcSettings.YearsLevel = "";
            if (CalcSettings.QuartersLevel == null) CalcSettings.QuartersLevel = "";
            if (CalcSettings.MonthsLevel == null) CalcSettings.MonthsLevel = "";

            PopulateLevels();

            HierarchyPicker.PropertyChanged += HierarchyPicker_PropertyChanged;
        }

        public YasModel CalcSettings
        {
            get
            {
                return (YasModel)EditingObject;
            }
        }

        public ICommand AutoDetect { get; private set; }

        public Connection Connection { get; private set; }

        public HierarchyPickerViewModel HierarchyPicker { get; private set; }

        void HierarchyPicker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedHierarchy")
            {
                // copy the new model hierarchy to the calcsettings
                CalcSettings.TimeHierarchy = HierarchyPicker.SelectedHierarchy;

                // refresh the levels collection
                PopulateLevels();
                // Levels.First() is the blank entry PopulateLevels always adds, so all three
                // levels are cleared for the new hierarchy. The chained assignment reads
                // MonthsLevel back through its getter, which finds that same blank entry by name.
                YearsLevel = QuartersLevel = MonthsLevel = Levels.First();
            }
        }

        /// <summary>
        /// Rebuilds Levels for the current TimeHierarchy: a blank entry first, then the hierarchy's
        /// levels in the order DataEngine.GetHierLevelsOrdered returns them. With no hierarchy the
        /// list holds only the blank entry.
        /// </summary>
        void PopulateLevels()
        {
            List<ListItemViewModelBase> randomViewModels = new List<ListItemViewModelBase>();

            // Add a blank level
            randomViewModels.Add(ListItemViewModel.Create<string>(Context, "", ""));

            if (CalcSettings.TimeHierarchy != null)
            {
                randomViewModels.AddRange(DataEngine.GetHierLevelsOrdered(Connection, CalcSettings.TimeHierarchy).Select(l => new TalmeVio.ViewModel.ReportDefinition.LevelViewModel(Context, l)));
            }

            Levels = randomViewModels;
        }

        List<ListItemViewModelBase> _levels;
        public List<ListItemViewModelBase> Levels
        {
            get
            {
                return _levels;
            }
            set
            {
                CompareAndUpdate(ref _levels, value);
            }
        }

        /// <summary>
        /// Looks up the stored name in Levels and returns null when the name is not in the current
        /// list. The setter stores only the item's Name.
        /// </summary>
        public ListItemViewModelBase YearsLevel
        {
            get { return Levels.FirstOrDefault(l => l.Name == CalcSettings.YearsLevel); }
            set
            {
                CalcSettings.YearsLevel = value != null ? value.Name : null;
                OnPropertyChanged("YearsLevel");
            }
        }

        public ListItemViewModelBase QuartersLevel
        {
            get { return Levels.FirstOrDefault(l => l.Name == CalcSettings.QuartersLevel); }
            set
            {
                CalcSettings.QuartersLevel = value != null ? value.Name : null;
                OnPropertyChanged("QuartersLevel");
            }
        }

        public ListItemViewModelBase MonthsLevel
        {
            get { return Levels.FirstOrDefault(l => l.Name == CalcSettings.MonthsLevel); }
            set
            {
                CalcSettings.MonthsLevel = value != null ? value.Name : null;
                OnPropertyChanged("MonthsLevel");
            }
        }

        /// <summary>
        /// Copies settings from another connection when one qualifies; otherwise guesses the
        /// hierarchy and levels from cube metadata. If no date hierarchy is found, the settings are
        /// left unchanged. The model is written directly, then the picker, Levels and the level
        /// properties are brought up to date with it.
        /// </summary>
        public void AutoDetectSettings()
        {
            YasModel source;
            // A usable source connection wins outright; metadata guessing runs only when none
            // qualifies.
            if (TryFindSourceSettings(out source))
            {
                CalcSettings.TimeHierarchy = source.TimeHierarchy;
                CalcSettings.YearsLevel = source.YearsLevel;
                CalcSettings.QuartersLevel = source.QuartersLevel;
                CalcSettings.MonthsLevel = source.MonthsLevel;

                ShowDetectedSettings();
                return;
            }
            
            var hierarchy = GetDateHierarchy();
            if (hierarchy == null) return;

            // Any of the three names may be null when no level of that kind is found; they are
            // stored as they are.
            var (years, quarters, months) = GetDateLevels(hierarchy);

            CalcSettings.TimeHierarchy = hierarchy;
            CalcSettings.YearsLevel = years;
            CalcSettings.QuartersLevel = quarters;
            CalcSettings.MonthsLevel = months;
            ShowDetectedSettings();
        }

        /// <summary>
        /// Shows the settings written by AutoDetectSettings: the picker takes the time hierarchy
        /// without its change handler, which would blank the levels, and Levels is rebuilt for it.
        /// </summary>
        void ShowDetectedSettings()
        {
            HierarchyPicker.PropertyChanged -= HierarchyPicker_PropertyChanged;
            HierarchyPicker.SelectedHierarchy = CalcSettings.TimeHierarchy;
            HierarchyPicker.PropertyChanged += HierarchyPicker_PropertyChanged;

            // Levels is rebuilt before the three notifications so that their getters look up the
            // new names in the new hierarchy's list.
            PopulateLevels();
            OnPropertyChanged("YearsLevel");
            OnPropertyChanged("QuartersLevel");
            OnPropertyChanged("MonthsLevel");
        }

        /// <summary>
        /// Returns the first qualifying settings in Workbook.Connections order. Only connections
        /// whose Id differs from this one's are considered. The second pass needs the same Type,
        /// Server.Value and Database.Value, non-empty settings with a time hierarchy, and that
        /// hierarchy must exist among this connection's hierarchies. fromSettings is null whenever
        /// the result is false.
        /// </summary>
        private bool TryFindSourceSettings(out YasModel fromSettings)
        {
            fromSettings = null;

            // The query is lazy and is enumerated again by each loop below.
            var conns = Workbook.Connections.Where(c => c.Id != Connection.Id);

            // This connection
            foreach (var conn in conns)
            {
                if(!conn.Equals(Connection))
                {
                    continue;
                }

                var settings = DataEngine.GetSessionCalculationSettings(conn);

                if(settings is null || settings.IsEmpty)
                {
                    continue;
                }

                fromSettings = settings;
                return true;
            }

            // Other connections to the same database
            foreach (var conn in conns)
            {
                if(conn.Type != Connection.Type)
                {
                    continue;
                }

                if(conn.Server.Value != Connection.Server.Value)
                {
                    continue;
                }

                if(conn.Database.Value != Connection.Database.Value)
                {
                    continue;
                }

                var settings = DataEngine.GetSessionCalculationSettings(conn);

                if(settings is null || settings.IsEmpty || settings.TimeHierarchy.IsNullOrEmpty())
                {
                    continue;
                }

                // The other connection's hierarchy is only copied when this connection has a
                // hierarchy with the same unique name, so the picker and levels can resolve it
                // here.
                var hier = DataEngine.GetHierarchies(Connection).FirstOrDefault(h => h["HIERARCHY_UNIQUE_NAME"] == settings.TimeHierarchy);

                if(hier is null)
                {
                    continue;
                }

                fromSettings = settings;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries metadata rules in a fixed order and returns the first hit. The order is: a
        /// hierarchy with DIMENSION_TYPE 1; a dimension with DIMENSION_TYPE 1 (its default
        /// hierarchy); a level typed as years, then quarters, then months; a dimension named after
        /// the "Date" or "calcTime" resources; a level named after the year, quarter or month
        /// resources. Returns null when nothing matches. Each list is sorted by unique name, so
        /// ties go to the alphabetically first candidate.
        /// </summary>
        private string GetDateHierarchy()
        {
            Dictionary<string, string>[] hierarchies;
            Dictionary<string, string>[] dimensions;
            Dictionary<string, string>[] levels;
            Dictionary<string, string> d;

            hierarchies = DataEngine.GetHierarchies(Connection).OrderBy(h => h["HIERARCHY_UNIQUE_NAME"]).ToArray();

            d = hierarchies.FirstOrDefault(h => int.Parse(h["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == 1);
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            dimensions = DataEngine.GetDimensions(Connection).OrderBy(dim => dim["DIMENSION_UNIQUE_NAME"]).ToArray();

            d = dimensions.FirstOrDefault(dim => int.Parse(dim["DIMENSION_TYPE"], CultureInfo.InvariantCulture) == 1);
            if (d != null)
            {
                return d["DEFAULT_HIERARCHY"];
            }

            levels = DataEngine.GetLevels(Connection).OrderBy(l => l["LEVEL_UNIQUE_NAME"]).ToArray();

            d = levels.FirstOrDefault(l => YasModelProp.Level.Types.IsYears(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            d = levels.FirstOrDefault(l => YasModelProp.Level.Types.IsQuarters(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            d = levels.FirstOrDefault(l => YasModelProp.Level.Types.IsMonths(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            d = dimensions.FirstOrDefault(dim => DimensionHasName(dim, "Date"));
            if (d != null)
            {
                return d["DEFAULT_HIERARCHY"];
            }

            d = dimensions.FirstOrDefault(dim => DimensionHasName(dim, "calcTime"));
            if (d != null)
            {
                return d["DEFAULT_HIERARCHY"];
            }

            d = levels.FirstOrDefault(l => LevelHasName(l, "CalculationTypes.Year"));
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            d = levels.FirstOrDefault(l => LevelHasName(l, "CalculationTypes.QuarterName"));
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            d = levels.FirstOrDefault(l => LevelHasName(l, "CalculationTypes.Month"));
            if (d != null)
            {
                return d["HIERARCHY_UNIQUE_NAME"];
            }

            return null;
        }

        /// <summary>
        /// For each of years, quarters and months, a level is chosen by LEVEL_TYPE first and by
        /// translated caption or unique name second. Only levels of the given hierarchy are
        /// searched. If all three come back empty, levels are assigned by position instead.
        /// </summary>
        private (string years, string quarters, string months) GetDateLevels(string hierarchy)
        {
            Dictionary<string, string>[] levels = DataEngine.GetHierLevelsOrdered(Connection, hierarchy).ToArray();

            Dictionary<string, string> years = levels.FirstOrDefault(l => YasModelProp.Level.Types.IsYears(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (years == null)
            {
                years = levels.FirstOrDefault(l => LevelHasName(l, "CalculationTypes.Year"));
            }

            Dictionary<string, string> quarters = levels.FirstOrDefault(l => YasModelProp.Level.Types.IsQuarters(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (quarters == null)
            {
                quarters = levels.FirstOrDefault(l => LevelHasName(l, "CalculationTypes.QuarterName"));
            }

            Dictionary<string, string> months = levels.FirstOrDefault(l => YasModelProp.Level.Types.IsMonths(int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture)));
            if (months == null)
            {
                months = levels.FirstOrDefault(l => LevelHasName(l, "CalculationTypes.Month"));
            }

            // If none of the three dates were found, try and deduce it from order:
            // [skip All member] assign first level to years
            // second to quarters and third to months 
            if (years == null && quarters == null && months == null)
            {
                Dictionary<string, string> first = levels[0];

                int i = 0;
                // The first level is skipped when its LEVEL_TYPE is 1 or it has exactly one
                // member.
                if (int.Parse(first["LEVEL_TYPE"], CultureInfo.InvariantCulture) == 1
                    || DataEngine.GetLevelMembers(Connection, first["LEVEL_UNIQUE_NAME"]).Count == 1)
                {
                    i = 1;
                }

                int lvlToAssign = 0;
                // Both counters advance together, and continue skips the break, so positions fill
                // years, quarters and months in turn. When lvlToAssign reaches 3, no case matches
                // and the loop breaks. Example: [All, A, B, C, D] gives years=A, quarters=B,
                // months=C, and D is ignored. [All, A] gives years=A and leaves the other two
                // null.
                for (; i < levels.Length; ++(lvlToAssign), ++i)
                {
                    switch (lvlToAssign)
                    {
                        case 0:
                            years = levels[i];
                            continue;
                        case 1:
                            quarters = levels[i];
                            continue;
                        case 2:
                            months = levels[i];
                            continue;
                    }
                    break;
                }
            }

            // Returns unique level names, with null for any kind left unassigned.
            return (years?["LEVEL_UNIQUE_NAME"], quarters?["LEVEL_UNIQUE_NAME"], months?["LEVEL_UNIQUE_NAME"]);
        }

        /// <summary>
        /// True when the resource text for name, in any language of _langs, occurs in the dimension
        /// caption (current culture, case-insensitive) or the unique name (ordinal,
        /// case-insensitive). Translations already tested are skipped, and the first match returns
        /// at once.
        /// </summary>
        private bool DimensionHasName(Dictionary<string, string> dim, string name)
        {
            HashSet<string> set = new HashSet<string>();

            foreach (var l in _langs)
            {
                string translated = YasRes.GetString(name, l);
                if (set.Contains(translated))
                {
                    continue;
                }

                if (dim["DIMENSION_CAPTION"].Contains(translated, StringComparison.CurrentCultureIgnoreCase) 
                    || dim["DIMENSION_UNIQUE_NAME"].Contains(translated, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                set.Add(translated);
            }

            return false;
        }

        /// <summary>
        /// Same matching as DimensionHasName, applied to LEVEL_CAPTION and LEVEL_UNIQUE_NAME.
        /// </summary>
        private bool LevelHasName(Dictionary<string, string> level, string name)
        {
            HashSet<string> set = new HashSet<string>();

            foreach (var l in _langs)
            {
                string translated = YasRes.GetString(name, l);
                if (set.Contains(translated))
                {
                    continue;
                }

                if (level["LEVEL_CAPTION"].Contains(translated, StringComparison.CurrentCultureIgnoreCase) 
                    || level["LEVEL_UNIQUE_NAME"].Contains(translated, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                set.Add(translated);
            }

            return false;
        }
        /// <summary>
        /// languages to translate names
        /// </summary>
        private int[] _langs;
    }
}
