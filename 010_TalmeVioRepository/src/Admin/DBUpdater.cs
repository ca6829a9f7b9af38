/*
 * Brings a SQL Server database in line with an XL3Database model built from
 * XL3Database.DatabaseXML, creating or altering each object through SQL Server Management Objects
 * (SMO). The abstract DBUpdater fixes the order of the work in CreateDatabase: database, schema,
 * roles, a few dropped views, tables, views, table types, functions, procedures and finally fixed
 * SQL commands, raising CreateDBProgress after each modelled object. DBUpdaterSQL supplies each
 * step by comparing the live object with its model entry, calling Create for a missing object and
 * Alter only when a Check helper reports a change. Its constructor must run first: it loads the
 * model, opens the server connection and looks up the database kept in _dtb, which every later
 * step reads.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using TalmeVio.Repository.Admin.DB;

namespace TalmeVio.Repository.Admin
{
    public class DBUpdaterSQL : DBUpdater
    {
        readonly SqlConnection _conn;
        readonly string _connectionString;
        readonly ServerConnection _serverConnection;
        readonly Server _server;
        /// <summary>
        /// Not readonly because CreateDBIfMissing replaces it with the database it creates.
        /// </summary>
        Database _dtb;
        public DBUpdaterSQL(string connString)
        {
            _conn = new SqlConnection(connString);
            _connectionString = connString;
            var sqlbuilder = new SqlConnectionStringBuilder(connString);
            // Loads the model and sets _database from the catalog named in the connection string;
            // this has to happen before the lookup below, which reads _database.
            XL3CreateDatabase(sqlbuilder.InitialCatalog);
            _serverConnection = new ServerConnection(_conn);
            _serverConnection.Connect();
            _server = new Server(_serverConnection);
            // The lookup happens once, here. A database that is missing is left null here and is
            // set by CreateDBIfMissing when it creates it.
            _dtb = _server.Databases[_database];
        }

        /// <summary>
        /// Creates the database named by _database only when the server does not list it; an
        /// existing database is left as found.
        /// </summary>
        protected override void CreateDBIfMissing()
        {
            if (!_server.Databases.Contains(_database))
            {
                _dtb = new Database(_server, _database);
                _server.Databases.Add(_dtb);
                _dtb.Create();
            }
        }

        protected override void CreateSchemaIfMissing()
        {
            // Ensures a schema named Role exists; like every later step it reads _dtb, so
            // CreateDBIfMissing must have run first.
            if (!_dtb.Schemas.Contains("Role")) 
            {
                var schema = new Schema(_dtb, "Role");
                _dtb.Schemas.Add(schema);
                schema.Create();
                
            }
        }

        /// <summary>
        /// Roles are matched by name only, and an existing role is not changed.
        /// </summary>
        protected override void CreateDBRoleIfMissing(XL3Role role)
        {
            if (!_dtb.Roles.Contains(role.Name))
            {
                var dtbrole = new DatabaseRole(_dtb, role.Name);
                _dtb.Roles.Add(dtbrole);
                dtbrole.Create();
            }
        }

        /// <summary>
        /// Looks the view up by name alone, without a schema, and drops it only if found, so a view
        /// that is already gone is not an error.
        /// </summary>
        protected override void DropViews(string v)
        {
            if (_dtb.Views.Contains(v))
                _dtb.Views[v].Drop();
        }

        protected override void CreateOrAlterTables(XL3Table table)
        {
            Microsoft.SqlServer.Management.Smo.Table tableObj;
            var create = false;
            // A table is matched by name and schema; an existing one is altered only when
            // CheckColumns changed at least one column, so an unchanged table gets no ALTER.
            if (_dtb.Tables.Contains(table.Name, table.Schema))
            {
                tableObj = _dtb.Tables[table.Name, table.Schema];
                if (CheckColumns(tableObj, table.Columns)) tableObj.Alter();
            }                 
            else
            {
                tableObj = new Microsoft.SqlServer.Management.Smo.Table(_dtb, table.Name, table.Schema);
                _dtb.Tables.Add(tableObj);
                // Every model column is new here, so CheckColumns adds all of them before Create;
                // the table must exist before the permission, data, index and trigger steps below.
                CheckColumns(tableObj, table.Columns);
                tableObj.Create(); 
                create = true;             
            }
            CheckPermissions(tableObj, table.Permissions);
            // Seed rows are loaded only into a table created in this run, so running the update
            // again never inserts them a second time.
            if (table.Data != null && create)
            {
                using (var sqlCtrl = new SQLAdminController(_connectionString))
                using (var bulkCopy = new System.Data.SqlClient.SqlBulkCopy(sqlCtrl.Connection, System.Data.SqlClient.SqlBulkCopyOptions.KeepIdentity, null))
                {
                    foreach (DataColumn col in table.Data.Columns)
                    {
                        // Maps each DataTable column to the destination column of the same name,
                        // so the column order in the DataTable does not matter.
                        bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                    }
                    // Timeout in seconds for the whole bulk load.
                    bulkCopy.BulkCopyTimeout = 600;
                    // The destination is the bare table name, without the schema used to find the
                    // table above.
                    bulkCopy.DestinationTableName = table.Name;
                    bulkCopy.WriteToServer(table.Data);
                }
            }
            CheckIndexes(tableObj, table.Indexes);
            // Triggers are matched by name; an existing one is altered only when its header or
            // body text differs from the model.
            foreach (var trg in table.Triggers)
            {
                Trigger trigger;
                if (tableObj.Triggers.Contains(trg.Name))
                {
                    trigger = tableObj.Triggers[trg.Name];
                    if (CheckObjectText(trigger, trg)) trigger.Alter();
                }
                else
                {
                    trigger = new Trigger(tableObj, trg.Name);
                    tableObj.Triggers.Add(trigger);
                    trigger.TextBody = trg.TextBody;
                    trigger.TextHeader = trg.TextHeader;
                    trigger.Create();
                }
            }
        }

        /// <summary>
        /// Orders the model's views before they are created; see UpdateSortOrder(IList) for how the
        /// order is derived.
        /// </summary>
        protected override void UpdateSortOrder()
        {
            UpdateSortOrder(_db.Views);
        }

        protected override void CreateOrAlterViews(XL3TextObject view)
        {
            Microsoft.SqlServer.Management.Smo.View viewObj;
            if (_dtb.Views.Contains(view.Name, view.Schema))
            {
                viewObj = _dtb.Views[view.Name, view.Schema];
                if (CheckObjectText(viewObj, view)) viewObj.Alter();
            }
            else
            {
                viewObj = new Microsoft.SqlServer.Management.Smo.View(_dtb, view.Name, view.Schema);
                _dtb.Views.Add(viewObj);
                // The result is ignored here; the call only copies header and body onto the new
                // view before Create.
                CheckObjectText(viewObj, view);
                viewObj.Create();
            }
            // Permissions are granted whether the view was just created or already existed.
            CheckPermissions(viewObj, view.Permissions);
        }

        protected override void CreateUserDefinedTableType(XL3Table tabletype)
        {
            UserDefinedTableType udtt;
            // Table types are looked up by name alone, without a schema.
            if (_dtb.UserDefinedTableTypes.Contains(tabletype.Name))
            {
                udtt = _dtb.UserDefinedTableTypes[tabletype.Name];
                if (CheckColumns(udtt, tabletype.Columns))
                    udtt.Alter();
            }
            else
            {
                udtt = new UserDefinedTableType(_dtb, tabletype.Name);
                _dtb.UserDefinedTableTypes.Add(udtt);
                CheckColumns(udtt, tabletype.Columns);
                udtt.Create();
            }
            CheckPermissions(udtt, tabletype.Permissions);
        }

        protected override void UpdateSortOrderForFunction()
        {
            UpdateSortOrder(_db.Functions);
        }

        protected override void CreateOrAlterUserDefinedFunction(XL3TextObject func)
        {
            UserDefinedFunction udf;
            // Functions are looked up by name alone, without a schema, and altered only when their
            // text differs.
            if (_dtb.UserDefinedFunctions.Contains(func.Name))
            {
                udf = _dtb.UserDefinedFunctions[func.Name];
                if (CheckObjectText(udf, func)) udf.Alter();
            }
            else
            {
                udf = new UserDefinedFunction(_dtb, func.Name);
                _dtb.UserDefinedFunctions.Add(udf);
                udf.TextHeader = func.TextHeader;
                udf.TextBody = func.TextBody;
                udf.Create();
            }
            CheckPermissions(udf, func.Permissions);
        }

        protected override void CreateOrAlterProcedures(XL3TextObject proc)
        {
            StoredProcedure sp;
            // Procedures are matched by name and schema, unlike functions and table types.
            if (_dtb.StoredProcedures.Contains(proc.Name, proc.Schema))
            {
                sp = _dtb.StoredProcedures[proc.Name, proc.Schema];
                if (CheckObjectText(sp, proc)) sp.Alter();
            }
            else
            {
                sp = new StoredProcedure(_dtb, proc.Name, proc.Schema);
                _dtb.StoredProcedures.Add(sp);
                sp.TextHeader = proc.TextHeader;
                sp.TextBody = proc.TextBody;
                sp.Create();
            }
            CheckPermissions(sp, proc.Permissions);
        }

        /// <summary>
        /// Runs after every object exists, since it calls procedures that the earlier steps created
        /// or altered. It stamps XL3System with the assembly version, refreshes statistics around
        /// the two rebuild procedures and keeps the access-right rows current.
        /// </summary>
        protected override void ExecuteCommands()
        {
            using (var ctrl = new SQLAdminController(_connectionString))
            {
                ctrl.RunSQL($"UPDATE XL3System set cVersion = '{DatabaseVersion}', nScheduleUserID=-1");
                TryUpdateStats(ctrl);
                ctrl.RunSQL("exec ap_XL3_RebuildUserToGroups -1");
                ctrl.RunSQL("exec ap_XL3_RebuildFolderStructure -1");
                TryUpdateStats(ctrl);
                // The WHERE NOT EXISTS lets this insert add the 'V' row only once, however often
                // the update runs.
                ctrl.RunSQL("insert into XL3AccessRights select 'V','Write needs approval', 'Approved write' where not exists (select top 1 * from XL3AccessRights where cAccessRight = 'V')");
                ctrl.RunSQL("update XL3AccessRights set cDescription = 'Full control (create folders & approvals)' where cAccessRight = 'X'");
            }
        }

        /// <summary>
        /// Swallows every exception, so a failing sp_updatestats never stops ExecuteCommands from
        /// running its remaining commands.
        /// </summary>
        void TryUpdateStats(SQLAdminController ctrl)
        {
            try
            {
                ctrl.RunSQL("EXEC sp_updatestats");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For each model index, builds an unsaved Index when the table has none of that name and
        /// hands either case to CheckIndex, which does the actual drop and create.
        /// </summary>
        private void CheckIndexes(Microsoft.SqlServer.Management.Smo.Table t, XL3IndexCollection indexes)
        {
            foreach (var index in indexes)
            {
                Microsoft.SqlServer.Management.Smo.Index myindex;
                if (t.Indexes.Contains(index.Name))
                {
                    myindex = t.Indexes[index.Name];
                    CheckIndex(myindex, index, t);
                }
                else
                {
                    // This Index is never added to t.Indexes; having no indexed columns it always
                    // fails the column test in CheckIndex, which then creates a fresh index from
                    // the model.
                    myindex = new Microsoft.SqlServer.Management.Smo.Index(t, index.Name);
                    myindex.IsClustered = index.IsClustered;
                    myindex.IsUnique = index.IsUnique;
                    myindex.IndexKeyType = (IndexKeyType)index.IndexType;
                    CheckIndex(myindex, index, t);
                }
            }
        }

        /// <summary>
        /// An index is never altered in place: any difference in clustering, uniqueness, key type
        /// or columns drops it, when it exists on the server, and creates a new one from the model.
        /// </summary>
        private void CheckIndex(Microsoft.SqlServer.Management.Smo.Index i, DB.XL3Index index, SqlSmoObject parent)
        {
            var recreate = false;
            if (i.IsClustered != index.IsClustered) recreate = true;
            if (i.IsUnique != index.IsUnique) recreate = true;
            if ((int)i.IndexKeyType != index.IndexType) recreate = true;
            // Flags an indexed column that the model no longer lists; column order and sort
            // direction are not compared.
            foreach (Microsoft.SqlServer.Management.Smo.IndexedColumn col in i.IndexedColumns)
            {
                if (!index.Columns.Exists(ic => ic.Name == col.Name)) recreate = true;
            }
            // Flags the case where none of the model's columns is in the index, which also covers
            // a new Index with no columns.
            if (!index.Columns.Exists(ic => i.IndexedColumns.Contains(ic.Name))) recreate = true;
            if (recreate)
            {
                // An Index built in CheckIndexes was never created, so there is nothing to drop.
                if (i.State == SqlSmoState.Existing) i.Drop();
                i = new Microsoft.SqlServer.Management.Smo.Index(parent, index.Name);
                i.IsUnique = index.IsUnique;
                i.IsClustered = index.IsClustered;
                i.IndexKeyType = (IndexKeyType)index.IndexType;
                foreach (var col in index.Columns)
                {
                    // Columns are added in model order, each with its Descending flag.
                    var indexcol = new IndexedColumn(i, col.Name, col.Descending);
                    i.IndexedColumns.Add(indexcol);
                }
                i.Create();
            }
        }

        /// <summary>
        /// Copies any differing header or body text from the model onto the SMO object and returns
        /// true if anything changed, so callers know whether to call Alter. Example: same header
        /// but a changed body gives one copy and true.
        /// </summary>
        private bool CheckObjectText(ITextObject obj, XL3TextObject src)
        {
            var alter = false;
            if (obj.TextHeader != src.TextHeader)
            {
                obj.TextHeader = src.TextHeader;
                alter = true;
            }
            if (obj.TextBody != src.TextBody)
            {
                obj.TextBody = src.TextBody;
                alter = true;
            }
            return alter;
        }

        /// <summary>
        /// Grants each model permission the object does not already hold for that role; existing
        /// grants are never revoked. An entry counts as present when an existing grant has the same
        /// grantee and a PermissionType whose text equals the entry's permission string.
        /// </summary>
        private bool CheckPermissions(IObjectPermission obj, XL3PermissionCollection permissions)
        {
            bool alter = false;
            var objPerms = obj.EnumObjectPermissions();
            foreach (var perm in permissions)
            {
                if (objPerms.FirstOrDefault(p => p.Grantee == perm.Role && p.PermissionType.ToString() == perm.Permssion) == null)
                {
                    // Builds the set from the six permission kinds below, keeping each one whose
                    // text appears in the model string, so one entry can grant several kinds at
                    // once.
                    var permSet = new ObjectPermissionSet();
                    CheckAndAddPermission(permSet, perm.Permssion, Microsoft.SqlServer.Management.Smo.ObjectPermission.Execute);
                    CheckAndAddPermission(permSet, perm.Permssion, Microsoft.SqlServer.Management.Smo.ObjectPermission.Insert);
                    CheckAndAddPermission(permSet, perm.Permssion, Microsoft.SqlServer.Management.Smo.ObjectPermission.Update);
                    CheckAndAddPermission(permSet, perm.Permssion, Microsoft.SqlServer.Management.Smo.ObjectPermission.Delete);
                    CheckAndAddPermission(permSet, perm.Permssion, Microsoft.SqlServer.Management.Smo.ObjectPermission.Control);
                    CheckAndAddPermission(permSet, perm.Permssion, Microsoft.SqlServer.Management.Smo.ObjectPermission.Select);
                    obj.Grant(permSet, perm.Role);
                }
            }
            return alter;
        }

        /// <summary>
        /// Makes the SMO columns match the model and returns true when anything changed, so the
        /// caller knows to Alter, or has filled a new object before Create. Columns the model does
        /// not list are left untouched, apart from the special case below.
        /// </summary>
        private bool CheckColumns(TableViewTableTypeBase obj, XL3ColumnCollection cols)
        {
            var alter = false;
            // A table whose lowercased name is xl3schedulesubscription loses its cSubsribed column
            // if it still has one.
            if (obj.Name.ToLower() == "xl3schedulesubscription" && obj.Columns.Contains("cSubsribed"))
            {
                obj.Columns["cSubsribed"].Drop();
                alter = true;
            }

            foreach (var col in cols)
            {
                if (obj.Columns.Contains(col.Name))
                {
                    var column = obj.Columns[col.Name];
                    // ParseEnum turns the model's type name into SMO's SqlDataType for the
                    // comparison.
                    var type = col.DataType.ParseEnum<SqlDataType>();
                    if (column.DataType.SqlDataType != type)
                    {
                        column.DataType.SqlDataType = type;
                        alter = true;
                    }
                    if (column.DataType.MaximumLength != col.Length)
                    {
                        column.DataType.MaximumLength = col.Length;
                        alter = true;
                    }
                    if (column.DataType.NumericPrecision != col.Precision)
                    {
                        column.DataType.NumericPrecision = col.Precision;
                        alter = true;
                    }
                    if (column.DataType.NumericScale != col.Scale)
                    {
                        column.DataType.NumericScale = col.Scale;
                        alter = true;
                    }
                    if (column.Identity != col.Identity)
                    {
                        column.Identity = col.Identity;
                        alter = true;
                    }
                    if (column.IdentityIncrement != col.IdentityIncrement)
                    {
                        column.IdentityIncrement = col.IdentityIncrement;
                        alter = true;
                    }
                    if (column.IdentitySeed != col.IdentitySeed)
                    {
                        column.IdentitySeed = col.IdentitySeed;
                        alter = true;
                    }
                    if (column.Nullable != col.Nullable)
                    {
                        column.Nullable = col.Nullable;
                        alter = true;
                    }
                    // A non-empty model default adds a default constraint when the column has
                    // none; its text is then set, and alter raised, whenever it differs from the
                    // model.
                    if (!string.IsNullOrEmpty(col.DefaultConstraint))
                    {
                        if (column.DefaultConstraint == null) column.AddDefaultConstraint();
                        if (column.DefaultConstraint.Text != col.DefaultConstraint)
                        {
                            column.DefaultConstraint.Text = col.DefaultConstraint;
                            alter = true;
                        }
                    }
                    else if(column.DefaultConstraint != null)
                    {
                        // An empty model default removes the column's default; the constraint is
                        // dropped on the server only if it already exists there.
                        if (column.DefaultConstraint.State == SqlSmoState.Existing) column.DefaultConstraint.Drop();
                        alter = true;
                    }
                }
                else
                {
                    // A column the object lacks is built entirely from the model and added; the
                    // caller's Create or Alter writes it to the server.
                    var column = new Column(obj, col.Name);
                    column.DataType.SqlDataType = col.DataType.ParseEnum<SqlDataType>();
                    column.DataType.MaximumLength = col.Length;
                    column.DataType.NumericPrecision = col.Precision;
                    column.DataType.NumericScale = col.Scale;
                    column.Identity = col.Identity;
                    column.IdentityIncrement = col.IdentityIncrement;
                    column.IdentitySeed = col.IdentitySeed;
                    column.Nullable = col.Nullable;
                    if (!string.IsNullOrEmpty(col.DefaultConstraint))
                    {
                        column.AddDefaultConstraint();
                        column.DefaultConstraint.Text = col.DefaultConstraint;
                    }
                    obj.Columns.Add(column);
                    alter = true;
                }
            }
            return alter;
        }

        /// <summary>
        /// Adds objectPermission to set when the text of a one-item ObjectPermissionSet holding it
        /// occurs in perm; being a substring test, perm may list several permissions.
        /// </summary>
        private void CheckAndAddPermission(ObjectPermissionSet set, string perm, Microsoft.SqlServer.Management.Smo.ObjectPermission objectPermission)
        {
            var checks = new ObjectPermissionSet();
            checks.Add(objectPermission);
            if (perm.Contains(checks.ToString()))
                set.Add(objectPermission);
        }

        /// <summary>
        /// Gives each object a SortOrder one higher than the largest SortOrder among objects whose
        /// names occur in its body text, matched case-insensitively, or 0 if it names none. This is
        /// one pass in list order, reading SortOrder values as they stand at that moment. Example:
        /// with A at 0, view B mentioning A gets 1, and a later view C mentioning B gets 2; sorting
        /// ascending then creates A, B, C in that order.
        /// </summary>
        private void UpdateSortOrder(System.Collections.Generic.IList<XL3TextObject> objCollection)
        {
            foreach (var obj in objCollection)
            {
                obj.SortOrder = objCollection.Max(o => obj.TextBody.Contains(o.Name, StringComparison.InvariantCultureIgnoreCase) ? o.SortOrder + 1 : 0);
            }
        }
    }

    /// <summary>
    /// Holds the model and the fixed order of update steps; subclasses supply the database-specific
    /// work of each step.
    /// </summary>
    public abstract class DBUpdater
    {
        /// <summary>
        /// Model loaded by XL3CreateDatabase; null until that method has been called.
        /// </summary>
        protected XL3Database _db;
        protected string _database;
        /// <summary>
        /// Count of objects processed in the current run; CreateDatabase resets it.
        /// </summary>
        int _curProgress;
        protected abstract void CreateDBIfMissing();
        protected abstract void CreateSchemaIfMissing();
        protected abstract void CreateDBRoleIfMissing(XL3Role role);
        protected abstract void CreateOrAlterTables(XL3Table table);
        protected abstract void DropViews(string v);
        protected abstract void UpdateSortOrder();
        protected abstract void CreateOrAlterViews(XL3TextObject view);
        protected abstract void CreateUserDefinedTableType(XL3Table tabletype);
        protected abstract void UpdateSortOrderForFunction();
        protected abstract void CreateOrAlterUserDefinedFunction(XL3TextObject func);
        protected abstract void CreateOrAlterProcedures(XL3TextObject proc);
        protected abstract void ExecuteCommands();

        /// <summary>
        /// Loads the model from XL3Database.DatabaseXML and records the target database name;
        /// CreateDatabase relies on both, so this must be called first, as the DBUpdaterSQL
        /// constructor does.
        /// </summary>
        public void XL3CreateDatabase(string databaseName)
        {
            _db = new XL3Database(databaseName);
            _db.Xml = XL3Database.DatabaseXML;
            _database = databaseName;
        }

        /// <summary>
        /// Version of the assembly containing this code, written into XL3System by ExecuteCommands.
        /// </summary>
        public Version DatabaseVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public event EventHandler<ProgressEventArgs> CreateDBProgress;
        /// <summary>
        /// Reports the count before incrementing it, so the first event carries Current 0, with Max
        /// taken from the model's ObjectCount.
        /// </summary>
        private void OnProgress()
        {
            CreateDBProgress?.Invoke(this, new ProgressEventArgs(_curProgress++, _db.ObjectCount));
        }

        /// <summary>
        /// Each step creates what is missing and alters what differs, so the same sequence serves
        /// both a new and an existing database.
        /// </summary>
        public void CreateDatabase()
        {
            _curProgress = 0;
            CreateDBIfMissing();
            CreateSchemaIfMissing();
            foreach (var role in _db.Roles)
            {
                CreateDBRoleIfMissing(role);
                OnProgress();
            }
            // These four views are dropped by name before any table is touched.
            string[] v = new string[] { "XL3FoldersWithUserID", "XL3SchedulesWithUserID", "XL3SchedulesWithPermissions", "XL3UserToGroups" };
            foreach (var view in v) DropViews(view);
            foreach (var table in _db.Tables)
            {
                CreateOrAlterTables(table);
                OnProgress();
            }
            // Sort orders are worked out just before use, so a view that mentions another view is
            // created after it.
            UpdateSortOrder();
            foreach (var view in _db.Views.OrderBy(v => v.SortOrder))
            {
                CreateOrAlterViews(view);
                OnProgress();
            }
            foreach (var tabletype in _db.TableTypes)
            {
                CreateUserDefinedTableType(tabletype);
                OnProgress();
            }
            // Same ordering as for views, applied to functions before they are created.
            UpdateSortOrderForFunction();
            foreach (var func in _db.Functions.OrderBy(v => v.SortOrder))
            {
                CreateOrAlterUserDefinedFunction(func);
                OnProgress();
            }
            // Procedures are processed in model order, without sorting.
            foreach (var proc in _db.Procedures)
            {
                CreateOrAlterProcedures(proc);
                OnProgress();
            }
            ExecuteCommands();
        }
        /// <summary>
        /// Takes the same path as CreateDatabase.
        /// </summary>
        public void UpdateDatabase()
        {
            CreateDatabase();
        }

        /// <summary>
        /// Progress payload: Current is the zero-based index of the object just finished, Max the
        /// model's total object count.
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            public int Current { get; set; }
            public int Max { get; set; }
            public ProgressEventArgs(int cur, int max)
            {
                Current = cur;
                Max = max;
            }
        }
    }
}
