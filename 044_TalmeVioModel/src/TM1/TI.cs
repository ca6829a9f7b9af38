/*
 * Describes a TI process run by an action button: server and process names, message texts and
 * flags, and parameters given either as a literal table or as tab-separated name and value
 * strings. ReadXml restores the stored strings and then builds Parameters from them; Parameters
 * itself is never written. UpdateFromCells then resolves values starting with "=" against a
 * worksheet, replacing ServerName and ProcessName or filling parameter values. It must therefore
 * run after ReadXml and before the resolved names are used. Parameter separates literal values
 * from formulas when it is constructed.
 */
namespace TalmeVio.Model.TM1
{
  using TalmeVio.Xml.Serialization;

  using System;
  using System.Collections.Generic;
  using System.Linq;

  public class TI : SerialisableObject
  {
    public Boolean ShowConfirmMessage
    { get; set; }

    public Boolean ShowSuccessMessage
    { get; set; }

    public Boolean ShowFailureMessage
    { get; set; }

    public String ConfirmMessage
    { get; set; }

    public String SuccessMessage
    { get; set; }

    public String FailureMessage
    { get; set; }

    public string ProcessName
    { get; set; }

    public string ProcessNameFormula
    { get; set; }

    public string ProcessParamFormula
    { get; set; }

    public Int16 ProcessRecalc { get; set; }
    /// <summary>
    /// Same cast as ActionButton.PreRecalcMode, with no range check on the stored number.
    /// </summary>
    public ActionButton.RecalcModes ProcessRecalcMode { get { return (ActionButton.RecalcModes)ProcessRecalc; } }

    public string ParameterName
    { get; set; }

    public string ParameterPrompt
    { get; set; }

    public string ParameterType
    { get; set; }

    public string ParameterValue
    { get; set; }

    /// <summary>
    /// Rows are read by UpdateParameters, which takes the name from column 0 and the value from
    /// column 3.
    /// </summary>
    public string[][] ParameterLiterals
    { get; set; }

    public string ServerName
    { get; set; }

    public Boolean UseFormula
    { get; set; }

    public Boolean UseReferenceForServerName
    { get; set; }

    internal void UpdateFromCells(Worksheet sheet)
    {
      // The text after "=" is evaluated on the sheet, and a non-string result leaves the formula
      // in place. On success the formula text is overwritten, so later calls keep the first
      // resolved name.
      if (UseReferenceForServerName && ServerName != null && ServerName.StartsWith("=", StringComparison.InvariantCulture))
      {
        if (sheet.EvaluateValue(RemoveEquals(ServerName)) is string server)
        {
          ServerName = server;
        }
      }
      // UseFormula chooses between taking the process name and parameters from the sheet and
      // resolving formulas inside the existing Parameters.
      if (UseFormula)
      {
        if (ProcessNameFormula != null && ProcessNameFormula.StartsWith("=", StringComparison.InvariantCulture))
        {
          if (sheet.EvaluateValue(RemoveEquals(ProcessNameFormula)) is string val)
          {
            ProcessName = val;
          }
        }
        if (ProcessParamFormula != null && ProcessParamFormula.StartsWith("=", StringComparison.InvariantCulture))
        {
          if (sheet.EvaluateRange(RemoveEquals(ProcessParamFormula)) is Range range)
          {
            // Replaces any parameters built from XML with one unnamed parameter per cell of the
            // range. A result that is not a Range leaves Parameters untouched.
            Parameters = new List<Parameter>();
            foreach (Range cell in range)
            {
              Parameters.Add(new Parameter(null, cell.Value));
            }
          }
        }
      }
      else
      {
        // Parameters is null until ReadXml has run; in that case there is nothing to resolve.
        foreach (var p in Parameters ?? Enumerable.Empty<Parameter>())
        {
          if (p.Formula != null)
          {
            // The { } pattern skips null results, leaving Value unchanged. Formula stays set, so
            // every call evaluates it again.
            if (sheet.EvaluateValue(RemoveEquals(p.Formula)) is { } val)
            {
              p.Value = val;
            }
          }
        }
      }
    }

    /// <summary>
    /// Drops the first character. Callers pass only strings starting with "=", so "=A1" becomes
    /// "A1".
    /// </summary>
    private static string RemoveEquals(string str)
    {
      return str.Substring(1);
    }

