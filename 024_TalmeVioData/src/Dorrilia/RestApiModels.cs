/*
 * Deserialization targets for REST replies: validation results with files and summaries, the
 * status of long-running tasks with nested results and per-detail counters, and export and file
 * definitions.
 */
namespace TalmeVio.Data.Dorrilia
{
   internal class ValidateResponse
   {
      public string error;
      public object[] mappings;
      public object[] parameters;
      public Summary[] summaries;
      /// <summary>
      /// A reply may fill the files list, the single file, or both; fields it leaves out stay null.
      /// </summary>
      public File[] files;
      public File file;

      internal class File
      {
         public string id;
         public string name;
         public string model;
         public int index;
      }

      internal class Summary
      {
         public int index;
         public string name;
      }
   }

   internal class TaskResponse
   {
      public string taskId;
      public string currentStep;
      /// <summary>
      /// Nullable, so a reply without progress stays null instead of reading as 0.
      /// </summary>
      public int? percentProgress;
      public string taskState; // COMPLETE, IN_PROGRESS
      public long creationTime; // creation timestamp in milliseconds
      public Result result; // Whether it completed successfully or errored, etc

      internal class Result
      {
         public string objectId;
         public bool successful;
         public bool hasWarnings;
         public Detail[] details;
         /// <summary>
         /// Results nest recursively, so a task's outcome forms a tree that must be walked to reach
         /// every detail.
         /// </summary>
         public Result[] nestedDetails;
         public bool failureDumpAvailable;
      }

      internal class Detail
      {
         public string localMessageText;
         public int occurrences;
         public string type; // ERROR, WARNING, DIAGNOSTIC
         /// <summary>
         /// Counters missing from a reply keep their default of 0, so a zero cannot be told apart
         /// from an absent value.
         /// </summary>
         public DetailValues values;
      }

      internal class DetailValues
      {
         public string label;
         public int rowCount;
         public int warningsCreateCount;
         public int warningsUpdateCount;
         public int failedCount;
         public int ignoredCount;
         public int totalCreateCount;
         public int totalUpdateCount;
         public int invalidCount;
         public int updatedCount;
         public int renamedCount;
         public int createdCount;
         public string fileSize;
         public string exportName;
         public int warningsRowCount;
         public int successUpdateCount;
         public int successCreateCount;
         public int successRowCount;
         public int totalRowCount;
      }
   }

   internal class ExportFileDefinition
   {
      public string id;
      public string name;

      public string exportType; // TABULAR etc
      public string exportFormat; // CSV etc
      public string layout; // 'HIERARCHY' or 'FLAT' for exports of FORMS
   }

   internal class FileDefinitionList
   {
      public FileDefinition[] files;
   }

   internal class FileDefinition
   {
      public string id;
      public string name;
      public int chunkCount;

      public string delimiter;
      public string encoding;
      public int firstDataRow;
      public string format; // CSV etc
      public int headerRow;
      /// <summary>
      /// Names the separator by word instead of giving the character itself.
      /// </summary>
      public string separator; // NONE, COMMA, DOUBLE_QUOTE, NEW_LINE, SEMI_COLON, SINGLE_QUOTE, TAB au
   }
}
