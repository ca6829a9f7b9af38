/*
 * Models the lists of imports, exports, processes and other actions that come back from the
 * service, plus the extra fields that assign and copy-branch actions carry. Each list class keeps
 * its own JSON array field and exposes it again through the shared actions property, so callers
 * can treat any list as plain ActionDefinition entries.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   internal abstract class ActionDefinitionListResult
   {
      /// <summary>
      /// Kept out of JSON, so only the concrete array field is serialized; it returns whatever that
      /// field holds, including null when the array was absent.
      /// </summary>
      [JsonIgnore]
      public abstract ActionDefinition[] actions { get; }
   }

   internal class ActionDefinition
   {
      public string id;
      public string name;
   }

   internal class ImportDefinitionListResult : ActionDefinitionListResult
   {
      public ImportDefinition[] imports;
      /// <summary>
      /// Array covariance hands back the same imports array typed as the base, with no copy;
      /// storing a different ActionDefinition subtype into it would throw
      /// ArrayTypeMismatchException.
      /// </summary>
      public override ActionDefinition[] actions => imports;
   }

   internal class ImportDefinition : ActionDefinition
   {
      public string importDataSourceId;
      public string importType; // TABULAR etc
   }

   internal class ExportDefinitionListResult : ActionDefinitionListResult
   {
      public ExportDefinition[] exports;
      public override ActionDefinition[] actions => exports;
   }

   internal class ExportDefinition : ActionDefinition
   {
      public string exportType; // TABULAR, EXPORT_DIMENSION etc
      public string exportFormat; // CSV etc
      public string layout; // 'HIERARCHY' or 'FLAT' for exports of FORMS
   }

   internal class ProcessDefinitionListResult : ActionDefinitionListResult
   {
      public ProcessDefinition[] processes;
      public override ActionDefinition[] actions => processes;
   }

   internal class ProcessDefinition : ActionDefinition
   {
   }

   /// <summary>
   /// Generic list for replies whose entries sit under an items field, with T giving the entry
   /// type.
   /// </summary>
   internal class ActionDefinitionListResult<T> : ActionDefinitionListResult where T : ActionDefinition
   {
      public T[] items;
      public override ActionDefinition[] actions => items;
   }

   internal class AssignDefinition : ActionDefinition
   {
      public FilterProperty[] filterProperties;
   }

   internal class FilterProperty
   {
      public long id;
      public string label;
      public bool selectiveAccessApplied;
      public long entityId;
   }

   internal class CopyBranchDefinition : ActionDefinition
   {
      /// <summary>
      /// COPY or MOVE.
      /// </summary>
      public string copyMode;
      public long hierarchyEntityLongId;
      public long parentHierarchyEntityLongId;
      /// <summary>
      /// Each entry is a full filter object carrying id, access flag, label and entity id.
      /// </summary>
      public CopyBranchFilterDefinition[] filterPropertyEntityLongIds;
      public long dashboardEntityLongId;
      public long entityTypeIndex;
   }

   internal class CopyBranchFilterDefinition
   {
      public long id;
      public bool selectiveAccessApplied;
      public string label;
      public long entityId;
   }
}
