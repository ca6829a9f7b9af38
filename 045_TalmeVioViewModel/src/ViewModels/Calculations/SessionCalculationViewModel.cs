/*
 * View models for editing four kinds of session calculation: calculated members, sets, scripts and
 * DAX measures. The abstract base stores the calculation as the editing object, gives each view
 * model instance a new Guid and reads the measures hierarchy name from the cube once at
 * construction. The subclasses add lookups against the same connection, such as resolving a
 * member's hierarchy and parent, building measure group and display folder trees, or picking a
 * default table for a DAX measure.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;

using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Resources;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.ViewModel.ViewModels.Calculations {

  public abstract class SessionCalculationViewModel : SerialisableObjectViewModelBase {

    public SessionCalculationViewModel(Connection conn, ISessionCalculation calc) {
      this.EditingObject = calc;
      // A fresh Guid is generated for every view model instance, so two view models over the same
      // calculation get different ids.
      this.Guid = System.Guid.NewGuid();
      this.Connection = conn;

      // Read once here; IsMeasureHierarchy in SessionMemberViewModel compares the resolved
      // hierarchy against this name.
      this._measureHierarchy = DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
    }

    public Connection Connection { get; private set; }

    public ISessionCalculation Calculation { 
      get { return this.EditingObject as ISessionCalculation; } 
    }

    public Guid Guid { get; private set; }

    public SessionCalculationType Type { get { return Calculation.Type; } }

    public string Caption { get { return GetCaptionForCalculation(Calculation); } }
    internal static string GetCaptionForCalculation(ISessionCalculation calculation) {
      // Each Type value maps to the concrete class it is cast to, so a calculation whose Type does
      // not match its class throws InvalidCastException, and an unknown Type value throws
      // InvalidEnumArgumentException.
      switch (calculation.Type) {
        case SessionCalculationType.Member: return ((SessionMember)calculation).Caption;
        case SessionCalculationType.Set: return ((SessionSet)calculation).Caption;
        case SessionCalculationType.Script: return GetCaptionForScript((SessionScript)calculation);
        case SessionCalculationType.DaxMeasure: return ((SessionDaxMeasure)calculation).Caption;
        default: throw new InvalidEnumArgumentException("calculation.Type", (int)calculation.Type, typeof(SessionCalculationType));
      }
    }
    internal static string GetCaptionForScript(SessionScript script) {
      if (!string.IsNullOrEmpty(script.Expression)) {
        // The caption is the first non-empty line of the script: an expression that starts with a
        // blank line followed by "SCOPE(x);" gives "SCOPE(x);", and a null or empty expression
        // gives an empty caption.
        string[] lines = script.Expression.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length > 0) {
          return lines[0];
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// True only for BigQuery connections; a null connection makes the comparison false.
    /// </summary>
    public bool IsSql { get { return Connection?.Type == ConnectionType.BigQuery; } }

    protected string _measureHierarchy;
  }


  public class SessionMemberViewModel : SessionCalculationViewModel {

    public SessionMemberViewModel(Connection connection, SessionMember sessionMember)
      : base(connection, sessionMember) {
      this.Setup();
    }

    public SessionMember SessionMember { get { return Calculation as SessionMember; } }

    public void Setup() {
      // Both are cleared first, so a repeated Setup call or a lookup that throws leaves null
      // rather than a stale value; lookup failures are only logged.
      this.Hierarchy = null;
      this.Parent = null;

      if (!String.IsNullOrEmpty(this.SessionMember.HierarchyUniqueName)) {
        try {
          this.Hierarchy = this.DataEngine.InitDimension(this.Connection, this.SessionMember.HierarchyUniqueName);
        } catch (Exception ex) {
          Logger.Error(ex, "Error in Setup");
        }
      }

      if (!String.IsNullOrEmpty(this.SessionMember.ParentUniqueName)) {
        try {
          this.Parent = this.DataEngine.InitMember(this.Connection, this.SessionMember.ParentUniqueName);
        } catch (Exception ex) {
          Logger.Error(ex, "Error in Setup");
        }
      }

      // This must run after Hierarchy is resolved, because CanDefineMeasureGroup depends on
      // IsMeasureHierarchy; when it is false both trees are null, so MeasureGroups and
      // DisplayFolders can return null.
      if (this.CanDefineMeasureGroup) {
        this._measureGroups = new View.MeasureGroupTree(TextResources.LangID);
        this._measureGroups.SetOlapContext(this.DataEngine, this.Connection, false);
        this._measureGroups.UpdateTreeView();

        this._displayFolders = new View.DisplayFolderTree(TextResources.LangID);
        this._displayFolders.SetOlapContext(this.DataEngine, this.Connection);
        this._displayFolders.UpdateTreeView();
      } else {
        this._measureGroups = null;
        this._displayFolders = null;
      }
    }


    public Dimension Hierarchy { get; private set; }
    public Member Parent { get; private set; }

    public bool CubeScopeIsolation {
      get { return this.SessionMember.ScopeIsolation == "CUBE"; }
      // Only the exact value "CUBE" reads as true; setting false stores null and replaces any
      // other value that was there.
      set { this.SessionMember.ScopeIsolation = value ? "CUBE" : null; }
    }

    public bool IsMeasureHierarchy {
      get { return this.Hierarchy != null && this.Hierarchy.UniqueName == this._measureHierarchy; }
    }

    public bool CanDefineMeasureGroup {
      get {
        return this.IsMeasureHierarchy
            && DatabaseCapabilities.Enabled(this.DataEngine, this.Connection, DatabaseCapabilities.Capabilities.WithMemberMeasureGroupAndDisplayFolder);
      }
    }

    public View.MeasureGroupTree MeasureGroups { get { return this._measureGroups; } }
    public View.DisplayFolderTree DisplayFolders { get { return this._displayFolders; } }

    private View.MeasureGroupTree _measureGroups;
    private View.DisplayFolderTree _displayFolders;
  }

  public class SessionScriptViewModel : SessionCalculationViewModel {
    public SessionScriptViewModel(Connection connection, SessionScript script)
        : base(connection, script) {
    }

    public SessionScript Script { get { return this.Calculation as SessionScript; } }
  }

  public class SessionSetViewModel : SessionCalculationViewModel {

    public SessionSetViewModel(Connection connection, SessionSet set)
        : base(connection, set) {
      // Unlike member view models, sets always build the display folder tree.
      this._displayFolders = new View.DisplayFolderTree(TextResources.LangID);
      this._displayFolders.SetOlapContext(this.DataEngine, connection);
      this._displayFolders.UpdateTreeView();
    }

    public SessionSet SessionSet { get { return this.Calculation as SessionSet; } }
    public View.DisplayFolderTree DisplayFolders { get { return this._displayFolders; } }

    private View.DisplayFolderTree _displayFolders;
  }

  public class SessionDaxMeasureViewModel : SessionCalculationViewModel {
    public SessionDaxMeasureViewModel(Connection connection, SessionDaxMeasure daxMeasure)
        : base(connection, daxMeasure) {

      // When the measure has no table yet, it defaults to the table whose caption sorts first, and
      // with no tables it stays null; for example, tables captioned Sales and Budget give the name
      // of the Budget table.
      if (this.DaxMeasure.Table == null && connection != null) {
        Dictionary<string, string> table = base.DataEngine.GetTables(connection, false).OrderBy(t => t["XL3_TABLE_CAPTION"]).FirstOrDefault();
        if (table != null) {
          this.DaxMeasure.Table = table["XL3_TABLE_NAME"];
        }
      }
    }

    public SessionDaxMeasure DaxMeasure { get { return this.Calculation as SessionDaxMeasure; } }
  }

}
