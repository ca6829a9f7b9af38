/*
 * Persists a workbook as a "book" XML element and keeps queries pointed at the workbook's own
 * connection objects. ReadXml reads the book attributes, then dispatches each child element by
 * local name to the matching collection or helper until it meets the closing book tag, and finally
 * runs PostReadXml for conversions and cleanup. WriteXml stamps the saving version and writes the
 * same names in a fixed order, with connections ahead of the cube aliases that refer to them by
 * id. Extensions are keyed by Guid, and cube aliases and breakout definitions by connection id.
 * Workbooks compare equal by Name, and IWorkbook events route to private delegates.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Model.ExternalSource;
using TalmeVio.Model.FlexReporting;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.SqlArea;
using TalmeVio.Reflection;
using TalmeVio.Security.Cryptography;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Data.Alias;
using TalmeVio.Data.OfflineCubeExport;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.Data.TabularDefinition;

#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS1591 // Leaving undocumented

namespace TalmeVio.Model
{
  public abstract partial class Workbook : SerialisableObject, IDisposable, IWorkbook
  {
    // Update connection sessionids for connections when the underlying sessionid has changed
    private void UpdateConnectionSessionIDs()
    {
      // Every workbook-level connection takes on the workbook's current SessionID.
      foreach (Connection connection in Connections)
      {
        connection.SessionID = this.SessionID;
      }

      foreach (Report report in ReportObjects)
      {      
        // Reports whose connection type has a separate connection per object keep their own
        // connection object, because GetUpdatedConnection never swaps it for the workbook's copy.
        // The loop above does not reach those objects, so they are updated here.
        if (report.Connection.Type.HasSeparateConnectionPerObject())
        {          
          report.Connection.SessionID = this.SessionID;
        }
      }
    }

    /// <summary>
    /// Update the given query to have the same connection objects as this workbook class connection objects (so changes to provider specific parameters show up)
    /// </summary>
    public void UpdateConnection(ITableQuery query)
    {
      // Passes rebuild as false, so only the connection references are swapped and nothing is
      // rebuilt.
      this.UpdateConnection(query, false);
    }
    
    /// <summary>
    /// Update the given query to have the same connection objects as this workbook class connection objects (so changes to provider specific parameters show up)
    /// </summary>
    public void UpdateConnection(ITableQuery query, bool rebuild)
    {
      // Report and TabularReport are tested before the generic fallback. A JoinedQuery recurses
      // into each inner query, so joins nested inside joins are handled at any depth.
      if (query is Report report)
      {
        this.UpdateReportConnection(report, rebuild);
      }
      else if (query is TabularReport tabularReport)
      {
        this.UpdateTabularReportConnection(tabularReport, rebuild);
      }
      else if (query is JoinedQuery joinedQuery)
      {
        // Each part gets the same rebuild flag, so a joined query is rebuilt part by part rather
        // than as one whole.
        foreach (var queryWithJoin in joinedQuery.Queries)
        {
          this.UpdateConnection(queryWithJoin.Query, rebuild);
        }
      }
      else // ITableQuery
      {        
        // The fallback updates both the OLAP and the relational connection, each only when it is
        // set.
        this.UpdateITableQueryConnection(query, rebuild);
      }
    }

    private void UpdateReportConnection(Report report, bool rebuild)
    {
      // report.Connection must be non-null here, because GetUpdatedConnection reads its Type.
      report.Connection = this.GetUpdatedConnection(report.Connection);

      // With rebuild set, the report is rebuilt synchronously through DataEngine. If that fails,
      // the report keeps the new connection but its old layout, and the caller sees no exception.
      if (rebuild)
      {
        // Don't queue build, execute now since consumer needs result
        try
        {
          this.DataEngine.RebuildReport(report);
        }
        catch
        {
          // Ignore - leave layout intact even though it now might be wrong
        }
      }
    }

    /// <summary>
    /// Same flow as UpdateReportConnection, applied to a tabular report.
    /// </summary>
    private void UpdateTabularReportConnection(TabularReport report, bool rebuild)
    {
      report.Connection = this.GetUpdatedConnection(report.Connection);

      if (rebuild)
      {
        // Don't queue build, execute now since consumer needs result
        try
        {
          this.DataEngine.RebuildReport(report);
        }
        catch
        {
          // Ignore - leave layout intact even though it now might be wrong
        }
      }
    }

    /// <summary>
    /// The parameter can be any ITableQuery, despite its name. Either connection may be null and is
    /// then left untouched.
    /// </summary>
    private void UpdateITableQueryConnection(ITableQuery report, bool rebuild)
    {
      if (report.Connection != null)
      {
        report.Connection = this.GetUpdatedConnection(report.Connection);
      }

      if (report.RelationalConnection != null)
      {
        report.RelationalConnection = this.GetUpdatedConnection(report.RelationalConnection);
      }

      if (rebuild)
      {
        // Exceptions from RebuildQuery are not caught here, so they reach the caller of
        // UpdateConnection.
        this.DataEngine.RebuildQuery(report);
      }
    }

    /// <summary>
    /// Looks up the canonical instance by Id and falls back to the argument when nothing matches,
    /// so a non-null input never yields null. For example, a query holding its own copy of
    /// connection Id 3 gets back the Connections entry with Id 3, and provider parameter edits made
    /// on the workbook's copy then apply to that query.
    /// </summary>
    private Connection GetUpdatedConnection(Connection connection)
    {
      // Special OLAP connections with separate sessions just return original one        
      if (connection.Type.HasSeparateConnectionPerObject())
      {
        return connection;
      }
      else
      {
        // Return canonical copy of connection with same id
        return this.Connections.FirstOrDefault(conn => conn.Id == connection.Id) ?? connection;
      }
    }

    /// <summary>
    /// Relational connections have no per-object exemption, so the canonical copy is always used
    /// when one with the same Id exists.
    /// </summary>
    private RelationalConnection GetUpdatedConnection(RelationalConnection connection)
    {
      // Return canonical copy of connection with same id
      return this.RelationalConnections.FirstOrDefault(conn => conn.Id == connection.Id) ?? connection;
    }

    /// <summary>
    /// Asks DataEngine to reset the resolver of each OLAP and each relational connection in the
    /// workbook. Connections held privately by per-object reports are not in these collections.
    /// </summary>
    public void ResetConnections()
    {
      foreach (Connection connection in this.Connections)
      {
        this.DataEngine.ResetResolver(connection);
      }

      foreach (RelationalConnection connection in this.RelationalConnections)
      {
        this.DataEngine.ResetResolver(connection);
      }
    }

    /// <summary>
    /// Drops invalid ranges and duplicate addresses, keeping first-seen order. Two valid ranges
    /// with address X plus one valid range with address Y give "X,Y".
    /// </summary>
    protected string GetDrivingRangesAsString(List<Range> ranges)
    {    
      return ranges.Where(r => r.IsValid).Select(r=> r.AddressForFormula).Distinct().Join(",");
    }
	
    /// <summary>
    /// Read the workbook from the given XmlReader
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
      // The reader must be positioned on the book start element.
      if (reader.LocalName != "book")
      {
        throw new Exception("Unexpected Node");
      }

      // An empty book element is consumed and the method returns before PostReadXml, so none of
      // the post-load steps run.
      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      // Held in a nullable local and assigned only when the closing book tag is reached. A missing
      // attribute ends up as false.
      bool? dimensionSlicersOutputTyped = null;
      // Unknown attribute names go to ReadCustomAttribute, which is empty by default, so derived
      // classes can read back whatever WriteCustomAttributes wrote.
      while (reader.MoveToNextAttribute())
      {
        switch (reader.Name)
        {
          case "createdby":
            // new Version throws on a malformed string, which aborts the whole read.
            this.VersionCreatedBy = new Version(reader.Value);
            break;
          case "savedby":
            this.VersionSavedBy = new Version(reader.Value);
            break;
          case "publishedby":
            this.VersionPublishedBy = new Version(reader.Value);
            break;
          case "designmode":
            this.DesignMode = SerialisableObject.IsTrue(reader.Value);
            break;
          case "allowformattooverride":
            this.AllowFormatToOverride = SerialisableObject.IsTrue(reader.Value);
            break;
          case "publishedpath":
            this.PublishedPath = reader.Value;
            break;
          case "commentswebserver":
            this.CommentsWebServer = reader.Value;
            break;
          case "dimensionslicersoutputtyped":
            dimensionSlicersOutputTyped = SerialisableObject.IsTrue(reader.Value);
            break;
          case "removeinvalidreportobjectsonopen":
            this.RemoveInvalidReportObjectsOnOpen = SerialisableObject.IsTrue(reader.Value);
            break;
          case "clearalldatavaluesonsave":
            this.ClearAllDataValuesOnSave = SerialisableObject.IsTrue(reader.Value);
            break;
          default:
            this.ReadCustomAttribute(reader);
            break;
        }
      }

      // Moves from the attributes to the first child node of book.
      reader.Read();

      // Each case must consume or move past its node, otherwise the loop sees the same node again.
      // The only exit is the closing book tag.
      while (true)
      {
        switch (reader.LocalName)
        {
          // The book start tag was consumed earlier, so this case is hit at its end tag.
          case "book":
            reader.Read();
            // "is true" maps both null and false to false.
            this.DimensionSlicersOutputTyped = dimensionSlicersOutputTyped is true;
            this.PostReadXml();
            // STOP!
            return;

          case "connections":
            this.Connections.ReadXml(reader);
            break;

          case "sqlconnections":
            this.RelationalConnections.ReadXml(reader);
            break;

          case "databases":
            this.Databases.ReadXml(reader);
            break;

          case "pivotdatabases":
            this.PivotDatabases.ReadXml(reader);
            break;

          case "offlinecubes":
            this.OfflineCubes.ReadXml(reader);
            break;

          case "parameters":
            this.Parameters.ReadXml(reader);
            break;

          case "sheets":
            this.Worksheets.ReadXml(reader);
            break;

          case "incellcharts":
            // In-cell charts are discarded on read; the whole element is skipped.
            reader.Skip();
            break;

          case "workbookcalculationdefinitions":
            // Replaces SessionCalculations with the collection loaded by DataEngine rather than
            // filling the existing one.
            this.SessionCalculations = DataEngine.LoadSessionCalculations(reader);
            break;

          case "ignoremutlimembersactions":
            // The element name must stay spelled exactly as WriteXml writes it.
            this.IgnoreMultiMembersForAvailableActions = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "gridovertypingcreatesalias":
            this.GridOvertypingCreatesAlias = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "fastpdf":
            this.FastPdf = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "defaultdrillthroughtype":
            // The stored integer is cast straight to the enum without a range check.
            this.DefaultDrillthroughType = (DrillThroughTypes)reader.ReadElementContentAsInt();
            break;

          case "useembeddedstyles":
            this.UseEmbeddedStyles = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "iscomplexsendto":
            this.IsComplexSendTo = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "ismultisheettemplate":
            this.IsMultisheetTemplate = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "commentskey":
            this.CommentsKey = reader.ReadElementContentAsString();
            break;

          case "usecommentskey":
            this.UseCommentsKey = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "rangeselcheckformula":
            this.RangeSelectionsCheckFormulae = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "sheetpassword":
            string encrypted = reader.ReadElementContentAsString();
            // An empty element sets the password to null, and WriteXml then omits the element on
            // the next save.
            if (!string.IsNullOrEmpty(encrypted))
            {
              this.SheetPassword = StringCipher.Decrypt_PasswordEncoder(encrypted, "");
            }
            else
            {
              this.SheetPassword = null;
            }
            break;

          case "flexpaths":
            this.FlexPaths.ReadXml(reader);
            break;

          case "externalsources":
            this.ExternalSources.ReadXml(reader);
            break;

          case "sqlareas":
            this.SQLAreas.ReadXml(reader);
            break;

          case "workbookdimensionslicers":
            this.DimensionSlicers.ReadXml(reader);
            // Making every slicer visible after loading means a hidden state saved in the file
            // does not carry over.
            foreach (WorkbookDimensionSlicer slicer in this.DimensionSlicers)
            {
              // #3390 - Show any slicers that were hidden in previous versions
              slicer.Slicer.Visible = true;
            }
            break;

          case "dependencies":
            this.DependencyTree.ReadXml(reader);
            break;

          case "formulaoptions":
            this.FormulaOptions.ReadXml(reader);
            break;

          case "publicationoptions":
            this.PublicationOptions.ReadXml(reader);
            break;

          case "dataentryoptions":
            this.DataEntryOptions.ReadXml(reader);
            break;

          case "reportlinks":
            this.ReportLinks.ReadXml(reader);
            break;

          case "maxgridrefreshdepth":
            // int.Parse uses the current culture, and non-numeric text throws.
            this.MaxGridRefreshDepth = int.Parse(reader.ReadElementContentAsString());
            break;

          case "formulabreakoutdefinitions":
            this.ReadFormulaBreakoutDefinitions(reader);
            break;

          case "permissions":
            this.Permissions.ReadXml(reader);
            break;

          case "writeback":
            this.WritebackOptions.ReadXml(reader);
            break;

          case "customproperties":
            this._customProperties.ReadXml(reader);
            break;

          case "extensions":
            this.ReadExtensions(reader);
            break;

          case "cubealiases":
            this.ReadCubeAliases(reader);
            break;

          case "publishdetails":
            this.PublicationDetails.ReadXml(reader);
            break;

          case "schedulingimagerange":
            // Unrecognised children inside the range element are passed to ReadUnknownElement.
            this.SchedulingImageRange = ReadRangeElementWithName(reader, "schedulingimagerange", (reader2) => this.ReadUnknownElement(reader2));
            break;

          case "schedulingrenderranges":
            this.SchedulingRenderRanges.ReadXml(reader);
            break;

          case "workbookaspects":
            this.WorkbookAspects.ReadXml(reader);
            break;

          case "allowuseraspects":
            this.AllowUserAspects = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
            break;

          case "analysissettingscollection":
            this.AnalysisSettingsCollection.ReadXml(reader);
            break;

          default:
            // Anything unmatched goes to ReadCustomElement, which keeps only the download filename
            // variable unless a derived class overrides it.
            this.ReadCustomElement(reader);
            break;
        }
      }
    }

    /// <summary>
    /// An extension's data loads only if an extension with the same Guid was registered through
    /// RegisterExtension before ReadXml. Unregistered or unknown elements are skipped whole.
    /// </summary>
    private void ReadExtensions(XmlReader reader)
    {
      if (reader.LocalName != "extensions")
      {
        throw new Exception("Unexpected Node");
      }

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      while (true)
      {
        switch (reader.LocalName)
        {
          case "extensions":
            reader.Read();
            return;

          case "extension":
            if (reader.IsEmptyElement)
            {
              // Skip moves past the empty element, and continue re-examines the next node.
              reader.Skip();
              continue;
            }
            // new Guid throws if the guid attribute is missing or malformed.
            Guid guid = new Guid(reader.GetAttribute("guid"));
            if (_extensions != null && _extensions.TryGetValue(guid, out var extension))
            {
              // Steps into the extension element, lets the extension read its content, then steps
              // past the node it stops on. This expects the extension's ReadXml to stop on its
              // closing tag.
              reader.Read();
              extension.ReadXml(reader);
              reader.Read();
            }
            else
            {
              reader.Skip();
            }
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }

    private void ReadCubeAliases(XmlReader reader)
    {
      if (reader.LocalName != "cubealiases")
      {
        throw new Exception("Unexpected Node");
      }

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();

      while (true)
      {
        switch (reader.LocalName)
        {
          case "cubealiases":
            reader.Read();
            return;

          case "cubealias":
            // The id is parsed with the invariant culture, matching how WriteCubeAliases writes
            // it.
            int connectionId = int.Parse(reader.GetAttribute("connid"), System.Globalization.CultureInfo.InvariantCulture);
            reader.Read();
            var aliases = new ConnectionAlias();
            aliases.ReadXml(reader);
            reader.Read();
            // Connections must already be loaded for this lookup to find the connection. WriteXml
            // writes connections before cubealiases for this reason.
            this.DataEngine.Aliases.RegisterAliases(this.Connections[connectionId], aliases);
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }

    private void ReadFormulaBreakoutDefinitions(XmlReader reader)
    {
      if (reader.LocalName != "formulabreakoutdefinitions")
      {
        throw new Exception("Unexpected Node");
      }

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }

      reader.Read();
      // connectionId of -1 and a null definition mark "nothing pending" between entries.
      int connectionId = -1;
      BreakoutDefinition breakoutDefinition = null;

      while (true)
      {
        switch (reader.LocalName)
        {
          case "formulabreakoutdefinitions":
            reader.Read();
            return;

          case "formulabreakoutdefinition":
            if (reader.IsStartElement())
            {
               // Convert.ToInt32 returns 0 for a null string, so a missing attribute yields id 0.
               connectionId = Convert.ToInt32(reader.GetAttribute("connectionid"));
            }
            else
            {              
              // A pair is stored only when the connection exists and a definition was read. The
              // pending state is then reset for the next entry.
              Connection connection = this.Connections[connectionId];
              if (connection != null && breakoutDefinition != null)
              {
                this.FormulaBreakoutDefinitions[connection] = breakoutDefinition;
              }
              connectionId = -1;
              breakoutDefinition = null;
            }
            break;

          case "quickbreakoutdef":
            breakoutDefinition = new BreakoutDefinition();
            breakoutDefinition.ReadXml(reader);
            break;

          default:
            reader.Skip();
            break;
        }
      }
    }

    /// <summary>
    /// Writes one element per dictionary entry, keyed by the connection's Id. On reading, an entry
    /// is kept only if a connection with that Id exists.
    /// </summary>
    private void WriteFormulaBreakoutDefinitions(XmlWriter writer)
    {
      writer.WriteStartElement("formulabreakoutdefinitions");

      foreach (KeyValuePair<Connection, BreakoutDefinition> formulaBreakoutDefinition in this.FormulaBreakoutDefinitions)
      {
        writer.WriteStartElement("formulabreakoutdefinition");
        writer.WriteAttributeString("connectionid", formulaBreakoutDefinition.Key.Id.ToString());
        formulaBreakoutDefinition.Value.WriteXml(writer);
        writer.WriteEndElement();
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Hook for derived classes; it receives each book attribute that ReadXml does not recognise.
    /// </summary>
    protected virtual void ReadCustomAttribute(XmlReader reader)
    {
    }

    /// <summary>
    /// Read anything that wasn't specifically handled
    /// </summary>
    protected virtual void ReadCustomElement(XmlReader reader)
    {
      // Only a variable named "downloadfilenamerange" is kept. The as-cast leaves
      // WebDownloadFilename null if that variable is not a string variable.
      if (base.ReadUnknownElement(reader) is IVariable variable && variable.Name == "downloadfilenamerange")
      {
        this.WebDownloadFilename = variable as IVariable<string>;
      }
    }

    /// <summary>
    /// write the contents of the object to the given XmlWriter object
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
      // Saving changes the object: VersionSavedBy is set to the running assembly's version before
      // it is written.
      this.VersionSavedBy = Assembly.GetVersion();

      writer.WriteStartElement("book");
      writer.WriteAttributeString("createdby", this.VersionCreatedBy.ToString());
      writer.WriteAttributeString("savedby", this.VersionSavedBy.ToString());
      writer.WriteAttributeString("publishedby", this.VersionPublishedBy.ToString());

      writer.WriteAttributeString("designmode", BoolToString(this.DesignMode));
      writer.WriteAttributeString("publishedpath", this.PublishedPath);
      writer.WriteAttributeString("commentswebserver", this.CommentsWebServer);
      writer.WriteAttributeString("dimensionslicersoutputtyped", BoolToString(this.DimensionSlicersOutputTyped));
      writer.WriteAttributeString("removeinvalidreportobjectsonopen", BoolToString(this.RemoveInvalidReportObjectsOnOpen));
      writer.WriteAttributeString("clearalldatavaluesonsave", SerialisableObject.BoolToString(this.ClearAllDataValuesOnSave));
      // The attribute is written only when a value is set, so reading leaves the property at its
      // default otherwise.
      if (this.AllowFormatToOverride != null)
      {
        writer.WriteAttributeString("allowformattooverride", BoolToString(this.AllowFormatToOverride.Value));
      }

      this.WriteCustomAttributes(writer);

      // Connections are written before cube aliases because ReadCubeAliases resolves connection
      // ids against already-loaded connections.
      this.Permissions.WriteXml(writer);

      this.Connections.WriteXml(writer);

      this.RelationalConnections.WriteXml(writer);

      this.WriteCubeAliases(writer);

      this.Databases.WriteXml(writer);

      this.PivotDatabases.WriteXml(writer);

      this.OfflineCubes.WriteXml(writer);

      this.Parameters.WriteXml(writer);

      this.Worksheets.WriteXml(writer);

      this.InCellCharts.WriteXml(writer);

      this.SessionCalculations.WriteXml(writer);

      this.ReportLinks.WriteXml(writer);

      this.FormulaOptions.WriteXml(writer);

      this.PublicationOptions.WriteXml(writer);

      this.PublicationDetails.WriteXml(writer);

      this.DataEntryOptions.WriteXml(writer);

      this.FlexPaths.WriteXml(writer);

      this.SQLAreas.WriteXml(writer);

      this.ExternalSources.WriteXml(writer);

      this.DimensionSlicers.WriteXml(writer);

      this.WorkbookAspects.WriteXml(writer);

      writer.WriteElementString("allowuseraspects", BoolToString(this.AllowUserAspects));

      this.AnalysisSettingsCollection.WriteXml(writer);

      this.DependencyTree.WriteXml(writer);

      this._customProperties.WriteXml(writer);

      writer.WriteElementString("ignoremutlimembersactions", BoolToString(this.IgnoreMultiMembersForAvailableActions));

      writer.WriteElementString("gridovertypingcreatesalias", BoolToString(this.GridOvertypingCreatesAlias));

      writer.WriteElementString("rangeselcheckformula", BoolToString(this.RangeSelectionsCheckFormulae));

      writer.WriteElementString("commentskey", this.CommentsKey);

      writer.WriteElementString("usecommentskey", BoolToString(this.UseCommentsKey));

      writer.WriteElementString("fastpdf", BoolToString(this.FastPdf));

      writer.WriteElementString("useembeddedstyles", BoolToString(this.UseEmbeddedStyles));

      writer.WriteElementString("iscomplexsendto", BoolToString(this.IsComplexSendTo));

      writer.WriteElementString("ismultisheettemplate", BoolToString(this.IsMultisheetTemplate));

      writer.WriteElementString("defaultdrillthroughtype", ((int)this.DefaultDrillthroughType).ToString(CultureInfo.InvariantCulture));

      // The password is written encrypted and only when non-empty. ReadXml decrypts it back.
      if (!string.IsNullOrEmpty(this.SheetPassword))
      {
        writer.WriteElementString("sheetpassword", StringCipher.Encrypt_PasswordEncoder(this.SheetPassword, ""));
      }

      if (this.WebDownloadFilename != null)
      {
        // Written under the name that ReadCustomElement recognises.
        this.WebDownloadFilename.WriteXml(writer, "downloadfilenamerange");
      }

      this.WriteCustomElements(writer);

      this.WriteFormulaBreakoutDefinitions(writer);

      this.WritebackOptions.WriteXml(writer);

      // Extensions
      this.WriteExtensions(writer);

      // ToString uses the current culture, which matches the int.Parse used when reading.
      writer.WriteElementString("maxgridrefreshdepth", this.MaxGridRefreshDepth.ToString());

      if (this.SchedulingImageRange != null)
      {
        WriteRangeElementWithName(writer, this.SchedulingImageRange, "schedulingimagerange");
      }

      this.SchedulingRenderRanges.WriteXml(writer);

      // STOP!
      writer.WriteEndElement();
    }

     /// <summary>
     /// Writes nothing unless at least one extension is registered, and skips entries keyed by
     /// Guid.Empty, which therefore never round-trip.
     /// </summary>
     private void WriteExtensions(XmlWriter writer)
    {
      if (_extensions != null && _extensions.Count > 0)
      {
        writer.WriteStartElement("extensions");

        foreach (var ext in _extensions)
        {
          if (ext.Key == Guid.Empty)
          {
            continue;
          }

          writer.WriteStartElement("extension");
          writer.WriteAttributeString("guid", ext.Key.ToString());
          ext.Value.WriteXml(writer);
          writer.WriteEndElement();
        }

        writer.WriteEndElement();
      }
    }

    private void WriteCubeAliases(XmlWriter writer)
    {
      // The cubealiases element is always written. Only connections whose aliases are non-empty
      // get a child entry.
      writer.WriteStartElement("cubealiases");

      ConnectionAlias aliases = null;
      foreach (var connection in this.Connections)
      {
        if (this.DataEngine.Aliases.TryGetAliases(connection, out aliases) && aliases.HasAliases())
        {
          writer.WriteStartElement("cubealias");
          writer.WriteAttributeString("connid", connection.Id.ToString(CultureInfo.InvariantCulture));
          aliases.WriteXml(writer);
          writer.WriteEndElement();
        }
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Allow customers to extend the workbook to include proprietary nodes
    /// </summary>
    protected virtual void WriteCustomAttributes(XmlWriter writer)
    {
    }


    /// <summary>
    /// Allow customers to extend the workbook to include proprietary nodes
    /// </summary>
    protected virtual void WriteCustomElements(XmlWriter writer)
    {
    }

    /// <summary>
    /// Null checks use the static object.Equals, which does not re-enter this operator. Two nulls
    /// are equal; otherwise workbooks are equal when their Names match.
    /// </summary>
    public static bool operator ==(Workbook left, Workbook right)
    {
      if (Equals(left, null) && Equals(right, null))
      {
        return true;
      }

      if (Equals(left, null) || Equals(right, null))
      {
        return false;
      }

      return left.Name == right.Name;
    }

    public static bool operator !=(Workbook left, Workbook right)
    {
      // Negates the == operator, so the same null and Name rules apply.
      return left == right == false;
    }

    public override bool Equals(object obj)
    {
      // The runtime types must match exactly. Two workbooks of different derived classes with the
      // same Name are unequal through Equals, yet equal through ==.
      if (obj == null || base.GetType() != obj.GetType())
      {
        return false;
      }

      return this == (Workbook)obj;
    }

    public override int GetHashCode()
    {
      // Hashes Name, consistent with the equality operators.
      return this.Name.GetHashCode();
    }

    /// <summary>
    /// Order matters: the V5 and SQL connection conversions and spreadsheet attachment run before
    /// invalid calculations are pruned. OnAfterReadXml comes last, so its handlers see the finished
    /// state.
    /// </summary>
    protected void PostReadXml()
    {
      this.CompleteV5Conversion();

      this.ConvertSqlConnections();

      this.AttachSpreadsheetObjects();

      this.RemoveInvalidCalculations();

      this.OnAfterReadXml();
    }

    /// <summary>
    /// Removes null calculation sets and those whose ConnectionID finds no connection.
    /// </summary>
    public void RemoveInvalidCalculations()
    {
      // Remove calculations that exist against connections that don't exist
      if (this.SessionCalculations == null || this.SessionCalculations.Count == 0)
      {
        return;
      }

      // Walks backwards so that RemoveAt never shifts an index not yet visited. With Count 3,
      // removing index 1 only moves the already-checked index 2 entry down.
      for(int count = this.SessionCalculations.Count - 1; count >= 0; count--)
      {
        SessionCalculationCollection calcs = this.SessionCalculations[count];
        
        if (calcs == null || this.Connections[calcs.ConnectionID] == null)
        {
          this.SessionCalculations.RemoveAt(count);
        }
      }

    }

    public string SheetPassword { get; set; }

    public ReadOnlyDictionary<Guid, IWorkbookExtension> Extensions
    {
      get
      {
        // ReadOnlyDictionary wraps the live dictionary, so extensions registered later are visible
        // through a view obtained earlier.
        return new ReadOnlyDictionary<Guid, IWorkbookExtension>(_extensions);
      }
    }

    /// <summary>
    /// Creates the dictionary lazily on first use. Dictionary.Add throws if the Guid is already
    /// registered.
    /// </summary>
    public void RegisterExtension(Guid guid, IWorkbookExtension extension)
    {
      if (_extensions == null)
      {
        _extensions = new Dictionary<Guid, IWorkbookExtension>();
      }

      _extensions.Add(guid, extension);
    }

    IWorksheetCollection IWorkbook.Worksheets => this.Worksheets;
    IConnectionCollection IWorkbook.Connections => this.Connections;
    /// <summary>
    /// The interface's SqlConnections is the relational connection collection.
    /// </summary>
    ISqlConnectionCollection IWorkbook.SqlConnections => this.RelationalConnections;
    IWorkbookParameterCollection IWorkbook.Parameters => this.Parameters;
    IWorksheet IWorkbook.ActiveSheet => this.ActiveWorksheet;

    protected void OnIWorkbookOpen()
    {
      // The null-conditional call makes raising a no-op when nothing is subscribed.
      this.iworkbook_open?.Invoke(this, EventArgs.Empty);
    }

    protected void OnIWorkbookClose()
    {
      this.iworkbook_close?.Invoke(this, EventArgs.Empty);
    }

    protected void OnIWorkbookBeforeCalculate()
    {
      this.iworkbook_beforecalculate?.Invoke(this, EventArgs.Empty);
    }

    protected void OnIWorkbookAfterFirstCalculatePass()
    {
      this.iworkbook_afterfirstcalculatepass?.Invoke(this, EventArgs.Empty);
    }

    protected void OnIWorkbookAfterCalculate()
    {
      this.iworkbook_aftercalculate?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Wraps the changed connection in ConnectionChangedEventArgs for IWorkbook subscribers.
    /// </summary>
    protected void OnIWorkbookConnectionChanged(TalmeVio.Extensions.IConnection connection)
    {
      this.iworkbook_connectionschanged?.Invoke(this, new ConnectionChangedEventArgs(connection));
    }

    protected void OnIWorkbookToolbarButtonClick(string buttonName)
    {
      this.iworkbook_toolbarbuttonclick?.Invoke(this, new ToolbarButtonClickEventArgs(buttonName));
    }

    /// <summary>
    /// Explicit IWorkbook events store handlers in private delegates that the matching OnIWorkbook
    /// helpers invoke.
    /// </summary>
    event EventHandler IWorkbook.Open
    {
      add { this.iworkbook_open += value; }
      remove { this.iworkbook_open -= value; }
    }

    event EventHandler IWorkbook.Close
    {
      add { this.iworkbook_close += value; }
      remove { this.iworkbook_close -= value; }
    }

    event EventHandler IWorkbook.BeforeCalculate
    {
      add { this.iworkbook_beforecalculate += value; }
      remove { this.iworkbook_beforecalculate -= value; }
    }

    event EventHandler IWorkbook.AfterFirstCalculatePass
    {
      add { this.iworkbook_afterfirstcalculatepass += value; }
      remove { this.iworkbook_afterfirstcalculatepass -= value; }
    }

    event EventHandler IWorkbook.AfterCalculate
    {
      add { this.iworkbook_aftercalculate += value; }
      remove { this.iworkbook_aftercalculate -= value; }
    }

    event EventHandler<ToolbarButtonClickEventArgs> IWorkbook.ToolbarButtonClick
    {
      add { this.iworkbook_toolbarbuttonclick += value; }
      remove { this.iworkbook_toolbarbuttonclick -= value; }
    }

    event EventHandler<ConnectionChangedEventArgs> IWorkbook.ConnectionChanged
    {
      add { this.iworkbook_connectionschanged += value; }
      remove { this.iworkbook_connectionschanged -= value; }
    }

    public event EventHandler<EventArgs<IEnumerable<IWorkbookParameter>>> ApplyParametersRequired;
  }
}