    #region XML Serlialisation
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("TI");
      writer.WriteElementString("ShowConfirmMessage", BoolToString(this.ShowConfirmMessage));
      writer.WriteElementString("ShowSuccessMessage", BoolToString(this.ShowSuccessMessage));
      writer.WriteElementString("ShowFailureMessage", BoolToString(this.ShowFailureMessage));
      writer.WriteElementString("ConfirmMessage", this.ConfirmMessage);
      writer.WriteElementString("SuccessMessage", this.SuccessMessage);
      writer.WriteElementString("FailureMessage", this.FailureMessage);
      writer.WriteElementString("ProcessName", this.ProcessName);
      writer.WriteElementString("ProcessNameFormula", this.ProcessNameFormula);
      writer.WriteElementString("ProcessParamFormula", this.ProcessParamFormula);
      writer.WriteElementString("ProcessRecalc", this.ProcessRecalc.ToString(System.Globalization.CultureInfo.InvariantCulture));
      writer.WriteElementString("ServerName", this.ServerName);
      writer.WriteElementString("UseReferenceForServerName", BoolToString(this.UseReferenceForServerName));
      writer.WriteElementString("UseFormula", BoolToString(this.UseFormula));
      writer.WriteElementString("ParameterName", this.ParameterName);
      writer.WriteElementString("ParameterPrompt", this.ParameterPrompt);
      writer.WriteElementString("ParameterType", this.ParameterType);
      writer.WriteElementString("ParameterValue", this.ParameterValue);
      // Parameters is not written; ReadXml rebuilds it from these strings and literals.
      ActionButton.WriteXml(writer, "ParameterLiterals", ParameterLiterals);

      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "TI")
      {
        throw new System.Exception("Unexpected Node");
      }
      // A self-closing TI returns before UpdateParameters, so Parameters stays null.
      if (reader.IsEmptyElement) { reader.Read(); return; }

      reader.Read();//start of some node

      while (true)
      {
        switch (reader.LocalName)
        {
          case "ShowConfirmMessage":
            ShowConfirmMessage = IsTrue(reader.ReadElementContentAsString());
            break;
          case "ShowSuccessMessage":
            ShowSuccessMessage = IsTrue(reader.ReadElementContentAsString());
            break;
          case "ShowFailureMessage":
            ShowFailureMessage = IsTrue(reader.ReadElementContentAsString());
            break;
          case "ConfirmMessage":
            ConfirmMessage = reader.ReadElementContentAsString();
            break;
          case "SuccessMessage":
            SuccessMessage = reader.ReadElementContentAsString();
            break;
          case "FailureMessage":
            FailureMessage = reader.ReadElementContentAsString();
            break;
          case "ParameterName":
            ParameterName = reader.ReadElementContentAsString();
            break;
          case "ParameterPrompt":
            ParameterPrompt = reader.ReadElementContentAsString();
            break;
          case "ParameterType":
            ParameterType = reader.ReadElementContentAsString();
            break;
          case "ParameterValue":
            ParameterValue = reader.ReadElementContentAsString();
            break;
          case "ProcessName":
            ProcessName = reader.ReadElementContentAsString();
            break;
          case "ProcessNameFormula":
            ProcessNameFormula = reader.ReadElementContentAsString();
            break;
          case "ProcessParamFormula":
            ProcessParamFormula = reader.ReadElementContentAsString();
            break;
          case "ProcessRecalc":
            ProcessRecalc = Int16.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
            break;
          case "ServerName":
            ServerName = reader.ReadElementContentAsString();
            break;
          case "UseFormula":
            UseFormula = IsTrue(reader.ReadElementContentAsString());
            break;
          case "UseReferenceForServerName":
            UseReferenceForServerName = IsTrue(reader.ReadElementContentAsString());
            break;
          case "ParameterLiterals":
            ParameterLiterals = ActionButton.ReadXml(reader, "ParameterLiterals");
            break;
          case "TI":
            reader.Read(); // Advance to _after_ the end element.
            // Runs only after all children are read, because ParameterLiterals, ParameterName and
            // ParameterValue can appear in any order.
            UpdateParameters();
            return;
          default:
            reader.Skip();
            break;
        }
      }
    }
    #endregion

    public List<Parameter> Parameters { get; private set; }

    /// <summary>
    /// ParameterLiterals take priority even if the name and value strings are also set, and each
    /// row needs at least four entries. In the tab-separated case, names and values pair by
    /// position and the longer list's extras are dropped. For example, "a\tb\tc" with "1\t=B2"
    /// gives a with value 1 and b with formula =B2.
    /// </summary>
    private void UpdateParameters()
    {
      Parameters = new List<Parameter>();
      if (ParameterLiterals != null)
      {
        foreach (string[] arr in this.ParameterLiterals)
        {
          Parameters.Add(new Parameter(arr[0], arr[3]));
        }
      }
      else if (!StringExtensions.IsNullOrEmpty(ParameterName) && !StringExtensions.IsNullOrEmpty(ParameterValue))
      {
        string[] names = ParameterName.Split('\t');
        string[] values = ParameterValue.Split('\t');
        for (int i = 0; i < names.Length && i < values.Length; i++)
        {
          Parameters.Add(new Parameter(names[i], values[i]));
        }
      }
    }

    public class Parameter
    {
      internal Parameter(string name, string value)
      {
        this.Name = name;
        // A value beginning with "=" is kept as Formula with Value left null, for UpdateFromCells
        // to resolve later; anything else is stored as Value.
        if (!StringExtensions.IsNullOrEmpty(value) && value[0] == '=')
          Formula = value;
        else
          Value = value;
      }

      /// <summary>
      /// Stores the value as given, without the formula check.
      /// </summary>
      internal Parameter(string name, object value)
      {
        this.Name = name;
        Value = value;
      }

      public string Name { get; private set; }
      public string Formula { get; private set; }
      /// <summary>
      /// The internal setter lets UpdateFromCells write the resolved result.
      /// </summary>
      public object Value { get; internal set; }
    }
  }
}
