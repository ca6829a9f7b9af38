/*
 * Serves as the backend for a Vue page that edits session calculations (calculated members, sets,
 * scripts and DAX measures) across the connections of a SessionCalculationCollectionViewModel. The
 * constructor registers child controllers and maps route strings to private handlers, which mostly
 * parse a connId index and delegate to the view model before answering with JSON. The route
 * "/setselectedcollection" sets the shared selected connection, cube tree, tabular picker and
 * query types, and the capability properties and the cube tree route read that state. Editing
 * works as a read/write pair: calculations are serialised per subtype, and edited JSON is written
 * back onto the matching model object by Guid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.ViewModel.ViewModels.Calculations;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.VueControllers;
using ApplicationContext = TalmeVio.ViewModel.ApplicationContext;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using ConnectionType = TalmeVio.Data.ConnectionType;
using MetadataException = TalmeVio.Data.Access.MetadataException;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers;

public class SessionCalculationVueController : TalmeVio.ViewModel.VueControllers.VueController
{
  /// <summary>
  /// Owns the calculations and connections; every connId in a request is an index into
  /// ViewModel.Connections.
  /// </summary>
  private SessionCalculationCollectionViewModel ViewModel;
  private ConnectionVueController _connCtrl;
  private HierarchyPickerVueController _hierPickerCtrl;
  private HierarchyVueController _hierCtrl;
  private Connection _selectedConnection;
  private CubeTreeViewModel _cubeTree;
  private TabularObjectPickerViewModel _tabularObjectPicker;
  /// <summary>
  /// Assigned only in SetSelectedCollection, so until that route runs it keeps the enum's default
  /// value and the Mdx/Dax checks in the capability properties use that default.
  /// </summary>
  private QueryTypes _queryTypes;

  public SessionCalculationVueController(ApplicationContext ctx, SessionCalculationCollectionViewModel viewModel)
    : base(ctx, new VueController(ctx))
  {
    ViewModel = viewModel;
    // Requires at least one connection, since index 0 is read before any request arrives; the
    // first connection is also what the hierarchy picker starts with.
    _selectedConnection = ViewModel.Connections[0];

    _connCtrl = new ConnectionVueController(ctx);
    Controllers.Add(_connCtrl);
    _hierPickerCtrl = new HierarchyPickerVueController(ctx, _ctrl, _selectedConnection);
    Controllers.Add(_hierPickerCtrl);
    _hierCtrl = new HierarchyVueController(ctx, null, _connCtrl);
    Controllers.Add(_hierCtrl);
    _cubeTree = new CubeTreeViewModel();
    _tabularObjectPicker = new TabularObjectPickerViewModel();

    Handlers.Add("/setselectedcollection", (args) =>
    {
      return SetSelectedCollection(args.parms);
    });

    Handlers.Add("/setselectedhierarchy", (args) =>
    {
      return SetSelectedHierarchy(args.parms);
    });

    Handlers.Add("/getsessioncalculations", (args) =>
    {
      return GetSessionCalculations();
    });

    Handlers.Add("/setsessioncalculaton", (args) =>
    {
      return SetSessionCalculation(args.incomingJson);
    });

    Handlers.Add("/addnewcalc", (args) =>
    {
      return AddNewCalc(args.parms);
    });

    Handlers.Add("/deletecalc", (args) =>
    {
      return DeleteCalc(args.parms);
    });

    Handlers.Add("/importcalcs", (args) =>
    {
      return ImportCalcs(args.parms);
    });

    Handlers.Add("/exportcalcs", (args) =>
    {
      return ExportCalcs(args.incomingJson);
    });

    Handlers.Add("/editsettings", (args) =>
    {
      return EditSettings(args.parms);
    });

    Handlers.Add("/showwizard", (args) =>
    {
      return ShowWizard(args.parms);
    });

    Handlers.Add("/movecalculation", (args) =>
    {
      return MoveCalculations(args.parms);
    });

    Handlers.Add("/searchhierarchy", (args) =>
    {
      return SearchHierarchy(args.parms);
    });

    Handlers.Add("/showcaptions", (args) =>
    {
      return ShowCaptions(args.parms);
    });

    // The cube tree route is the one asynchronous handler because expanding a node awaits
    // LoadChildrenAsync.
    AsyncHandlers.Add("/getcubetree", (args) => GetCubeTree(args.parms));
  }

  /// <summary>
  /// Switches the page to connection connId (a plain list index, so a bad value throws) and then
  /// re-points the hierarchy picker, cube tree and, only when DAX queries are usable, the tabular
  /// picker. The reply carries the capability flags that the client uses to decide which add
  /// buttons and options to show.
  /// </summary>
  private string SetSelectedCollection(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    _selectedConnection = ViewModel.Connections[i];
    _hierPickerCtrl.SetConnection(_selectedConnection);
    _cubeTree.SetOlapContext(_selectedConnection, true);
    // Must run before the flags are serialised below, because CanAddNewMember and
    // CanAddNewDaxMeasure read _queryTypes.
    _queryTypes = dhl.DataEngine.GetUsableQueryTypes(_selectedConnection);
    if (_queryTypes.HasFlag(QueryTypes.Dax))
    {
      _tabularObjectPicker.Connection = _selectedConnection;
    }

    if (SettingsEnabled)
    {
      ViewModel.InitSettings(i);
    }

    return JsonConvert.SerializeObject(new
    {
      allowAddMember = CanAddNewMember,
      allowUseWizard = CanUseWizard,
      allowAddSet = CanAddNewSet,
      allowAddScript = CanAddNewScript,
      allowAddDaxMeasure = CanAddNewDaxMeasure,
      allowSettings = SettingsEnabled,
      isSql = IsSql
    });
  }

  private string SetSelectedHierarchy(Dictionary<string, string> query)
  {
    var hier = new HierarchyViewModel { Connection = _selectedConnection};
    hier.Hierarchy = dhl.DataEngine.InitDimension(_selectedConnection, query["hierarchy"]);
    _hierCtrl.SetHierarchy(hier);
    return JsonConvert.SerializeObject("ok");
  }

  private string GetSessionCalculations()
  {
    List<dynamic> s = new List<dynamic>();
    foreach (var calc in ViewModel.SessionCalculations)
    {
      s.Add(GetSessionCalculation(calc));
    }

    return JsonConvert.SerializeObject(s);
  }

  /// <summary>
  /// Builds one list entry holding the common fields plus a detail object for the subtype; exactly
  /// one of mem, set, script or dax is filled and the other three stay null, and a calculation of
  /// none of these types gets all four null.
  /// </summary>
  private dynamic GetSessionCalculation(SessionCalculationViewModel calc)
  {
    dynamic mem = null;
    dynamic set = null;
    dynamic script = null;
    dynamic dax = null;
    if (calc is SessionMemberViewModel)
    {
      mem = GetSessionMember((SessionMemberViewModel)calc);
    }
    else if (calc is SessionSetViewModel)
    {
      set = GetSessionSet((SessionSetViewModel)calc);
    }
    else if (calc is SessionScriptViewModel)
    {
      script = GetSessionScript((SessionScriptViewModel)calc);
    }
    else if (calc is SessionDaxMeasureViewModel)
    {
      dax = GetSessionDaxMeasure((SessionDaxMeasureViewModel)calc);
    }

    return new
    {
      id = calc.Guid,
      type = calc.Type,
      caption = calc.Caption,
      connId = calc.Connection.Id,
      issql = calc.IsSql,
      mem = mem,
      set = set,
      script = script,
      dax = dax
    };
  }

  private dynamic GetSessionMember(SessionMemberViewModel calc)
  {
    // SessionMember may be null, so every field read from it uses ?. and serialises as null
    // instead of throwing.
    SessionMember mem = calc.SessionMember;
    return new
    {
      caption = calc.Caption,
      expression = mem?.Expression,
      visible = mem?.Visible,
      formatString = mem?.FormatString,
      hierarchy = calc.Hierarchy == null ? null : new
      {
        value = calc.Hierarchy.UniqueName,
        caption = calc.Hierarchy.Caption,
        type = OlapObjectType.Hierarchy
      },
      parent = calc.Parent == null ? null : new
      {
        value = calc.Parent.UniqueName,
        caption = calc.Parent.Caption,
        type = OlapObjectType.Member
      },
      hierarchyProviderId = mem?.HierarchyProviderId,
      solveOrder = mem?.SolveOrder,
      scopeIsolation = calc.CubeScopeIsolation,
      associatedMeasureGroup = mem?.AssociatedMeasureGroup,
      displayFolder = mem?.DisplayFolder,
      order = mem?.Order,
      isMeasureHierarchy = calc.IsMeasureHierarchy,
      canDefineMeasureGroup = calc.CanDefineMeasureGroup,
      measureGroups = calc.MeasureGroups == null ? null : calc.MeasureGroups.Nodes.Select(node => new
      {
        value = node.UniqueName,
        caption = node.Caption
      }).AsEnumerable(),
      displayFolders = calc.DisplayFolders == null ? null : calc.DisplayFolders.Nodes.Select(node => new
      {
        value = node.UniqueName,
        caption = node.Caption
      }).AsEnumerable()
    };
  }

  private dynamic GetSessionSet(SessionSetViewModel calc)
  {
    // The DISPLAY_FOLDER_SUPPORT provider property is fetched for each set on each listing.
    bool displayFolderSupport = dhl.DataEngine.GetProviderSupportsProp(calc.Connection, "DISPLAY_FOLDER_SUPPORT");
    return new
    {
      caption = calc.SessionSet.Caption,
      expression = calc.SessionSet.Expression,
      visible = calc.SessionSet.Visible,
      dynamic = calc.SessionSet.Dynamic,
      displayFolder = calc.SessionSet.DisplayFolder,
      displayFolderSupport = displayFolderSupport,
      displayFolders = calc.DisplayFolders.Nodes.Select(node => new
      {
        caption = node.Caption,
        id = node.UniqueName
      }).AsEnumerable()
    };
  }

  private dynamic GetSessionScript(SessionScriptViewModel calc)
  {
    return new
    {
      expression = calc.Script.Expression
    };
  }

  private dynamic GetSessionDaxMeasure(SessionDaxMeasureViewModel calc)
  {
    // Table options come from the engine's table list; each dictionary must contain the
    // XL3_TABLE_NAME and XL3_TABLE_CAPTION keys, and the projection is enumerated only when the
    // result is serialised.
    List<Dictionary<string, string>> list = dhl.DataEngine.GetTables(calc.Connection, false);
    return new
    {
      caption = calc.DaxMeasure.Caption,
      table = calc.DaxMeasure.Table,
      formula = calc.DaxMeasure.Formula,
      tables = list.Select(t => new {
        id = t["XL3_TABLE_NAME"],
        text = t["XL3_TABLE_CAPTION"]
      })
    };
  }

  /// <summary>
  /// Applies one edited calculation sent by the client; the JSON must carry an id plus a detail
  /// object named member, set, script or dax that matches the subtype. First throws when no
  /// calculation has that Guid.
  /// </summary>
  private string SetSessionCalculation(string json)
  {
    dynamic child = JsonConvert.DeserializeObject(json);
    Guid id = new Guid((string)child.id);
    var calc = ViewModel.SessionCalculations.First(c => c.Guid == id);
    if (calc is SessionMemberViewModel)
    {
      SetSessionMember((SessionMemberViewModel)calc, child);
    }
    else if (calc is SessionSetViewModel)
    {
      SetSessionSet((SessionSetViewModel)calc, child);
    }
    else if (calc is SessionScriptViewModel)
    {
      SetSessionScript((SessionScriptViewModel)calc, child);
    }
    else if (calc is SessionDaxMeasureViewModel)
    {
      SetSessionDaxMeasure((SessionDaxMeasureViewModel)calc, child);
    }

    return JsonConvert.SerializeObject("ok");
  }

  /// <summary>
  /// Writes the client's values straight onto the model object; fields cast to bool or int must be
  /// present in the JSON for the cast to succeed. Setup is called last, after all fields have been
  /// written.
  /// </summary>
  private void SetSessionMember(SessionMemberViewModel mem, dynamic def)
  {
    SessionMember member = mem.SessionMember;
    member.Caption = (string)def.caption;
    member.Expression = (string)def.member.expression;
    member.Visible = (bool)def.member.visible;
    member.FormatString = (string)def.member.formatString;
    // A missing hierarchy or parent object clears the unique name rather than keeping the old one.
    member.HierarchyUniqueName = def.member.hierarchy != null ? (string)def.member.hierarchy.uniqueName : null;
    member.ParentUniqueName = def.member.parent != null ? (string)def.member.parent.uniqueName : null;
    member.HierarchyProviderId = (string)def.member.hierarchyProviderId;
    member.SolveOrder = (int)def.member.solveOrder;
    mem.CubeScopeIsolation = (bool)def.member.scopeIsolation;
    member.AssociatedMeasureGroup = (string)def.member.associatedMeasureGroup;
    member.DisplayFolder = (string)def.member.displayFolder;
    mem.Setup();
  }

  private void SetSessionSet(SessionSetViewModel set, dynamic def)
  {
    SessionSet s = set.SessionSet;
    s.Caption = (string)def.caption;
    s.Expression = (string)def.set.expression;
    s.Visible = (bool)def.set.visible;
    s.Dynamic = (bool)def.set.dynamic;
    s.DisplayFolder = (string)def.set.displayFolder;
  }

  private void SetSessionScript(SessionScriptViewModel script, dynamic def)
  {
    SessionScript s = script.Script;
    s.Expression = (string)def.script.expression;
  }


  /// <summary>
  /// The client sends the formula under dax.expression, although GetSessionDaxMeasure sends it out
  /// as formula.
  /// </summary>
  private void SetSessionDaxMeasure(SessionDaxMeasureViewModel dax, dynamic def)
  {
    SessionDaxMeasure s = dax.DaxMeasure;
    s.Caption = (string)def.caption;
    s.Formula = (string)def.dax.expression;
    s.Table = (string)def.dax.table;
  }

  /// <summary>
  /// Returns one level of the metadata tree as JSON nodes; without a parent it returns the root
  /// children, and with one it returns that node's children. The isDaxCalc key must be present and
  /// hold "true" or "false", or bool.Parse throws.
  /// </summary>
  private async Task<string> GetCubeTree(Dictionary<string, string> query)
  {
    List<dynamic> nodes = new List<dynamic>();
    IEnumerable<OlapNodeViewModel> children = null;
    
    var parent = query.ContainsKey("parent") ? query["parent"] : null;

    if (bool.Parse(query["isDaxCalc"]))
    {
      // DAX calculations browse tabular tables instead of the OLAP cube tree, and the predicate
      // accepts every node.
      nodes = TabularTreeVue.GetNodes(_selectedConnection, _tabularObjectPicker.Tables, parent, _ => true).ToList();
    }
    else
    {
      if (!string.IsNullOrEmpty(parent))
      {
        OlapNodeViewModel parentNode;

        // A parent id is tried first as a Guid and then as a unique name, so a node can be
        // addressed either way.
        if (Guid.TryParse(parent, out var parentGuid))
          parentNode = HierarchyVueController.FindParentOlapNode(i => i.Guid == parentGuid, _cubeTree.Children);
        else
          parentNode = HierarchyVueController.FindParentOlapNode(i => i.UniqueName == parent, _cubeTree.Children);

        if (parentNode != null)
        {
          // Children are loaded on demand before being read, and the node is marked expanded so
          // the saved state below includes it.
          await parentNode.LoadChildrenAsync();
          parentNode.IsExpanded = true;
          children = parentNode.Children.OfType<OlapNodeViewModel>();
        }

        // The expanded state is saved even when no parent node matched; in that case children
        // stays null and the reply is an empty array.
        _cubeTree.SaveCurrentExpandedState();
      }
      else
        children = _cubeTree.Children;

      if (children != null)
      {
        foreach (OlapNodeViewModel child in children)
        {
          nodes.Add(HierarchyVueController.CreateJsonNode(dhl.DataEngine, _selectedConnection, child, null));
        }
      }
    }
    
    return JsonConvert.SerializeObject(nodes);
  }

  /// <summary>
  /// False with no connection or with a Qlik connection, otherwise true only when MDX queries are
  /// usable.
  /// </summary>
  public bool CanAddNewMember
  {
    get
    {
      if (_selectedConnection == null)
      {
        return false;
      }

      if (_selectedConnection.Type.IsQlik())
      {
        return false;
      }

      return _queryTypes.HasFlag(QueryTypes.Mdx);
    }
  }

  /// <summary>
  /// Text-query databases never get the wizard; otherwise it follows CanAddNewMember.
  /// </summary>
  public bool CanUseWizard
  {
    get
    {
      if (DatabaseCapabilities.Enabled(dhl.DataEngine, _selectedConnection, DatabaseCapabilities.Capabilities.TextQueries))
      {
        return false;
      }

      return CanAddNewMember;
    }
  }

  public bool CanAddNewSet
  {
    get
    {
      // Sets need a connection, no text-query capability and set support from the hierarchy
      // controller, and then also every condition of CanAddNewMember.
      if (_selectedConnection == null ||
        DatabaseCapabilities.Enabled(dhl.DataEngine, _selectedConnection, DatabaseCapabilities.Capabilities.TextQueries) ||
        !_hierCtrl.SessionCalcsSupportSets(_selectedConnection))
      {
        return false;
      }

      return CanAddNewMember;
    }
  }

  public bool CanAddNewScript
  {
    get
    {
      // Scripts also require the CUSTOM_CALCULATION_SUPPORT provider property, and they inherit
      // every condition of CanAddNewSet, and through it of CanAddNewMember.
      if (_selectedConnection == null || !dhl.DataEngine.GetProviderSupportsProp(_selectedConnection, "CUSTOM_CALCULATION_SUPPORT"))
      {
        return false;
      }

      return CanAddNewSet;
    }
  }

  public bool CanAddNewDaxMeasure
  {
    get
    {
      if (_selectedConnection == null || DatabaseCapabilities.Enabled(dhl.DataEngine, _selectedConnection, DatabaseCapabilities.Capabilities.TextQueries))
      {
        return false;
      }

      // Qlik connections allow DAX-style measures without the query-type check, the reverse of
      // CanAddNewMember, which refuses Qlik.
      if(_selectedConnection.Type.IsQlik())
      {
        return true;
      }

      return _queryTypes.HasFlag(QueryTypes.Dax);
    }
  }

  /// <summary>
  /// All three capabilities are passed to Enabled as one combined flag value.
  /// </summary>
  public bool SettingsEnabled => DatabaseCapabilities.Enabled(dhl.DataEngine, _selectedConnection, (
    DatabaseCapabilities.Capabilities.TextQueries |
    DatabaseCapabilities.Capabilities.FormulaCalculations |
    DatabaseCapabilities.Capabilities.WithMembersSessionCalculations));

  public bool IsSql => _selectedConnection != null && _selectedConnection.Type == ConnectionType.SqlServer;

  private string AddNewCalc(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    // A parsed type outside these four cases adds nothing but still answers "ok".
    switch (Enum.ParseEnum<SessionCalculationType>(query["type"]))
    {
    case SessionCalculationType.Member:
      ViewModel.AddCalculatedMember(i);
      break;
    case SessionCalculationType.Set:
      ViewModel.AddNewSet(i);
      break;
    case SessionCalculationType.Script:
      ViewModel.AddNewScript(i);
      break;
    case SessionCalculationType.DaxMeasure:
      ViewModel.AddNewDaxMeasure(i);
      break;
    }

    return JsonConvert.SerializeObject("ok");
  }

  private string DeleteCalc(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    Guid guid = Guid.Parse(query["id"]);
    ViewModel.DeleteCalculation(i, guid);
    return JsonConvert.SerializeObject("ok");
  }

  private string ImportCalcs(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    ViewModel.ImportCalculations(i);
    return JsonConvert.SerializeObject("ok");
  }

  /// <summary>
  /// Takes a JSON array of objects with an id; ids that are not Guids or that match no calculation
  /// are skipped without error, so the export may receive an empty collection.
  /// </summary>
  private string ExportCalcs(string json)
  {
    dynamic child = JsonConvert.DeserializeObject(json);
    SessionCalculationCollection coll = new SessionCalculationCollection();
    foreach (var entry in child)
    {
      Guid guid;
      if (Guid.TryParse((string)entry.id, out guid))
      {
        var found = ViewModel.SessionCalculations.FirstOrDefault(c => c.Guid == guid)?.Calculation;
        if (found != null)
        {
          coll.Add(found);
        }
      }
    }

    ViewModel.ExportCalculations(coll);
    return JsonConvert.SerializeObject("ok");
  }

  private string EditSettings(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    ViewModel.EditSettings(i);
    return JsonConvert.SerializeObject("ok");
  }

  /// <summary>
  /// Opens the modal measures wizard for connection connId, seeded with the cube's measures
  /// hierarchy name. The form is disposed by the using block once its values are read.
  /// </summary>
  private string ShowWizard(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    Connection connection = ViewModel.Connections[i];

    var workbookSet = ServiceProvider.Current.GetInstance<WorkbookSet>();

    using (MeasuresCalcForm f = new MeasuresCalcForm(dhl.DataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"), connection, workbookSet))
    {
      string hierarchy = null;
      string calc = null;
      string caption = null;
      string formatString = null;
      // Every output stays null unless the dialog returns OK.
      if (f.ShowDialog() == DialogResult.OK)
      {
        hierarchy = f.Hierarchy;
        calc = f.Mdx;
        caption = f.Caption;
        formatString = f.FormatString;
      }

      // Only a formula judged non-empty by IsNullOrEmpty adds a calculated member; otherwise
      // SetCalculations runs.
      if (!calc.IsNullOrEmpty())
      {
        ViewModel.AddCalculatedMember(i, hierarchy, calc, caption, formatString);
      }
      else
      {
        ViewModel.SetCalculations();
      }
    }

    return JsonConvert.SerializeObject("ok");
  }

  /// <summary>
  /// The from and to positions are passed through unchecked, and ViewModel.MoveCalculation applies
  /// them within connection connId.
  /// </summary>
  private string MoveCalculations(Dictionary<string, string> query)
  {
    var from = int.Parse(query["from"]);
    var to = int.Parse(query["to"]);
    int i = int.Parse(query["connId"]);
    ViewModel.MoveCalculation(i, from, to);
    return JsonConvert.SerializeObject("ok");
  }

  /// <summary>
  /// Opens a member search dialog on the hierarchy behind uniqueName and returns the chosen MDX, or
  /// an empty string when nothing is chosen.
  /// </summary>
  private string SearchHierarchy(Dictionary<string, string> query)
  {
    var input = query["uniqueName"];
    int i = int.Parse(query["connId"]);
    string parent;
    // The input is first treated as a member and its hierarchy is looked up; if that lookup throws
    // anything, the input itself is used as the hierarchy name.
    try
    {
      parent = dhl.DataEngine.GetMemberProp(ViewModel.Connections[i], input, "HIERARCHY_UNIQUE_NAME");
    }
    catch
    {
      parent = input;
    }
    var dim = dhl.DataEngine.InitDimension(ViewModel.Connections[i], parent);
    List<string> selections = null;
    string mdx = "";
    // The "is true" test matches only a true result from ShowDialog, and selections is read only
    // in that case, once the result callback has run.
    if (FormExtensions.ShowDialog<IMemberSearch>(f =>
    {
      f.SingleMembersOnly = false;
      f.SetContext(ViewModel.Connections[i], dim, null, null);
    }, f =>
    {
      selections = f.SelectedMembers;
    }) is true && selections.Count > 0)
      mdx = selections.Count == 1 ? selections[0] : selections.Join(", ", "{", "}");
    return JsonConvert.SerializeObject(mdx);
  }

  private string ShowCaptions(Dictionary<string, string> query)
  {
    int i = int.Parse(query["connId"]);
    Connection connection = ViewModel.Connections[i];
    string mdx = query["mdx"];
    return JsonConvert.SerializeObject(ShowMdxWithCaptions(connection, mdx));
  }

  /// <summary>
  /// Rewrites each bracketed MDX name in the text into a bracketed caption. On any exception it
  /// shows a message box and returns an empty string, not the original text.
  /// </summary>
  protected string ShowMdxWithCaptions(Connection conn, string mdx)
  {
    string inputText = "";

    try
    {
      // The pattern takes a bracketed part followed by any number of further bracketed parts
      // joined by ".", ".&" or "&", so "[Product].[Category].&[4]" is looked up as one name
      // instead of three.
      inputText = System.Text.RegularExpressions.Regex.Replace(mdx, "\\[[^\\]]*\\]((\\.|\\.&|&)\\[[^\\]]*\\])*",
        match => { return ReplaceMdxUniqueName(match, conn); });
    }
    catch (Exception exception)
    {
      MessageBox.Show(exception);
    }

    return inputText;
  }

  /// <summary>
  /// Tries a member caption and then a level caption for the matched name. Both lookups always run,
  /// so a successful level lookup overwrites a member caption, and a failed one leaves it in place.
  /// </summary>
  private string ReplaceMdxUniqueName(System.Text.RegularExpressions.Match match,
    Connection conn)
  {
    String caption = null;

    try
    {
      // Only MetadataException is caught here; any other exception reaches the catch in
      // ShowMdxWithCaptions and blanks the whole result.
      caption = dhl.DataEngine.GetMemberProp(conn, match.Value, "MEMBER_CAPTION");
    }
    catch (MetadataException e)
    {
      // ...so fallthrough and try the next one
    }

    try
    {
      caption = dhl.DataEngine.GetLevelProp(conn, match.Value, "LEVEL_CAPTION");
    }
    catch (MetadataException e)
    {
      // ...so fallthrough and try the next one
    }

    // A found caption is wrapped in brackets so the rewritten text keeps the bracketed form of the
    // name it replaces.
    if (caption != null)
    {
      return "[" + caption + "]";
    }

    // Neither worked so we'll just return the input
    return match.Value;
  }
}
