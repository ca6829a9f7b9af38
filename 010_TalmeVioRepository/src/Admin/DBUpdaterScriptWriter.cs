/*
 * Builds a T-SQL deployment script as text by overriding the DBUpdater steps, so that each step
 * appends a batch to one shared StringBuilder and the result is written to a file.
 * CreateDBIfMissing resets the builder and writes the database header. Later steps append schema,
 * roles, tables, table types, views, functions, procedures, indexes, grants and seed data, and
 * GenerateScript ends each one with GO. Table and table-type definitions are serialized to JSON
 * and embedded in set-based scripts that cover every definition at once. Two flags make sure the
 * first table or type call emits that script only once. ExecuteCommands appends the final
 * housekeeping, writes the file to the path set by the two-argument XL3CreateDatabase, and clears
 * the flags.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Globalization;
using System.Text.Json;
using System.Data;
using TalmeVio.Repository.Admin.DB;
using Microsoft.SqlServer.Management.Smo;

namespace TalmeVio.Repository.Admin
{
	public class DBUpdaterScriptWriter : DBUpdater
	{
		/// <summary>
		/// Holds the whole script. It is replaced by a new builder in CreateDBIfMissing, so
		/// anything appended before that step is lost.
		/// </summary>
		private StringBuilder _scriptContent;
		/// <summary>
		/// Set once the combined table script has been appended, so later CreateOrAlterTables calls
		/// skip it. ExecuteCommands clears it.
		/// </summary>
		private bool _isTableScriptGenerated;
		/// <summary>
		/// Set once the combined table-type script has been appended, so later
		/// CreateUserDefinedTableType calls skip it. ExecuteCommands clears it.
		/// </summary>
		private bool _isTableTypeScriptGenerated;
		/// <summary>
		/// Output file for WriteScript. Only the two-argument XL3CreateDatabase sets it, and a
		/// relative value is resolved against the current directory.
		/// </summary>
		private string _path;

		public DBUpdaterScriptWriter()
		{
			_scriptContent = new StringBuilder();
		}

		/// <summary>
		/// Stores the path before starting the base flow, because WriteScript reads _path when
		/// ExecuteCommands runs.
		/// </summary>
		public void XL3CreateDatabase(string databaseName, string path)
		{
			_path = path;
			XL3CreateDatabase(databaseName);
		}

		protected override void CreateDBIfMissing()
		{
			// Starting a new builder here drops the content of any earlier run, so one writer
			// instance can produce several scripts in turn.
			_scriptContent = new StringBuilder();
			var dbName = _database;

			if (string.IsNullOrEmpty(_database))
			{
				// With no database name, the script uses the sqlcmd variable $(DB_NAME) and opens
				// with usage lines, so the name is supplied when sqlcmd runs it.
				dbName = "$(DB_NAME)";
				//there will be no database name, so prepare for sqlcmd variable
				_scriptContent = new StringBuilder(@"-- ===== This section is intended for use with sqlcmd =====
-- Use it by passing the variable DB_NAME to the script:
-- sqlcmd -v DB_NAME=""MyDatabase""");
			}

			// For a database named Repo this emits CREATE DATABASE Repo, guarded by a
			// sys.databases lookup, then USE Repo. Every later batch therefore runs in that
			// database.
			_scriptContent.AppendLine(@"
IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE NAME = '" + dbName + @"') BEGIN CREATE DATABASE " + dbName + @"; END
GO
USE " + dbName + @"
GO");

			// Closes the sqlcmd banner only when the branch above opened it.
			if (string.IsNullOrEmpty(_database))
			{
				_scriptContent.AppendLine("-- ========================================================");
			}
		}

		protected override void CreateSchemaIfMissing()
		{
			// CREATE SCHEMA must be the only statement in its batch, so it runs through EXEC
			// instead of sharing the batch with the IF.
			string query = @"IF NOT EXISTS ( SELECT 1 FROM sys.schemas WHERE NAME = 'Role') BEGIN EXEC('CREATE SCHEMA Role') END;";
			GenerateScript(query);
		}

		protected override void CreateDBRoleIfMissing(XL3Role role)
		{
			// The role name is inlined twice: as a literal in the sys.database_principals lookup,
			// where type 'R' limits the match to database roles, and inside EXEC so that CREATE
			// ROLE runs in its own dynamic batch.
			string query = @"IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = '" + role.Name + @"' AND type = 'R') BEGIN EXEC('CREATE ROLE " + role.Name + @"');END";
			GenerateScript(query);
		}

		protected override void DropViews(string v)
		{
			// The view is dropped only when sys.views has a row with that name. The lookup matches
			// on name alone, with no schema.
			var query = @"IF EXISTS (SELECT 1 FROM sys.views WHERE NAME = '" + v + @"') BEGIN DROP VIEW " + v + @"; END 
" ;
			GenerateScript(query);
		}

		/// <summary>
		/// Flattens every column of every table in _db into one list. A single server-side batch
		/// can then decide which tables to create and which to extend.
		/// </summary>
		private void PrepareCreateOrAlterTableScript()
		{
			List<ColumnAttr> columns = new List<ColumnAttr>();
			foreach (XL3Table tbl in _db.Tables)
			{
				foreach (XL3Column col in tbl.Columns)
				{
					// Boolean flags become 0 or 1 so OPENJSON can read them as BIT. DataType goes
					// through GetDataType, so NVarCharMax becomes NVarChar(Max).
					columns.Add(new ColumnAttr
					{
						SchemaName = tbl.Schema,
						TableName = tbl.Name,
						ColumnName = col.Name,
						DataType = GetDataType(col.DataType),
						DefaultConstraint = col.DefaultConstraint,
						Identity = col.Identity ? 1 : 0,
						IdentityIncrement = col.IdentityIncrement,
						IdentitySeed = col.IdentitySeed,
						InPrimaryKey = col.InPrimaryKey ? 1 : 0,
						Nullable = col.Nullable ? 1 : 0,
						MaximumLength = col.Length,
						NumericPrecision = col.Precision,
						NumericScale = col.Scale
					});
				}
			}
			// The property name colAttr must match the '$.colAttr' path that OPENJSON reads below.
			var collections = new ColumnsColl() { colAttr = columns };

			var options = new JsonSerializerOptions { WriteIndented = true };
			options.Converters.Add(new ColumnConverter());
			// The JSON text is spliced into a single-quoted T-SQL literal, so the finished script
			// carries all column metadata inline.
			var json = JsonSerializer.Serialize(collections, options);
			// The batch runs four passes in order. It adds missing columns to existing tables,
			// drops each existing table's primary key, and creates absent tables from all their
			// columns. It then adds a clustered key over the InPrimaryKey columns, named PK_Table
			// for dbo or PK_Schema.Table otherwise. A length is appended only for the listed
			// string and binary types, and precision,scale only for DECIMAL or NUMERIC. For
			// example, NVarChar with length 50 becomes NVarChar(50), and Decimal 18,2 becomes
			// DECIMAL(18,2).
			string query = @"DECLARE @json NVARCHAR(MAX) = '" + json + @"';
DROP TABLE IF EXISTS #Temp;
SELECT * INTO #Temp
FROM OPENJSON(@json, '$.colAttr')
WITH (
SchemaName NVARCHAR(200),
TableName NVARCHAR(200),
ColumnName NVARCHAR(200),
DataType NVARCHAR(100),
DefaultConstraint NVARCHAR(100),
Nullable BIT,
[Identity] BIT,
IdentityIncrement INT,
IdentitySeed INT,
InPrimaryKey BIT,
MaximumLength INT,
NumericPrecision INT,
NumericScale INT);

DECLARE @AlterQuery NVARCHAR(MAX),
@DropPkQuery NVARCHAR(MAX),
@CreateQuery NVARCHAR(MAX),
@CreatePkQuery NVARCHAR(MAX);

SELECT @AlterQuery = STRING_AGG(
CAST(
'IF NOT EXISTS (
SELECT * 
FROM INFORMATION_SCHEMA.COLUMNS 
WHERE TABLE_SCHEMA = ''' + SchemaName + '''
AND TABLE_NAME = ''' + TableName + '''
AND COLUMN_NAME = ''' + ColumnName + '''
)
BEGIN
ALTER TABLE [' + SchemaName + '].[' + TableName + '] ADD [' + ColumnName + '] ' +
DataType +
CASE 
WHEN DataType IN ('Char', 'NChar', 'NVarChar', 'NVarChar(Max)', 'VarChar', 'VarChar(Max)', 'Binary', 'VarBinary', 'VarBinary(Max)') AND MaximumLength IS NOT NULL THEN '(' + CAST(MaximumLength AS NVARCHAR) + ')'
WHEN DataType IN ('DECIMAL', 'NUMERIC') AND NumericPrecision IS NOT NULL AND NumericScale IS NOT NULL THEN '(' + CAST(NumericPrecision AS NVARCHAR) + ',' + CAST(NumericScale AS NVARCHAR) + ')'
ELSE ''
END +
CASE WHEN [Identity] = 1 THEN ' IDENTITY(' + CAST(ISNULL(IdentitySeed,1) AS NVARCHAR) + ',' + CAST(ISNULL(IdentityIncrement,1) AS NVARCHAR) + ')' ELSE '' END +
CASE WHEN Nullable = 1 THEN ' NULL' ELSE ' NOT NULL ' END +
CASE WHEN DefaultConstraint != '' THEN ' DEFAULT ' + DefaultConstraint ELSE '' END + ';END' AS NVARCHAR(MAX)),
CHAR(13))
FROM #Temp
WHERE EXISTS (
SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = TableName AND s.name = SchemaName
);

SELECT @DropPkQuery = STRING_AGG(CAST(
    'IF EXISTS (' +
    'SELECT 1 ' +
    'FROM sys.key_constraints kc JOIN sys.tables t ON kc.parent_object_id = t.object_id JOIN sys.schemas s ON t.schema_id = s.schema_id ' +
    'WHERE kc.type = ''PK'' AND t.name = ''' + temp.TableName + ''' AND s.name = ''' + temp.SchemaName + ''' ' +
    ') ' +
    'ALTER TABLE [' + temp.SchemaName + '].[' + temp.TableName + '] DROP CONSTRAINT [' + kc.name + '];'
    AS NVARCHAR(MAX)), CHAR(13))
FROM #Temp temp
INNER JOIN sys.tables t ON t.name = temp.TableName
INNER JOIN sys.schemas s ON t.schema_id = s.schema_id AND s.name = temp.SchemaName
INNER JOIN sys.key_constraints kc ON kc.parent_object_id = t.object_id AND kc.type = 'PK';

WITH CreateParts AS (
SELECT
SchemaName,
TableName,
STRING_AGG(
CAST(
'[' + ColumnName + '] ' + 
DataType +
CASE 
WHEN DataType IN ('Char', 'NChar', 'NVarChar', 'NVarChar(Max)', 'VarChar', 'VarChar(Max)', 'Binary', 'VarBinary', 'VarBinary(Max)') AND MaximumLength IS NOT NULL THEN '(' + CAST(MaximumLength AS NVARCHAR) + ')'
WHEN DataType IN ('DECIMAL', 'NUMERIC') AND NumericPrecision IS NOT NULL AND NumericScale IS NOT NULL THEN '(' + CAST(NumericPrecision AS NVARCHAR) + ',' + CAST(NumericScale AS NVARCHAR) + ')'
ELSE ''
END +
CASE WHEN [Identity] = 1 THEN ' IDENTITY(' + CAST(ISNULL(IdentitySeed,1) AS NVARCHAR) + ',' + CAST(ISNULL(IdentityIncrement,1) AS NVARCHAR) + ')' ELSE '' END +
CASE WHEN Nullable = 1 THEN ' NULL' ELSE ' NOT NULL' END +
CASE WHEN DefaultConstraint != '' THEN ' DEFAULT ' + DefaultConstraint ELSE '' END AS NVARCHAR(MAX)),
',' + CHAR(13)
) AS ColumnDefs
FROM #Temp t
WHERE NOT EXISTS (
SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = TableName AND s.name = SchemaName
)
GROUP BY SchemaName, TableName
)
SELECT @CreateQuery = STRING_AGG('CREATE TABLE [' + SchemaName + '].[' + TableName + '] (' + CHAR(13) + ColumnDefs + CHAR(13) + ');', CHAR(13))
FROM CreateParts;

WITH CreateParts AS (
    SELECT
    IIF(SchemaName = 'dbo', 'PK_' + TableName, 'PK_' + SchemaName + '.' + TableName) AS KeyName,
    SchemaName,
    TableName,
    STRING_AGG( '[' + ColumnName + ']', ',' ) AS ColumnDefs
    FROM #Temp t
    WHERE InPrimaryKey = 1
    GROUP BY SchemaName, TableName
)
SELECT @CreatePkQuery = STRING_AGG(CAST(
    'ALTER TABLE [' + SchemaName + '].[' + TableName + '] ADD CONSTRAINT [' + KeyName + '] PRIMARY KEY CLUSTERED (' + ColumnDefs + ');'
    AS NVARCHAR(MAX)), CHAR(13))
FROM CreateParts;

EXEC(@AlterQuery)
EXEC(@DropPkQuery)
EXEC(@CreateQuery)
EXEC(@CreatePkQuery)

DROP TABLE #Temp;";
			GenerateScript(query);
			// Set after appending, so the next CreateOrAlterTables call in this run does not
			// repeat the script.
			_isTableScriptGenerated = true;
		}

		/// <summary>
		/// Unlike the table path, columns are grouped per table type, because the script rebuilds
		/// each type as a whole inside a cursor loop.
		/// </summary>
		private void PrepareCreateOrAlterTableTypeScript()
		{
			var colName = new List<UDTT>();
			foreach (var tabletype in _db.TableTypes)
			{
				List<ColumnAttr> columns = new List<ColumnAttr>();
				foreach (XL3Column col in tabletype.Columns)
				{
					columns.Add(new ColumnAttr
					{

						TableName = tabletype.Name,
						ColumnName = col.Name,
						DataType = GetDataType(col.DataType),
						DefaultConstraint = col.DefaultConstraint,
						Identity = col.Identity ? 1 : 0,
						IdentityIncrement = col.IdentityIncrement,
						IdentitySeed = col.IdentitySeed,
						Nullable = col.Nullable ? 1 : 0,
						MaximumLength = col.Length,
						NumericPrecision = col.Precision,
						NumericScale = col.Scale

					});
				}
				// Each UDTT carries schema, name and columns. The list is serialized as a JSON
				// array, and OPENJSON keeps Columns as nested JSON for the cursor to read.
				UDTT ut = new UDTT();
				ut.SchemaName = tabletype.Schema;
				ut.UDTTName = tabletype.Name;
				ut.Columns = columns;
				colName.Add(ut);
			}

			var options = new JsonSerializerOptions { WriteIndented = true };
			options.Converters.Add(new ColumnConverter());
			var json = JsonSerializer.Serialize(colName, options);
			// For each type the cursor builds the column list. String and binary types with no
			// length or -1 get (MAX), Decimal and Numeric get precision and scale, and Float or
			// Real with a positive precision get it. The loop then records procedures and
			// functions whose parameters use the type, drops them, drops and recreates the type,
			// and empties #ObjectBackups before the next type. Dependents are dropped first
			// because a type can't be dropped while a module parameter still uses it.
			string query = @"DECLARE @tableTypeJson NVARCHAR(MAX) = '" + json + @"';

IF OBJECT_ID('tempdb..#ParsedTypes') IS NOT NULL DROP TABLE #ParsedTypes;

SELECT
 SchemaName,
 UDTTName,
 JSON_QUERY(Columns) AS ColumnsJson
INTO #ParsedTypes
FROM OPENJSON(@tableTypeJson)
WITH (
 SchemaName NVARCHAR(128),
 UDTTName NVARCHAR(128),
 Columns NVARCHAR(MAX) AS JSON
);

IF OBJECT_ID('tempdb..#ObjectBackups') IS NOT NULL DROP TABLE #ObjectBackups;
CREATE TABLE #ObjectBackups (
 objectName NVARCHAR(128),
 objectType NVARCHAR(10),
 objectSchema NVARCHAR(100),
definition NVARCHAR(MAX)
);

DECLARE @schemaName NVARCHAR(128);
DECLARE @typeName NVARCHAR(128);
DECLARE @columnsJson NVARCHAR(MAX);
DECLARE @columnList NVARCHAR(MAX);

DECLARE type_cursor CURSOR FOR
SELECT SchemaName, UDTTName, ColumnsJson FROM #ParsedTypes;

OPEN type_cursor;
FETCH NEXT FROM type_cursor INTO @schemaName, @typeName, @columnsJson;

WHILE @@FETCH_STATUS = 0
BEGIN
 SELECT @columnList = STRING_AGG(
 '[' + ColumnName + '] ' + 
 CASE 
 WHEN DataType IN ('Char', 'NChar', 'VarChar', 'NVarChar', 'Binary', 'VarBinary') 
 THEN DataType + 
 CASE 
 WHEN MaximumLength IS NULL OR MaximumLength = -1 THEN '(MAX)'
 ELSE '(' + CAST(MaximumLength AS VARCHAR) + ')'
 END
 WHEN DataType IN ('Decimal', 'Numeric') 
 THEN DataType + '(' + CAST(NumericPrecision AS VARCHAR) + ',' + CAST(NumericScale AS VARCHAR) + ')'
 WHEN DataType IN ('Float', 'Real') AND NumericPrecision > 0
 THEN DataType + '(' + CAST(NumericPrecision AS VARCHAR) + ')'
 ELSE DataType
 END +
 CASE WHEN [Identity] = 1 THEN ' IDENTITY(' + CAST(ISNULL(IdentitySeed, 1) AS VARCHAR) + ',' + CAST(ISNULL(IdentityIncrement, 1) AS VARCHAR) + ')' ELSE '' END +
 CASE WHEN Nullable = 1 THEN ' NULL' ELSE ' NOT NULL' END +
 CASE WHEN LEN(ISNULL(DefaultConstraint, '')) > 0 THEN ' DEFAULT ' + DefaultConstraint ELSE '' END
  , ', ')
 FROM OPENJSON(@columnsJson)
 WITH (
 ColumnName NVARCHAR(128),
 DataType NVARCHAR(128),
 Nullable BIT,
 [Identity] BIT,
 IdentitySeed INT,
 IdentityIncrement INT,
 NumericPrecision INT,
 NumericScale INT,
 MaximumLength INT,
 DefaultConstraint NVARCHAR(MAX)
 );

 INSERT INTO #ObjectBackups (objectName, objectType, objectSchema, definition)
 SELECT o.name, o.type,s.name, m.definition
 FROM sys.objects o
 JOIN sys.sql_modules m ON o.object_id = m.object_id
 JOIN sys.parameters p ON p.object_id = o.object_id
 JOIN sys.schemas s ON o.schema_id = s.schema_id
WHERE p.user_type_id = TYPE_ID(QUOTENAME(@schemaName) + '.' + QUOTENAME(@typeName))
 AND o.type IN ('P', 'TF', 'FN');

 DECLARE @dropCmd NVARCHAR(MAX);
 SELECT @dropCmd = STRING_AGG(
 CAST(
'DROP ' +
 CASE objectType WHEN 'P' THEN 'PROCEDURE' WHEN 'TF' THEN 'FUNCTION' WHEN 'FN' THEN 'FUNCTION' END +
 ' [' + objectSchema + '].[' + objectName + '];'AS VARCHAR(MAX)), CHAR(13))
 FROM (
 SELECT DISTINCT objectSchema, objectName, objectType FROM #ObjectBackups
 WHERE objectName IN (
 SELECT o.name
 FROM sys.objects o
 JOIN sys.parameters p ON p.object_id = o.object_id
 WHERE p.user_type_id = TYPE_ID(QUOTENAME(@schemaName) + '.' + QUOTENAME(@typeName))
 )) AS UniqueObjects;

 EXEC(@dropCmd);

 IF EXISTS (
 SELECT * FROM sys.types WHERE is_table_type = 1 AND name = @typeName AND SCHEMA_NAME(schema_id) = @schemaName
 )
 BEGIN
 EXEC('DROP TYPE [' + @schemaName + '].[' + @typeName + ']');
 END

 EXEC('CREATE TYPE [' + @schemaName + '].[' + @typeName + '] AS TABLE (' + @columnList + ')');

 DECLARE @objName NVARCHAR(128), @objType NVARCHAR(10), @objSchema NVARCHAR(100), @objDef NVARCHAR(MAX);
 DECLARE restore_cursor CURSOR FOR
 SELECT objectName, objectType,objectSchema, definition FROM #ObjectBackups;

 OPEN restore_cursor;
 FETCH NEXT FROM restore_cursor INTO @objName, @objType, @objSchema, @objDef;

 CLOSE restore_cursor;
 DEALLOCATE restore_cursor;

 DELETE FROM #ObjectBackups;

 FETCH NEXT FROM type_cursor INTO @schemaName, @typeName, @columnsJson;
END

CLOSE type_cursor;
DEALLOCATE type_cursor;

DROP TABLE #ParsedTypes;
DROP TABLE #ObjectBackups;
";
			GenerateScript(query);
			// Set after appending, so the type script is emitted once per run.
			_isTableTypeScriptGenerated = true;
		}
		/// <summary>
		/// The first call emits the combined script for every table in _db. Each call then adds
		/// only this table's grants, indexes, seed data and triggers, which come after the table
		/// definitions they refer to.
		/// </summary>
		protected override void CreateOrAlterTables(XL3Table table)
		{
			if (!_isTableScriptGenerated)
			{
				PrepareCreateOrAlterTableScript();
			}
			CheckPermissionsOnObject(table.Name, table.Schema, table.Permissions);
			// The table name is bracketed as [schema].[name], or [name] when there is no schema,
			// for use in OBJECT_ID and DROP/CREATE INDEX.
			CheckIndexes(string.IsNullOrEmpty(table.Schema) ? "[" + table.Name + "]" : "[" + table.Schema + "].[" + table.Name + "]", table.Indexes);

			GenerateInsertStatements(table);
			foreach (XL3TextObject tgr in table.Triggers)
			{
				// Each trigger is dropped if present and recreated from its header and body. The
				// GO keeps CREATE TRIGGER at the start of its own batch, as it must be.
				var trg = @"IF OBJECT_ID('" + tgr.Schema + "." + tgr.Name + @"') IS NOT NULL 
BEGIN 
DROP TRIGGER " + tgr.Name + @"; END 
GO 
" + tgr.TextHeader + " " + tgr.TextBody + " ";
				GenerateScript(trg);
			}
		}

		/// <summary>
		/// The first call emits the cursor script for every type in _db. Each call then grants this
		/// type's permissions.
		/// </summary>
		protected override void CreateUserDefinedTableType(XL3Table tabletype)
		{
			if (!_isTableTypeScriptGenerated)
			{
				PrepareCreateOrAlterTableTypeScript();
			}
			CheckPermissionsOnType(tabletype.Name, tabletype.Schema, tabletype.Permissions);
		}

		protected override void CreateOrAlterViews(XL3TextObject view)
		{
			// OBJECT_ID with type 'V' finds the view by schema-qualified name before it is dropped
			// and recreated from its body. The GO is needed because CREATE VIEW must begin a
			// batch.
			var query = @"IF OBJECT_ID('" + view.Schema + "." + view.Name + @"', 'V') IS NOT NULL
DROP VIEW [" + view.Schema + "].[" + view.Name + @"]; 
GO 

CREATE VIEW [" + view.Schema + "].[" + view.Name + @"] AS
" + view.TextBody + @"
GO

";
			GenerateScript(query);
			CheckPermissionsOnObject(view.Name, view.Schema, view.Permissions);
		}

		protected override void UpdateSortOrder()
		{
			// Reorders views by the names found in their bodies. See the private UpdateSortOrder.
			UpdateSortOrder(_db.Views);
		}

		protected override void UpdateSortOrderForFunction()
		{
			// Applies the same name-based ordering to functions.
			UpdateSortOrder(_db.Functions);
		}

		protected override void CreateOrAlterUserDefinedFunction(XL3TextObject func)
		{
			// Scalar (FN), table-valued (TF) and inline table-valued (IF) functions are checked,
			// because each kind is dropped by DROP FUNCTION.
			var query = @"GO 
IF OBJECT_ID('" + func.Schema + "." + func.Name + @"', 'FN') IS NOT NULL 
OR OBJECT_ID('" + func.Schema + "." + func.Name + @"', 'TF') IS NOT NULL 
OR OBJECT_ID('" + func.Schema + "." + func.Name + @"', 'IF') IS NOT NULL 
BEGIN 
DROP FUNCTION " + func.Schema + "." + func.Name + @"; 
END 
GO 

" + func.TextHeader + " " + func.TextBody + @" 
";
			// The leading GO ends whatever batch came before, so the drop check starts a batch of
			// its own.
			GenerateScript(query);
			CheckPermissionsOnObject(func.Name, func.Schema, func.Permissions);
		}

		protected override void CreateOrAlterProcedures(XL3TextObject proc)
		{
			// Uses the same pattern as functions: a GO, a schema-qualified OBJECT_ID check with
			// type 'P', a drop, then the procedure text in a new batch.
			var query = @"GO 
IF OBJECT_ID('" + proc.Schema + "." + proc.Name + "', 'P') IS NOT NULL" + @" 
BEGIN 
DROP PROCEDURE " + proc.Schema + "." + proc.Name + @"; 
END 
GO 
" + proc.TextHeader + " " + proc.TextBody + @"

";
			GenerateScript(query);
			CheckPermissionsOnObject(proc.Name, proc.Schema, proc.Permissions);
		}

		protected override void ExecuteCommands()
		{
			// The final batch stamps XL3System with DatabaseVersion and sets nScheduleUserID to
			// -1, then runs the two rebuild procedures. sp_updatestats is wrapped in TRY/CATCH, so
			// a failure only prints a message. Access right 'V' is inserted only when it is
			// absent, so rerunning the script adds no duplicate.
			var query = string.Format(@"UPDATE XL3System set cVersion = '{0}', nScheduleUserID=-1
                BEGIN TRY EXEC sp_updatestats END TRY BEGIN CATCH PRINT 'sp_updatestats failed - statistics may be left out of date, continuing: ' + ERROR_MESSAGE() END CATCH
                exec ap_XL3_RebuildUserToGroups -1
                exec ap_XL3_RebuildFolderStructure -1
                BEGIN TRY EXEC sp_updatestats END TRY BEGIN CATCH PRINT 'sp_updatestats failed - statistics may be left out of date, continuing: ' + ERROR_MESSAGE() END CATCH
                insert into XL3AccessRights select 'V','Write needs approval', 'Approved write' where not exists (select top 1 * from XL3AccessRights where cAccessRight = 'V')
                update XL3AccessRights set cDescription = 'Full control (create folders & approvals)' where cAccessRight = 'X'
                GO", DatabaseVersion);
			GenerateScript(query);
			// The file is written only here, so a run that never reaches ExecuteCommands produces
			// no output.
			WriteScript();
			_isTableScriptGenerated = false;
			// Clearing both flags lets the next run emit the table and type scripts again.
			_isTableTypeScriptGenerated = false;
		}

		private void GenerateInsertStatements(XL3Table table)
		{
			// A table with no Data, or with zero rows, produces no statements.
			if (table.Data == null || table.Data.Rows.Count == 0)
				return;

			var tableName = string.IsNullOrEmpty(table.Schema) ? table.Name : $"{table.Schema}.{table.Name}";

			// Find primary key or unique index to use for MERGE
			var uniqueIndex = table.Indexes.FirstOrDefault(idx => idx.IndexType == 1) ??
							 table.Indexes.FirstOrDefault(idx => idx.IsUnique);

			// An index with IndexType 1 is tried first, then any unique index. If there is
			// neither, or the chosen index has no columns, existing rows are replaced wholesale.
			if (uniqueIndex != null && uniqueIndex.Columns.Count > 0)
			{
				GenerateUpsertStatements(table, tableName, uniqueIndex);
			}
			else
			{
				// Fallback to simple INSERT with DELETE
				GenerateSimpleInsertStatements(table, tableName);
			}
		}
		/// <summary>
		/// Matches by position: the DataColumn at ordinal 2 maps to the third entry of
		/// table.Columns. An ordinal past the end yields null.
		/// </summary>
		private XL3Column GetXL3Column(XL3Table table, DataColumn column)
		{
			return table.Columns.Skip(column.Ordinal).FirstOrDefault();
		}
		/// <summary>
		/// Emits one MERGE for every 1000 seed rows. Rows are matched on the key columns; matched
		/// rows are updated and unmatched rows are inserted.
		/// </summary>
		private void GenerateUpsertStatements(XL3Table table, string tableName, XL3Index uniqueIndex)
		{
			var allColumns = new List<string>();
			foreach (DataColumn column in table.Data.Columns)
			{
				allColumns.Add($"[{column.ColumnName}]");
			}
			var columnList = string.Join(", ", allColumns);

			// Key names are bracketed the same way as the source columns, so BuildUpdateSetClause
			// can exclude them by plain string equality.
			var pkColumns = uniqueIndex.Columns.Select(ic => $"[{ic.Name}]").ToList();
			// Identity columns are found through the positional mapping and left out of UPDATE
			// SET, because SQL Server does not allow updating an identity column.
			var identityColumns = table.Data.Columns.Cast<DataColumn>()
				.Where(c => GetXL3Column(table, c)?.Identity == true)
				.Select(c => $"[{c.ColumnName}]").ToList();

			var totalRows = table.Data.Rows.Count;

			// With 2500 rows the batches cover rows 0–999, 1000–1999 and 2000–2499.
			for (int i = 0; i < totalRows; i += 1000)
			{
				var batchValues = new List<string>();
				var batchEnd = Math.Min(i + 1000, totalRows);

				for (int j = i; j < batchEnd; j++)
				{
					// Each row becomes a parenthesized tuple of literals, in the DataTable's
					// column order.
					var row = table.Data.Rows[j];
					var rowValues = new List<string>();

					foreach (DataColumn column in table.Data.Columns)
					{
						var value = row[column];
						rowValues.Add(FormatSqlValue(value, column.DataType, GetXL3Column(table, column)));
					}
					batchValues.Add($"({string.Join(", ", rowValues)})");
				}

				if (batchValues.Count > 0)
				{
					// Tuples are separated by a comma and CRLF to form the USING (VALUES ...)
					// rows.
					var valuesClause = string.Join(",\r\n", batchValues);

					// Create source column list for the MERGE
					var sourceColumns = new List<string>();
					foreach (DataColumn column in table.Data.Columns)
					{
						sourceColumns.Add($"[{column.ColumnName}]");
					}
					var sourceColumnList = string.Join(", ", sourceColumns);

					// Matched rows have every non-key, non-identity column overwritten. Rows not in
					// the seed data are left untouched.
					var mergeStatement = $@"MERGE {tableName} AS target
USING (VALUES 
{valuesClause}
) AS source ({sourceColumnList})
ON ({BuildJoinCondition(pkColumns, "target", "source")})
WHEN MATCHED THEN
    UPDATE SET {BuildUpdateSetClause(sourceColumns, pkColumns.Concat(identityColumns).ToList())}
WHEN NOT MATCHED THEN
    INSERT ({columnList})
    VALUES ({BuildSourceColumns(sourceColumns)});
";
					// IDENTITY_INSERT lets the MERGE insert the seed rows' explicit identity
					// values. It is switched off again because only one table per session can have
					// it ON.
					if (identityColumns.Count > 0)
					{
						mergeStatement = $"SET IDENTITY_INSERT {tableName} ON;\r\n" + mergeStatement + $"SET IDENTITY_INSERT {tableName} OFF;\r\n";
					}

					GenerateScript(mergeStatement);
				}
			}
		}

		/// <summary>
		/// Used when there is no usable key. It deletes every row, then re-inserts the seed data in
		/// batches of 1000.
		/// </summary>
		private void GenerateSimpleInsertStatements(XL3Table table, string tableName)
		{
			// Delete existing data first (for tables without proper primary keys)
			var deleteStatement = $@"DELETE FROM {tableName};
";
			GenerateScript(deleteStatement);

			var columns = new List<string>();
			foreach (DataColumn column in table.Data.Columns)
			{
				columns.Add($"[{column.ColumnName}]");
			}
			var columnList = string.Join(", ", columns);
			// A single identity column is enough to wrap every batch in IDENTITY_INSERT ON/OFF.
			var hasIdentity = table.Data.Columns.Cast<DataColumn>().Any(c => GetXL3Column(table, c)?.Identity == true);

			var totalRows = table.Data.Rows.Count;

			// 1000 is also the most rows that a single INSERT ... VALUES list accepts in SQL
			// Server.
			for (int i = 0; i < totalRows; i += 1000)
			{
				var batchValues = new List<string>();
				var batchEnd = Math.Min(i + 1000, totalRows);

				for (int j = i; j < batchEnd; j++)
				{
					var row = table.Data.Rows[j];
					var rowValues = new List<string>();

					foreach (DataColumn column in table.Data.Columns)
					{
						var value = row[column];
						rowValues.Add(FormatSqlValue(value, column.DataType, GetXL3Column(table, column)));
					}
					batchValues.Add($"({string.Join(", ", rowValues)})");
				}

				if (batchValues.Count > 0)
				{
					var valuesClause = string.Join(",\r\n", batchValues);
					var insertStatement = $@"INSERT INTO {tableName} ({columnList}) VALUES 
{valuesClause};
";
					if (hasIdentity)
					{
						insertStatement = $"SET IDENTITY_INSERT {tableName} ON;\r\n" + insertStatement + $"SET IDENTITY_INSERT {tableName} OFF;\r\n";
					}
					GenerateScript(insertStatement);
				}
			}
		}

		/// <summary>
		/// Turns one cell into a T-SQL literal. Null and DBNull become NULL, and the remaining
		/// checks pick a format by the CLR type.
		/// </summary>
		private string FormatSqlValue(object value, Type dataType, XL3Column xl3col)
		{
			if (value == null || value == DBNull.Value)
				return "NULL";

			// A string stored in a DateTime column is parsed with the current culture and
			// re-emitted in ISO form. Text that doesn't parse falls through as a quoted string.
			if (dataType == typeof(string) && xl3col.DataType == "DateTime")
			{
				if (value is string str && DateTime.TryParse(str, out var date))
				{
					value = date;
					dataType = typeof(DateTime);
				}
			}
			// Embedded quotes are doubled, so O'Neil becomes 'O''Neil'.
			if (dataType == typeof(string) || dataType == typeof(char))
				return "'" + value.ToString().Replace("'", "''") + "'";

			if (dataType == typeof(DateTime))
			{
				var dateTime = (DateTime)value;
				// The ISO 8601 form with a T separator and milliseconds is read the same way
				// whatever the server's language or date-format settings.
				return "'" + dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
			}

			// Booleans are emitted as 1 or 0, which a BIT column accepts.
			if (dataType == typeof(bool))
				return (bool)value ? "1" : "0";

			if (dataType == typeof(byte[]))
			{
				var bytes = (byte[])value;
				// Bytes 0x0A and 0xFF become the binary literal 0x0AFF.
				return "0x" + BitConverter.ToString(bytes).Replace("-", "");
			}

			// Integral types only. Decimal, double and float are handled further down with the
			// invariant culture.
			if (IsNumericType(dataType))
				return value.ToString();

			// Handle other data types
			if (dataType == typeof(Guid))
				return "'" + value.ToString() + "'";

			if (dataType == typeof(DateTimeOffset))
			{
				var dateTimeOffset = (DateTimeOffset)value;
				// The zzz part keeps the offset, such as +02:00.
				return "'" + dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + "'";
			}

			if (dataType == typeof(TimeSpan))
			{
				var timeSpan = (TimeSpan)value;
				// The hh specifier covers only the hours component, so 1.02:03:04 becomes
				// '02:03:04.000'.
				return "'" + timeSpan.ToString(@"hh\:mm\:ss\.fff") + "'";
			}

			// The invariant culture makes the decimal separator a dot whatever the machine's
			// locale; the same applies to double and float below.
			if (dataType == typeof(decimal))
				return ((decimal)value).ToString(CultureInfo.InvariantCulture);

			if (dataType == typeof(double))
				return ((double)value).ToString(CultureInfo.InvariantCulture);

			if (dataType == typeof(float))
				return ((float)value).ToString(CultureInfo.InvariantCulture);

			// Default fallback
			return "'" + value.ToString().Replace("'", "''") + "'";
		}

		/// <summary>
		/// Covers the signed and unsigned integer types from 8 to 64 bits.
		/// </summary>
		private bool IsNumericType(Type type)
		{
			return type == typeof(int) || type == typeof(long) || type == typeof(short) ||
				   type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) ||
				   type == typeof(ushort) || type == typeof(sbyte);
		}

		/// <summary>
		/// For ["[Id]","[Code]"] this yields target.[Id] = source.[Id] AND target.[Code] =
		/// source.[Code].
		/// </summary>
		private string BuildJoinCondition(List<string> pkColumns, string targetAlias, string sourceAlias)
		{
			var conditions = pkColumns.Select(col => $"{targetAlias}.{col} = {sourceAlias}.{col}");
			return string.Join(" AND ", conditions);
		}

		/// <summary>
		/// For columns [Id] and [Name], with [Id] excluded, this yields [Name] = source.[Name]. The
		/// second list holds both key and identity columns.
		/// </summary>
		private string BuildUpdateSetClause(List<string> allColumns, List<string> pkColumns)
		{
			// Don't update primary key columns in the UPDATE clause
			var nonPkColumns = allColumns.Where(col => !pkColumns.Contains(col));
			// When every column is excluded, all columns are used instead, so the SET clause is
			// never empty.
			if (!nonPkColumns.Any())
				nonPkColumns = allColumns; // If all columns are PK, update them all (won't hurt)

			var updates = nonPkColumns.Select(col => $"{col} = source.{col}");
			return string.Join(", ", updates);
		}

		/// <summary>
		/// Prefixes each column with source. to form the VALUES list of the MERGE insert branch.
		/// </summary>
		private string BuildSourceColumns(List<string> columns)
		{
			var sourceColumns = columns.Select(col => $"source.{col}");
			return string.Join(", ", sourceColumns);
		}

		/// <summary>
		/// Indexes whose names start with PK_ are skipped, since primary keys come from the table
		/// script. Every other index is dropped if present and then created again, so changes to
		/// its definition take effect.
		/// </summary>
		private void CheckIndexes(string tblName, XL3IndexCollection indexes)
		{
			foreach (var index in indexes.Where(ix => !ix.Name.StartsWith("PK_")))
			{
				var columnIndex = @"
IF EXISTS (
    SELECT 1
    from sys.indexes
    where name = '" + index.Name + @"' and object_id = object_id('" + tblName + @"')
)
DROP INDEX " + index.Name + " ON " + tblName + @";

IF NOT EXISTS (
    SELECT 1
    from sys.indexes
    where name = '" + index.Name + @"' and object_id = object_id('" + tblName + @"')
)
CREATE " + (index.IsUnique ? "UNIQUE" : "") + " " + (index.IsClustered ? "CLUSTERED" : "NONCLUSTERED") + @" INDEX [" + index.Name + "] ON " + tblName + " (" + GetColumnsForIndex(index) + ");";
				GenerateScript(columnIndex);
			}
		}

		/// <summary>
		/// An index on Name ascending and Id descending yields "Name ASC,Id DESC".
		/// </summary>
		private string GetColumnsForIndex(XL3Index index)
		{
			List<string> columns = new List<string>();
			foreach (XL3IndexColumn column in index.Columns)
			{
				columns.Add(column.Name + " " + (column.Descending ? "DESC" : "ASC"));
			}
			return StringExtensions.Join(columns, ",");
		}

		/// <summary>
		/// Grants on a table, view, function or procedure, guarded by a sys.objects lookup on name
		/// and schema.
		/// </summary>
		private bool CheckPermissionsOnObject(string name, string schema, XL3PermissionCollection permissions)
		{
			return CheckPermissions(permissions, (string role, string allpermissions) =>
			@"GO
IF EXISTS(SELECT
OBJECT_NAME(o.object_id) AS ObjectName,
o.type_desc AS ObjectType,
s.name AS SchemaName
FROM sys.objects o
JOIN sys.schemas s ON o.schema_id = s.schema_id
WHERE o.name = '" + name + @"'
AND s.name = '" + schema + @"')
BEGIN
GRANT " + allpermissions + @"
ON [" + schema + @"].[" + name + @"] TO " + role + @"
END");
		}

		/// <summary>
		/// Uses the same grant flow as objects, but checks sys.types and targets
		/// TYPE::[schema].[name], the form required for table types.
		/// </summary>
		private bool CheckPermissionsOnType(string name, string schema, XL3PermissionCollection permissions)
		{
			return CheckPermissions(permissions, (string role, string allpermissions) =>
			@"GO
IF EXISTS(SELECT 1
FROM sys.types t
JOIN sys.schemas s ON t.schema_id = s.schema_id
WHERE t.name = '" + name + @"'
AND s.name = '" + schema + @"')
BEGIN
GRANT " + allpermissions + @"
ON TYPE::[" + schema + @"].[" + name + @"] TO " + role + @"
END");
		}

		/// <summary>
		/// For each role, the permission string is tested against six permissions. The set's true
		/// boolean properties are then read by reflection, so a set holding Select and Execute
		/// yields their property names joined by ", " for the GRANT list. The callback turns role
		/// and list into the final script.
		/// </summary>
		private bool CheckPermissions(XL3PermissionCollection rolePermissions, Func<string, string, string> getScriptForRole)
		{
			var altered = false;
			foreach (XL3Permission rolePermission in rolePermissions)
			{
				var permissions = new ObjectPermissionSet();
				CheckAndAddPermission(permissions, rolePermission.Permssion, ObjectPermission.Execute);
				CheckAndAddPermission(permissions, rolePermission.Permssion, ObjectPermission.Insert);
				CheckAndAddPermission(permissions, rolePermission.Permssion, ObjectPermission.Update);
				CheckAndAddPermission(permissions, rolePermission.Permssion, ObjectPermission.Delete);
				CheckAndAddPermission(permissions, rolePermission.Permssion, ObjectPermission.Control);
				CheckAndAddPermission(permissions, rolePermission.Permssion, ObjectPermission.Select);

				var allpermissions = string.Join(", ", permissions
						.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
						.Where(p => p.PropertyType == typeof(bool))
						.Where(p => (bool)p.GetValue(permissions))
						.Select(p => p.Name));

				var script = getScriptForRole(rolePermission.Role, allpermissions);
				GenerateScript(script);
			}
			return altered;
		}

		/// <summary>
		/// Membership is a substring test: perm must contain the text that
		/// ObjectPermissionSet.ToString gives for a set holding only this permission.
		/// </summary>
		private void CheckAndAddPermission(ObjectPermissionSet set, string perm, ObjectPermission objectPermission)
		{
			var temp = new ObjectPermissionSet();
			temp.Add(objectPermission);
			if (perm.Contains(temp.ToString())) set.Add(objectPermission);
		}

		/// <summary>
		/// Each SortOrder becomes one more than the highest SortOrder among objects whose names
		/// appear in its body, or 0 if there are none. If B's body mentions A with SortOrder 0, B
		/// gets 1. Matching is case-insensitive substring search, and objects are updated in list
		/// order.
		/// </summary>
		private void UpdateSortOrder(IList<XL3TextObject> objCollection)
		{
			foreach (var obj in objCollection)
			{
				obj.SortOrder = objCollection.Max(o => obj.TextBody.Contains(o.Name, StringComparison.InvariantCultureIgnoreCase) ? o.SortOrder + 1 : 0);
			}
		}

		private void GenerateScript(string script)
		{
			// Every fragment gets a leading space and its own GO line, so each call ends a batch
			// for sqlcmd and SSMS.
			_scriptContent.Append(" ");
			_scriptContent.AppendLine(script);
			_scriptContent.AppendLine("GO");
		}

		private void WriteScript()
		{
			var path = _path;
			// A relative path is resolved against the process's current working directory.
			if (!Path.IsPathRooted(_path))
			{
				path = Path.Combine(Environment.CurrentDirectory, path);
			}

			var dirPath = Path.GetDirectoryName(path);
			// Creates the target folder if needed. WriteAllText then replaces any existing file.
			if (!Directory.Exists(dirPath))
			{
				Directory.CreateDirectory(dirPath);
			}

			File.WriteAllText(path, _scriptContent.ToString());
		}

		/// <summary>
		/// Maps the three Max type names to T-SQL syntax, such as VarCharMax to VarChar(Max). Any
		/// other name passes through unchanged.
		/// </summary>
		private string GetDataType(string dType)
		{
			switch (dType)
			{
				case "VarBinaryMax":
					return "VarBinary(Max)";
				case "VarCharMax":
					return "VarChar(Max)";
				case "NVarCharMax":
					return "NVarChar(Max)";
				default:
					return dType;
			}
		}
	}
}
