/*
 * Edits a dimension's advanced member selections for a report: its member sets, set functions,
 * client-side child sorting and matching sub-cube slices, each shown through synced child view
 * models. Assigning Dimension, Report, ReportContext or SetFunctionsOverride rebuilds these
 * collections through SetupItems and SetupFunctions. Both methods return early until their inputs
 * are present, so the properties can be assigned in any order. Changed events from children, and
 * adds or removes in the collections, are all passed on through SelectionsChanged. Commands built
 * in the constructor create set functions or member sets through dialogs, and their CanExecute
 * checks use the report's database capabilities.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.Resources;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections;
using DatabaseCapabilities = TalmeVio.Model.DatabaseCapabilities;

namespace TalmeVio.ViewModel.ViewModels
{
   public class AdvancedMemberSelectionsViewModel : SerialisableObjectViewModelBase
   {
      private Dimension _dimension;
      private SetFunctionCollection _setFunctionsOverride;
      private Report _report;
      private ReportContext _reportContext;

      /// <summary>
      /// Initial zoom; the setter raises PropertyChanged only when the value differs.
      /// </summary>
      private double _zoomFactor = 0.8;

      #region Properties
      public Dimension Dimension
      {
         get => _dimension;
         set
         {
            if (_dimension != value)
            {
               _dimension = value;
               // The member sets become the serialised editing object, or null when the dimension
               // is cleared.
               EditingObject = _dimension?.MemberSets;

               // Both rebuilds return without work while Report is null, so assigning Dimension
               // first is harmless; the later Report assignment does the setup.
               SetupItems();
               SetupFunctions();
               OnPropertyChanged(nameof(Dimension));
               // HasDimension is computed, so its change is raised here; several commands'
               // CanExecute depend on it.
               OnPropertyChanged(nameof(HasDimension));
            }
         }
      }

      public SetFunctionCollection SetFunctionsOverride
      {
         get => _setFunctionsOverride;
         set
         {
            if (_setFunctionsOverride != value)
            {
               _setFunctionsOverride = value;
               // Only the functions are rebuilt, because member sets always come from the
               // dimension, not the override.
               SetupFunctions();
               OnPropertyChanged(nameof(SetFunctionsOverride));
            }
         }
      }

      public bool HasDimension => Dimension != null;

      public Report Report
      {
         get => _report;
         set
         {
            if (_report != value)
            {
               _report = value;

               SetupItems();
               SetupFunctions();
               OnPropertyChanged(nameof(Report));
            }
         }
      }

      /// <summary>
      /// Type is read without a null check, so a report whose Connection is null throws here, while
      /// IsBritevio below returns false.
      /// </summary>
      public bool IsQlik => Report?.Connection.Type.IsQlik() == true;

      public bool IsBritevio => Report?.Connection?.Type == ConnectionType.Britevio;

      /// <summary>
      /// Britevio's own UI is used only for attribute dimensions; other Britevio dimensions fall
      /// through to the standard UI.
      /// </summary>
      public bool UseBritevioUI => IsBritevio && Dimension?.IsAttribute == true;

      /// <summary>
      /// Only one of the three UIs applies. Qlik wins first, then Britevio, but only when the
      /// dimension is an attribute.
      /// </summary>
      public bool IsStandardConnection => !IsQlik && !UseBritevioUI;

      /// <summary>
      /// Static, so one factory serves every instance; when it is null, SetupFunctions leaves
      /// QlikAdvancedSelections null.
      /// </summary>
      public static Func<Report, Dimension, object> QlikAdvancedSelectionsFactory { get; set; }
      public object QlikAdvancedSelections { get; private set; }

      public AdvancedMemberSelectionsBritevioViewModel BritevioAdvancedSelections { get; private set; }

      public ReportContext ReportContext
      {
         get => _reportContext;
         set
         {
            if (_reportContext != value)
            {
               // Every child view model receives the context when it is created, so both
               // collections are rebuilt to pass on the new value.
               _reportContext = value;
               SetupItems();
               SetupFunctions();
               OnPropertyChanged(nameof(ReportContext));
            }
         }
      }

      /// <summary>
      /// A derived class returning true keeps SubCubes empty, because SetupSubCube then returns at
      /// once.
      /// </summary>
      protected virtual bool IgnoreSubCubes => false;

      #endregion

      #region Private Methods
      private bool IsCapabilityEnabled(DatabaseCapabilities.Capabilities capability)
      {
         // With no report, every capability-gated command reports that it cannot execute.
         if (Report == null)
         {
            return false;
         }

         return DatabaseCapabilities.Enabled(DataEngine, Report.Connection, capability);
      }

      private bool HasProviderSupport(string property)
      {
         if (Report == null)
         {
            return false;
         }

         // Used only by the Exists command, with the provider property "EXISTS".
         return DataEngine.GetProviderSupportsProp(Report.Connection, property);
      }

      private void OnImport()
      {
         // The prompt is repeated until the import is confirmed or the dialog is cancelled; each
         // failure shows a message and loops back to a fresh prompt.
         var mdx = "";
         List<List<string>> memberRes = null;
         var ok = false;
         // Short-circuit order matters: once ok is true the dialog is not shown again and the loop
         // ends.
         while (!ok && (FormExtensions.ShowDialog<IPromptText>(
            f =>
            {
               f.Prompt = TextResources.GetString("importMembersFromMdx");
               f.IsMdx = true;
            },
            f =>
            {
               mdx = f.Result;
            })
            ) == true)
         {
            MemberReader mReader;
            try
            {
               mReader = new MemberReader();
               // A throwaway report that carries only the connection and the typed MDX, so the
               // user's own report is left untouched.
               var query =
                  new Report
                  {
                     Connection = Report.Connection,
                     MdxOverride = mdx
                  };
               Context.DataEngine.ExecuteQueryReader(query, mReader);
               // TryGetValue leaves memberRes null when the query returned no columns axis; the
               // next check treats that like an empty result.
               mReader.AxisDimensions.TryGetValue(Axes.Columns, out memberRes);

               if (memberRes == null || memberRes.Count == 0 || memberRes[0].Count == 0)
               {
                  FormExtensions.MessageBox("No members found on " + TextResources.GetString("repColumns"));
                  ok = false;
                  continue;
               }

               // Only memberRes[0] is used, and only its first unique name is checked against the
               // dimension's hierarchy.
               var uniqueName = memberRes[0][0];
               var hierarchyName = Context.DataEngine.GetMemberProp(Report.Connection, uniqueName, "HIERARCHY_UNIQUE_NAME");
               if (hierarchyName != Dimension.UniqueName)
               {
                  FormExtensions.MessageBox($"Members of {hierarchyName} found, expected {Dimension.UniqueName}.");
                  ok = false;
                  continue;
               }

               var msg = $"Add {memberRes[0].Count} members?";
               // Any answer other than an explicit false counts as confirmation.
               ok = FormExtensions.MessageBox(msg, null, true) != false;
            }
            catch (OlapException ex)
            {
               FormExtensions.MessageBox(ex, null);
               ok = false;
            }
         }

         // Builds one set with one selection per imported name; for example, three names on
         // columns give a set with three member selections.
         if (ok && memberRes?.Count > 0)
         {
            var ms = new MemberSet();
            foreach (var mem in memberRes[0])
            {
               var m = Context.DataEngine.InitMember(Report.Connection, mem);
               ms.MemberSelections.Add(new MemberSelection(m));
            }

            AddOrReplaceSingleSet(ms);

            OnSelectionsChanged();
         }
      }

      private void OnSkip()
      {
         var res = new List<string>();
         // Cancelling the picker leaves HiddenLevels unchanged.
         if (FormExtensions.ShowDialog<ILevelPicker>(
            f =>
            {
               f.SetupForm(Report.Connection, Dimension.UniqueName, Dimension.HiddenLevels);
            },
            f =>
            {
               res = f.GetSelectedLevels();
            }) == true)
         {
            // The picked list replaces the hidden levels entirely rather than merging with them.
            Dimension.HiddenLevels.Clear();
            Dimension.HiddenLevels.AddRange(res);

            OnSelectionsChanged();
         }
      }

      private void OnNewAllMember()
      {
         var n = new MemberSet();

         // A set holding a single HierarchyMembers selection, so it stands for all members of the
         // hierarchy.
         n.MemberSelections.Add(new MemberSelection(new HierarchyMembers()));

         AddOrReplaceSingleSet(n);

         OnSelectionsChanged();
      }

      /// <summary>
      /// When the editor holds just one blank set (no children, no member selections), the new set
      /// replaces it instead of sitting beside it. For example, a fresh dimension with one empty
      /// set ends up with one set after adding an all-member set, not two.
      /// </summary>
      private void AddOrReplaceSingleSet(MemberSetViewModel vm)
      {
         if (Items.Count == 1 &&
            Items.First().HasChildren == false &&
            Items.First().MemberSet.MemberSelections.Count == 0
            )
         {
            Items[0] = vm;
         }
         else
         {
            Items.Add(vm);
         }
      }

      /// <summary>
      /// Wraps a model set in a view model for the current report and dimension before placing it.
      /// </summary>
      private MemberSetViewModel AddOrReplaceSingleSet(MemberSet set)
      {
         var vm = new MemberSetViewModel(_ctx, set, Items, Report, Dimension, ReportContext);
         AddOrReplaceSingleSet(vm);

         return vm;
      }

      private void OnNewDefaultMember()
      {
         var n = new MemberSet();
         n.MemberSelections.Add(new MemberSelection(new DefaultMember()));

         AddOrReplaceSingleSet(n);

         OnSelectionsChanged();
      }

      private void OnNewNamedSet()
      {
         var ms = new MemberSet();
         // The view model exists before the dialog so the editor can fill it; it is added only
         // when the dialog returns true.
         var vm = new MemberSetViewModel(Context, ms, Items, Report, Dimension, ReportContext);
         vm.ResetRequired += Vm_ResetRequired;

         if (FormExtensions.ShowDialog<IMemberSetEditor>(
            f =>
            {
               f.Dimension = Dimension;
               f.Report = Report;
               f.MemberSetViewModel = vm;
               f.ForNamedSet = true;
            }) == true)
         {
            AddOrReplaceSingleSet(vm);
         }

         // Raised even when the dialog was cancelled.
         OnSelectionsChanged();
      }

      private void OnNewTableFilterSelectionItem()
      {
         var ms = new MemberSet();
         var vm = new MemberSetViewModel(Context, ms, Items, Report, Dimension, ReportContext);
         vm.ResetRequired += Vm_ResetRequired;
         // The selection goes into the set only on confirmation; vm already wraps ms, so it shows
         // the added selection.
         var tblFilt = new TableFilterSelectionItem();

         if (FormExtensions.ShowDialog<ITableFilterSelectionItemEditor>(f => f.TableFilter = tblFilt) == true)
         {
            ms.MemberSelections.Add(new MemberSelection(tblFilt));
            AddOrReplaceSingleSet(vm);
         }

         OnSelectionsChanged();
      }

      private void OnNewMemberSet()
      {
         // Always appends a blank set; unlike the other adders it never replaces an existing empty
         // one.
         Items.Add(new MemberSet());

         OnSelectionsChanged();
      }

      /// <summary>
      /// The override takes priority over the dimension's own set functions. With an override but
      /// no dimension, only the Qlik and Britevio models are skipped.
      /// </summary>
      private void SetupFunctions()
      {
         // Without a report, or with neither a dimension nor an override, there is nothing to
         // build and the old collection stays.
         if (Report == null || (Dimension == null && SetFunctionsOverride == null))
         {
            return;
         }

         if (SetFunctions != null)
         {
            // Detaches from the old collection so it no longer relays changes after being
            // replaced.
            SetFunctions.CollectionChanged -= SetFunctions_CollectionChanged;
         }

         if (IsQlik && Report != null && Dimension != null)
         {
            QlikAdvancedSelections = QlikAdvancedSelectionsFactory?.Invoke(Report, Dimension);
         }

         if (UseBritevioUI && (Report != null) && (Dimension != null))
         {
            BritevioAdvancedSelections = new AdvancedMemberSelectionsBritevioViewModel(Context, Report.Connection, Dimension);
         }

         // The factory lambda reads the SetFunctions property when it runs, so view models it
         // creates after this assignment get the new collection as their parent.
         SetFunctions = new SyncedObservableCollection<SetFunction, SetFunctionViewModel>(
            SetFunctionsOverride ?? Dimension.SetFunctions,
            m => new SetFunctionViewModel(Context, m, SetFunctions, Report, Dimension, ReportContext),
            vm => vm.Model as SetFunction);

         SetFunctions.SetupObsCollection();

         OnPropertyChanged(nameof(SetFunctions));
         OnPropertyChanged(nameof(HasSetFunctions));

         // The collection handler is attached after population, and existing children are wired
         // one by one; from then on the handler keeps Changed subscriptions in step with adds and
         // removes.
         SetFunctions.CollectionChanged += SetFunctions_CollectionChanged;
         foreach (var c in SetFunctions.OfType<SetFunctionViewModel>())
         {
            c.Changed += OnSelectionsChanged;
         }
      }
      private void SetFunctions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         // A replace supplies both old and new items, so the handler unsubscribes and subscribes
         // in one call.
         if (e.OldItems != null)
         {
            foreach (var c in e.OldItems.OfType<SetFunctionViewModel>())
            {
               c.Changed -= OnSelectionsChanged;
            }
         }
         if (e.NewItems != null)
         {
            foreach (var c in e.NewItems.OfType<SetFunctionViewModel>())
            {
               c.Changed += OnSelectionsChanged;
            }
         }
         OnPropertyChanged(nameof(HasSetFunctions));
         // Passes the collection event on with the collection as sender, not this view model.
         OnSelectionsChanged(sender, e);
      }

      private void OnNew()
      {
         // Resets the whole editor: client sorts, the report's sub-cube, the dimension and its
         // functions, and the override. It runs from the New command and from any member set's
         // ResetRequired event.
         if (DataSourcedObject?.ClientSets != null)
         {
            DataSourcedObject.ClientSets.Clear();
         }

         if (Report?.SubCube != null)
         {
            // Replaced with an empty SubCube only when one existed; a report without a sub-cube
            // keeps none.
            Report.SubCube = new SubCube();
         }

         if (Dimension != null)
         {
            Dimension.Clear();

            Dimension.SetFunctions.Clear();
            // The rebuild picks up the cleared member sets and client sets.
            SetupItems();
         }

         SetFunctionsOverride?.Clear();
         SetupFunctions();
         OnSelectionsChanged();
      }

      /// <summary>
      /// Rebuilds all collections from the current model without changing any input, for model
      /// changes made elsewhere.
      /// </summary>
      public void Refresh()
      {
         SetupItems();
         SetupFunctions();
      }

      private void SetupItems()
      {
         // Functions may exist with only an override, but items need both a report and a
         // dimension.
         if (Report == null || Dimension == null)
         {
            return;
         }

         if (Items != null)
         {
            Items.CollectionChanged -= Items_CollectionChanged;
         }

         Items = new SyncedObservableCollection<MemberSet, MemberSetViewModel>(
            Dimension.MemberSets,
            m =>
            {
               var vm = new MemberSetViewModel(Context, m, Items, Report, Dimension, ReportContext);
               // Lets any member set trigger a full reset through OnNew.
               vm.ResetRequired += Vm_ResetRequired;
               return vm;
            },
            vm => vm.Model as MemberSet);

         Items.SetupObsCollection();

         OnPropertyChanged(nameof(Items));
         OnPropertyChanged(nameof(HasItems));

         Items.CollectionChanged += Items_CollectionChanged;
         foreach (var c in Items.OfType<MemberSetViewModel>())
         {
            c.Changed += OnSelectionsChanged;
         }

         // A new collection is filled on each rebuild, so stale sub-cube view models do not
         // remain.
         SubCubes = new ObservableCollection<SubCubeViewModel>();
         SetupSubCube(Report.SubCube);
         OnPropertyChanged(nameof(SubCubes));

         DataSourcedObject = Workbook.GetDataSourcedObject(Report);
         var css = new List<IClientSorting>();
         if (DataSourcedObject?.ClientSets != null)
         {
            // Keeps only children-under-parent sorts whose level belongs to this dimension's
            // hierarchy, as reported by the data engine's HIERARCHY_UNIQUE_NAME property.
            css.AddRange(DataSourcedObject.ClientSets.OfType<ChildrenUnderParentSorting>().Where(s => DataEngine.GetLevelProp(Report.Connection, s.Level, "HIERARCHY_UNIQUE_NAME") == Dimension.UniqueName));
         }

         if (ClientSorting != null)
         {
            ClientSorting.CollectionChanged -= ClientSorting_CollectionChanged;
         }

         // css is a separate list, so ClientSets does not follow it by itself;
         // ClientSorting_CollectionChanged copies adds and removes across.
         ClientSorting = new SyncedObservableCollection<IClientSorting, ClientSortingViewModel>(
            css,
            m => new ClientSortingViewModel(Context, m, ClientSorting, Report, Dimension),
            vm => vm.ClientSort);

         ClientSorting.SetupObsCollection();

         ClientSorting.CollectionChanged += ClientSorting_CollectionChanged;
         OnPropertyChanged(nameof(ClientSorting));
         OnPropertyChanged(nameof(HasClientSorting));
         foreach (var c in ClientSorting.OfType<ClientSortingViewModel>())
         {
            c.Changed += OnSelectionsChanged;
         }
      }
      private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         if (e.OldItems != null)
         {
            foreach (var c in e.OldItems.OfType<MemberSetViewModel>())
            {
               c.Changed -= OnSelectionsChanged;
            }
         }
         if (e.NewItems != null)
         {
            foreach (var c in e.NewItems.OfType<MemberSetViewModel>())
            {
               c.Changed += OnSelectionsChanged;
            }
         }
         OnPropertyChanged(nameof(HasItems));
         OnSelectionsChanged(sender, e);
      }
      /// <summary>
      /// Set in each SetupItems call from the workbook; OnNew checks it for null before clearing.
      /// </summary>
      private IDataSourcedObject DataSourcedObject { get; set; }

      private void ClientSorting_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         if (e.NewItems != null)
         {
            foreach (var c in e.NewItems.OfType<ClientSortingViewModel>())
            {
               // The Contains checks keep ClientSets free of duplicates when a sort is already
               // there.
               if (!DataSourcedObject.ClientSets.Contains(c.ClientSort))
               {
                  DataSourcedObject.ClientSets.Add(c.ClientSort);
               }

               c.Changed += OnSelectionsChanged;
            }
         }

         if (e.OldItems != null)
         {
            foreach (var c in e.OldItems.OfType<ClientSortingViewModel>())
            {
               if (DataSourcedObject.ClientSets.Contains(c.ClientSort))
               {
                  DataSourcedObject.ClientSets.Remove(c.ClientSort);
               }

               c.Changed -= OnSelectionsChanged;
            }
         }
         OnPropertyChanged(nameof(HasClientSorting));
         OnSelectionsChanged(sender, e);
      }

      public bool HasClientSorting => ClientSorting?.Count > 0;

      public SyncedObservableCollection<IClientSorting, ClientSortingViewModel> ClientSorting { get; private set; }
      private void SetupSubCube(SubCube subCube)
      {
         if (IgnoreSubCubes || Dimension == null)
         {
            return;
         }

         // Walks the nesting chain and stops at the first level that does not select this
         // dimension. For example, an outer and a nested sub-cube both selecting it, with a third
         // that does not, give two view models.
         var d = subCube?.Selections.Dimensions.FirstOrDefault(dim => dim.UniqueName == Dimension.UniqueName);
         if (d != null)
         {
            SubCubes.Add(new SubCubeViewModel(Report, d));
            SetupSubCube(subCube.NestedSubCube);
         }
      }

      private void Vm_ResetRequired(object sender, EventArgs e)
      {
         OnNew();
      }

      public SyncedObservableCollection<SetFunction, SetFunctionViewModel> GetLowestLevelDestCollection()
      {
         // Start point: the only member set's children when there is exactly one set and no
         // top-level functions, otherwise the top-level functions.
         var c = Items?.Count == 1 &&
            SetFunctions.Count == 0 ? Items.First().Children : SetFunctions;
         // Descends through each first child until reaching an empty child list; for example,
         // Filter holding Sort with no children returns Sort's empty Children, so the new function
         // nests innermost.
         while (c.Count > 0)
         {
            c = c.First().Children;
         }
         return c;
      }

      public void NewItemAdded(TalmeVio.Data.ReportDefinition.SetFunction m, SyncedObservableCollection<SetFunction, SetFunctionViewModel> destCollection)
      {
         if (destCollection == null)
         {
            // A null destination, such as a command invoked without a collection parameter, falls
            // back to the innermost default.
            destCollection = GetLowestLevelDestCollection();
         }

         if (m is TalmeVio.Data.ReportDefinition.Search && Dimension.MemberSets.Count == 1)
         {
            var ms = Dimension.MemberSets.FirstOrDefault();
            // SetFunctions.Count == 0 is checked before this search is added, so it means the set
            // has no function yet.
            if (ms != null && ms.MemberSelections.Count == 0 && ms.SetFunctions.Count == 0)
            {
               if (FormExtensions.MessageBox(TextResources.GetString("searchAllMembers"), null, true) == true)
               {
                  ms.MemberSelections.Add(new MemberSelection(new HierarchyMembers()));
                  // Rebuilds the items so the set view model shows the new selection.
                  // A destCollection inside the old set view model is moved to the rebuilt one.
                  var inSet = destCollection == Items?.FirstOrDefault()?.Children;
                  // SetupItems creates a new Items collection, so a destination that was the old
                  // set's children would otherwise point at a detached collection.
                  SetupItems();
                  if (inSet)
                  {
                     destCollection = Items.First().Children;
                  }
               }
            }
         }

         // The new view model gets destCollection as its parent collection.
         var vm = new SetFunctionViewModel(Context, m, destCollection, Report, Dimension, ReportContext);
         destCollection.Add(vm);

         OnSelectionsChanged();
      }

      private void OnAddNewItem(SetFunction m, SyncedObservableCollection<SetFunction, SetFunctionViewModel> destCollection)
      {
         // The function is added only when the editor form returns true; a cancelled form adds
         // nothing.
         if (SetFunctionViewModel.ShowForm(m, Dimension, Report, ReportContext))
         {
            NewItemAdded(m, destCollection);
         }
      }

      #endregion

      #region Bindings
      public double ZoomFactor
      {
         get => _zoomFactor;
         set
         {
            if (_zoomFactor != value)
            {
               _zoomFactor = value;
               OnPropertyChanged(nameof(ZoomFactor));
            }
         }
      }

      public ObservableCollection<SubCubeViewModel> SubCubes { get; private set; }
      public bool HasSubCubes => SubCubes?.Count > 0;

      public SyncedObservableCollection<MemberSet, MemberSetViewModel> Items { get; private set; }
      public bool HasItems => Items?.Count > 0;

      public SyncedObservableCollection<SetFunction, SetFunctionViewModel> SetFunctions { get; private set; }
      public bool HasSetFunctions => SetFunctions?.Count > 0;

      public ICommand Rank { get; }
      public ICommand Search { get; }
      public ICommand Filter { get; }
      public ICommand Sort { get; }

      public ICommand GroupRank { get; }
      public ICommand GroupFilter { get; }
      public ICommand GroupCustom { get; }

      public ICommand Subset { get; }
      public ICommand NonEmpty { get; }
      public ICommand Exists { get; }
      public ICommand Distinct { get; }

      public ICommand MemberSet { get; }
      public ICommand NamedSet { get; }
      public ICommand TableFilterSelectionItem { get; }
      public ICommand New { get; }
      public ICommand DefaultMember { get; }
      public ICommand AggregateMember { get; }
      public ICommand AllMember { get; }
      public ICommand Skip { get; }
      public ICommand Import { get; }

      /// <summary>
      /// The sender is either this view model or the child collection that changed.
      /// </summary>
      public event EventHandler SelectionsChanged;
      private void OnSelectionsChanged()
      {
         OnSelectionsChanged(this, EventArgs.Empty);
      }
      private void OnSelectionsChanged(object sender, EventArgs e)
      {
         SelectionsChanged?.Invoke(sender, e);
      }

      public AdvancedMemberSelectionsViewModel()
      {
         // Each execution builds a fresh model through SetupDefaults. The command parameter is the
         // destination collection; any other parameter becomes null through the cast and falls
         // back to the innermost default. Plain set functions require the SetFunctionsOnAxis
         // capability.
         Rank = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Ranking()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));
         Filter = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Filter()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));
         // Search and the grouping commands also require a dimension, and they check their own
         // capabilities.
         Search = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Search()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => HasDimension && IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SearchOnDimension));
         Sort = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Sorting()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));

         GroupRank = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new SubsetGrouping { Type = SubsetGrouping.SubsetGroupingTypes.Ranking }), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => HasDimension && IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SubsetGrouping));
         GroupFilter = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new SubsetGrouping { Type = SubsetGrouping.SubsetGroupingTypes.Filter }), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => HasDimension && IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SubsetGrouping));
         GroupCustom = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new SubsetGrouping { Type = SubsetGrouping.SubsetGroupingTypes.Custom }), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => HasDimension && IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SubsetGrouping));

         Subset = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Subset()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));
         NonEmpty = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new NonEmpty()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));
         // Exists also needs provider support for EXISTS.
         Exists = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Exists()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis) && HasProviderSupport("EXISTS"));
         Distinct = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new Distinct()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));
         // New has no CanExecute, so it is always enabled.
         New = new RelayCommand(_ => OnNew());
         // The member-set commands need only a dimension, with no capability check.
         MemberSet = new RelayCommand(_ => OnNewMemberSet(), _ => HasDimension);
         NamedSet = new RelayCommand(_ => OnNewNamedSet(), _ => HasDimension);
         TableFilterSelectionItem = new RelayCommand(_ => OnNewTableFilterSelectionItem(), _ => HasDimension);
         DefaultMember = new RelayCommand(_ => OnNewDefaultMember(), _ => HasDimension);
         AggregateMember = new RelayCommand(p => { OnAddNewItem(ReportController.SetupDefaults(new AggregateSetMember()), p as SyncedObservableCollection<SetFunction, SetFunctionViewModel>); }, _ => HasDimension && IsCapabilityEnabled(DatabaseCapabilities.Capabilities.SetFunctionsOnAxis));
         AllMember = new RelayCommand(_ => OnNewAllMember(), _ => HasDimension);
         Skip = new RelayCommand(_ => OnSkip(), _ => HasDimension);
         Import = new RelayCommand(_ => OnImport(), _ => HasDimension);
      }
      #endregion
   }
}
