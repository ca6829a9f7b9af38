/*
 * Edits a widget container. The user picks a widget from the repository, and the class then builds
 * one editable range row for each visible input and output parameter. Accepting copies the rows
 * back into the container's dictionaries before the base accept runs. Inputs are stored as
 * ObjectRangeVariable wrappers and outputs as plain ranges. Picking another widget rebuilds the
 * rows, so edits that were not accepted are discarded.
 */
using System.ComponentModel;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.Widgets;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
  public class WidgetEditorViewModel : SerialisableObjectViewModelBase
  {
    public override string HelpUrl
    {
      get
      {
        return "https://help.vendor.example/widgets-3bf3908e-ab6d-4d60-a835-4d79468bfba3";
      }
    }

    public WidgetEditorViewModel(ApplicationContext ctx, WidgetContainer container) : base(ctx)
    {
      // Both references point to one object, so the base edit handling and this class's direct
      // writes change the same container.
      EditingObject = Container = container;
      PickWidget = new RelayCommand(_ => OnPickWidget());

      // These collections must exist before PopulateInOuts runs, because it clears and fills them.
      Inputs = new System.Collections.ObjectModel.ObservableCollection<WidgetParameterViewModel>();
      Outputs = new System.Collections.ObjectModel.ObservableCollection<WidgetParameterViewModel>();
      PopulateInOuts();
    }

    public override void AcceptEdit()
    {
      // The dictionaries are updated first so that base.AcceptEdit sees the final entries.
      AcceptInOuts();

      base.AcceptEdit();
    }

    public WidgetContainer Container { get; private set; }

    private void OnPickWidget()
    {
      string guid = "";
      // guid stays empty unless the dialog returns true. The selected path must then be GUID text,
      // because new Guid throws FormatException on anything else.
      if (FormExtensions.ShowDialog<IRepositoryBrowser>(f => f.ItemTypes = RepositoryItemTypes.Widget, f => guid = f.SelectedItem.Path) == true)
      {
        Workbook.CommentsWebServer = _ctx.Settings.WebServerAddress;
        // .Result blocks until the repository returns the widget, using the server address just
        // stored.
        Container.Widget = _ctx.Repository.GetWidgetAsync(Workbook.CommentsWebServer, new Guid(guid)).Result;

        PopulateInOuts();
        // A null name reports every property as changed, so WidgetName refreshes along with the
        // row lists.
        OnPropertyChanged(null);
      }
    }

    public string WidgetName
    {
      get { return Container?.Widget?.Name; }
    }

    public System.Windows.Input.ICommand PickWidget { get; set; }

    private void PopulateInOuts()
    {
      if (Container?.Widget == null)
        return;

      // Input entries are variables, and only IRangeVariable ones yield a range. Any other
      // variable gives null, so its row starts empty.
      PopulateInOuts(Inputs, Container.Inputs, Container.Widget.Inputs, v => (v as IRangeVariable)?.Range);
      PopulateInOuts(Outputs, Container.OutputRanges, Container.Widget.Outputs, r => r);

      OnPropertyChanged(nameof(Inputs));
      OnPropertyChanged(nameof(Outputs));
    }

    private void PopulateInOuts<T>(IList<WidgetParameterViewModel> vms, Dictionary<string, T> ranges,
      IEnumerable<TalmeVio.Extensions.WidgetParameter> parameters, Func<T, Range> getRange)
    {
      vms.Clear();

      // Hidden parameters get no row. Because AcceptInOuts clears the dictionary first, their
      // stored entries are dropped on accept.
      foreach (var p in parameters.Where(x => x.Visible))
      {
        var name = p.Name;
        var isMultisel = p.MultiValue;
        T range;
        // A missing name leaves range at default(T), and that value is still passed to getRange.
        ranges.TryGetValue(name, out range);

        vms.Add(new WidgetParameterViewModel()
        {
          Name = name,
          Range = new RangeViewModel(Context, getRange(range), !isMultisel)
          {
            AllowNull = true
          }
        });
      }
    }

    private void AcceptInOuts()
    {
      AcceptInOuts(Inputs, Container.Inputs, (r, m) => new ObjectRangeVariable(r));
      AcceptInOuts(Outputs, Container.OutputRanges, (r, m) => r);
    }

    private void AcceptInOuts<T>(IList<WidgetParameterViewModel> vms, Dictionary<string, T> ranges, 
      Func<Range, bool, T> getDictEntry)
    {
      ranges.Clear();

      foreach (var v in vms.Where(v => v.Range.Range != null))
      {
        // A row with a null range was filtered out above, so clearing a row removes its dictionary
        // entry. Neither caller's lambda uses the multi-select flag.
        ranges[v.Name] = getDictEntry(v.Range.Range, !v.Range.IsSingleSelect);
      }
    }


    public class WidgetParameterViewModel
    {
      public string Name { get; set; }

      public RangeViewModel Range { get; set; }
    }

    public System.Collections.ObjectModel.ObservableCollection<WidgetParameterViewModel> Inputs { get; private set; }
    public System.Collections.ObjectModel.ObservableCollection<WidgetParameterViewModel> Outputs { get; private set; }
  }
}
