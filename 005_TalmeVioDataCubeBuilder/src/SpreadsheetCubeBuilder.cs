/*
 * Turns a worksheet table into a local OLAP cube file and returns a local-cube Connection to it.
 * BuildCube copies the table's values into a new workbook laid out as a header row, a data-type
 * indicator row and data rows. A numeric dummy column marks real rows with 0. It then adds
 * calendar data for time dimensions, formula columns for date levels and compound keys, and any
 * existing writeback rows. The saved temporary workbook feeds the cube: for server versions up to
 * 8.0 through an OLE DB connection string carrying CREATE CUBE and INSERT INTO, otherwise through
 * a blank cube file from resources plus generated XMLA Create and Process commands. A
 * MissingDataInfo object carries date coverage from the data step to the later steps, and
 * CreateCalculatedColumns rewrites the cloned cube's level fields, so the schema and query
 * generators must run after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Access;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Data.CubeBuilder
{
    /// <summary>
    /// Has no instance fields; the only state shared between calls is the static locale date-format
    /// characters, set once by InitNumberFormatVariables.
    /// </summary>
    public class SpreadsheetCubeBuilder : ISpreadsheetCubeBuilder
    {
        /// <summary>
        /// Versions that compare at or below Version(8, 0), such as 8.0 or 7.0, take the CREATECUBE
        /// path and have missing dates appended to the data sheet; 9.0 and above take the XMLA path
        /// with a separate calendar sheet.
        /// </summary>
        private static Boolean IsAS2000(Version v)
        {
            return v <= new Version(8, 0);
        }

        /// <summary>
        /// Works on a clone of the definition, so the added dummy field, the calculated fields and
        /// the rewritten level captions and keys land on clonedDb and its table. Step order
        /// matters: the dummy field must exist before data is inserted, CreateCalculatedColumns
        /// needs the MissingDataInfo from InsertData and the first free column after the dummy, and
        /// InsertWritebackData relies on the level fields rewritten there. The returned connection
        /// names the cube file, database and cube from the cube's connection settings.
        /// </summary>
        public Connection BuildCube(DataEngine de, Workbook book, TalmeVio.Model.CubeDefinition.Database db)
        {
            // Stays null until the workbook has been saved, so the finally block deletes nothing
            // when an earlier step throws.
            String filePath = null;
            try
            {
                // Clone because we're going to change it a little for creating the data
                // source in the temp file.
                var clonedDb = new TalmeVio.Model.CubeDefinition.Database();
                // The copy is made by assigning the definition's Xml to a new Database;
                // book.ReadCustomXml is held by the using scope only for that assignment.
                using (new UnknownElementReader(book.ReadCustomXml)) // Clone must keep (empty) elements intact, becuase we will read them later
                {
                    clonedDb.Xml = db.Xml;
                }

				// Every later step dereferences table, so the cloned data source has to be a
				// WorksheetTable; any other source type leaves table null and the next line
				// throws.
				var table = clonedDb.DataSource as WorksheetTable;

				// Create the new workbook.
                var newbook = table.TableRange.Worksheet.Workbook.CreateNewWorkbook();
				// All data, the dummy column and the main-sheet formula columns go on this first
				// sheet; its name later forms the "[Name$]" table in queries and the table IDs in
				// the XMLA.
				var sheet = newbook.Worksheets[0];

                // Probes the locale's date format letters on the first cell of the new sheet
                // before any values are written; the probe only runs on the first call in the
                // process.
                InitNumberFormatVariables(sheet.Cells[0, 0]);
                
                // Determine the header and dummy index. For the AS 2005 local cube to work, we need to add a
                // pointless BUT NUMERIC column. That's what the dummy column is.
                const int HeaderRow = 0;
				// Row 0 holds field names, row 1 holds one sample value per field type with 1 in
				// the dummy column, and data starts at row 2; queries keep only rows whose dummy
				// value is 0, which drops row 1.
				const int DummyRow = 1;
				int DataRow = DummyRow + 1;

				// Add the data type indicator row
                int DummyColumnIndex = InsertDataTypeIndicatorRow(table.Fields, sheet, HeaderRow, DummyRow);

                // Insert the data.
                MissingDataInfo missingData;
				// Copies the table's values below the indicator row, records the date range of
				// each time source field (writing missing dates under the data on the CREATECUBE
				// path) and sets the dummy column to 0 for the data rows plus any appended rows.
				// The returned range covers only the copied values, not the appended rows or the
				// dummy column.
				Range dataDestRange = InsertData(DummyColumnIndex, table, sheet, DataRow, clonedDb, out missingData);

                // Check that date text fields have quotes, or we're in trouble later.
                // For some reason this screws up measures too, so exclde those fields.
                CheckText(clonedDb.Cube, table.Fields, dataDestRange);

                // Now, put the calculated columns in after the dummy column
				// Also, need to remove the hashsigns from the fields
				CreateCalculatedColumns(clonedDb, dataDestRange, missingData, sheet, HeaderRow, DummyRow, DataRow, DummyColumnIndex + 1, table.Fields);

                // And finally the writeback data space
                // for AS 2000, we cant create tables dynamically, so we have to manage the space in advance
				InsertWritebackData(table.Fields, clonedDb.WritebackSource as WorksheetTable, sheet, DataRow, table.DataRange.RowCount, clonedDb.Cube, missingData);

				// Save the file to a temp file. Reload it and then delete it.
				String tempPath = Path.GetTempPath();
				// A GUID name keeps separate builds from sharing a temporary file; no extension is
				// given here, so the path actually written is read back from FullName after
				// SaveAs.
				String tempName = Guid.NewGuid().ToString();
				String fullTempFilePath = Path.Combine(tempPath, tempName);

                // Xlsx is chosen whenever the workbook supports it; the saved file's extension
                // later selects the ACE provider for .xlsx or the Jet provider for .xls in
                // GetConnectionString, which rejects any other extension.
                ExcelFileFormats ff = newbook.SupportsExcelFileFormat(ExcelFileFormats.Xlsx) ? ExcelFileFormats.Xlsx : ExcelFileFormats.Xls;
                newbook.SaveAs(fullTempFilePath, ff);
				// filePath is the name the workbook reports after saving rather than
				// fullTempFilePath, and its extension is what GetConnectionString tests.
				filePath = newbook.FullName;
				// The sheet name is kept as a string because the workbook and its sheets are
				// closed just below.
				String sheetName = sheet.Name;

                // The workbook is closed and disposed before the cube builders open the saved file
                // through OLE DB, and newbook is cleared so nothing below reaches the closed
                // object.
                newbook.Close();
                using (newbook) { }
                newbook = null;

                // Now create the cube data file
                if (IsAS2000(clonedDb.ServerVersion))
                {
                    // This path builds the cube through an OLE DB connection string and swallows
                    // its errors, so a failure here does not stop the connection from being
                    // returned.
                    CreateAS2000LocalCubeFile(clonedDb, filePath, table, missingData, sheetName);
                }
                else
                {
                    // Any exception thrown while writing, creating or processing the cube
                    // propagates out of BuildCube, and the finally block still deletes the
                    // temporary workbook.
                    CreateAS2005LocalCubeFile(de, clonedDb, table, filePath, sheetName, missingData);
                }

                // Now create a connection
				var conn = new Connection(ConnectionType.AnalysisServicesLocalCube, clonedDb.Cube.Connection.Server.Value, clonedDb.Cube.Connection.Database.Value, clonedDb.Cube.Connection.Cube.Value);
				// XL3_SERVER_CAPTION holds the source table range's address and XL3_DB_GUID the
				// cube's Guid; UpdateExistingConnections matches workbook connections by that GUID
				// and copies the caption across.
				conn.Properties["XL3_SERVER_CAPTION"] = table.TableRange.GetAddress(true, true, true);
				conn.Properties["XL3_DB_GUID"] = clonedDb.Cube.Guid.ToString();
				conn.WritebackType = ConnectionWritebackType.Worksheet;

                return conn;
            }
            finally
            {
                // Shut the workbook. Delete file
                if (!String.IsNullOrEmpty(filePath))
                    if (System.IO.File.Exists(filePath))
                    {
                        // A file that cannot be deleted is left behind silently; the delete error
                        // is not allowed to replace the method's result or exception.
                        try { System.IO.File.Delete(filePath); }
                        catch { }
                    }
            }
        }

        /// <summary>
        /// Here db.Cube.Connection.Server.Value is a file path: any existing file there is deleted
        /// and a blank cube file from resources is written in its place, chosen by the server's
        /// major version. The connection uses that file as its server with no database or cube, and
        /// Create must run before Process because Process refers to the database ID that Create
        /// defines. The finally block closes connections through CheckAndCloseConnections even when
        /// a command fails.
        /// </summary>
        private void CreateAS2005LocalCubeFile(DataEngine de, TalmeVio.Model.CubeDefinition.Database db, WorksheetTable Table, String FilePath, String SheetName, MissingDataInfo MissingData)
        {
            try
            {
                //
                // Write the blank AS2005 File
                //
                if (System.IO.File.Exists(db.Cube.Connection.Server.Value))
                {
                    System.IO.File.Delete(db.Cube.Connection.Server.Value);
                }
                // Major 9 gets the AS2005Blank resource; any other major, such as 10 or 11, gets
                // AS2008Blank. Versions at or below 8.0 never reach this method.
                switch (db.ServerVersion.Major)
                {
                    case 9: System.IO.File.WriteAllBytes(db.Cube.Connection.Server.Value, Properties.Resources.AS2005Blank); break;
                    default: System.IO.File.WriteAllBytes(db.Cube.Connection.Server.Value, Properties.Resources.AS2008Blank); break;
                }

                // Create a connection to this file, using the file as the server
                var conn = new Connection(ConnectionType.AnalysisServicesLocalCube, db.Cube.Connection.Server.Value, null, null);

                // Execute the create command
                // Note: can't bind server and database in the connection without having
                // the cube defined.
                var create_xmla = new MdxInstruction(GetCreateXmla(db, Table, FilePath, SheetName, MissingData).OuterXml);

                // One XMLA Create command defines the database, dimensions, cube, measure group,
                // partition, data source and data source view from the cloned definition.
                de.ExecuteNonQuery(conn, create_xmla);

                // Execute the process command
                var process_xmla = new MdxInstruction(GetProcessXmla(db).OuterXml);

                // Processes the whole database with ProcessFull, reading rows from the temporary
                // workbook through the data source that Create defined.
                de.ExecuteNonQuery(conn, process_xmla);
            }
            finally
            {
                // Need to physically close connection, so the file is released.
                de.CheckAndCloseConnections();
            }
        }

        /// <summary>
        /// Builds an XMLA Delete command for the database whose ID is the cube connection's
        /// database name, the same ID that GetCreateXmla assigns.
        /// </summary>
        private static XmlDocument GetDropXmla(TalmeVio.Model.CubeDefinition.Database db)
        {
            var doc = new XmlDocument();
            var create = doc.CreateElement("Delete");
            doc.AppendChild(create);
            create.SetAttribute("xmlns", "http://schemas.microsoft.com/analysisservices/2003/engine");

            var obj = AddChild(doc, create, "Object");
            AddChild(doc, obj, "DatabaseID", db.Cube.Connection.Database.Value);

            return doc;
        }

        /// <summary>
        /// Set once and never cleared, so the date format letters found on the first call are
        /// reused for every later build in the process.
        /// </summary>
        static bool InitedNumberFormatVariables = false;
        /// <summary>
        /// Localized letters for year, month and day, spliced into TEXT formulas by
        /// GetDateCalcFormula; they keep the default char value until InitNumberFormatVariables has
        /// run.
        /// </summary>
        static char YearFormatChar;
        static char MonthFormatChar;
        static char DayFormatChar;
        /// <summary>
        /// Finds the locale's date format letters by setting the cell's format to the fixed pattern
        /// "yyyy-mm-dd", reading back its localized form and restoring the previous format.
        /// Positions 0, 5 and 8 of the localized text are taken as the year, month and day letters;
        /// with an English locale that gives 'y', 'm' and 'd'. This relies on the localized pattern
        /// keeping the same four, two and two letter layout with one-character separators.
        /// </summary>
        private static void InitNumberFormatVariables(TalmeVio.Model.Range cell)
        {
            // If we've done it, nothing to do.
            if (InitedNumberFormatVariables)
            {
                return;
            }

            // Work out the locale's date separator char.
            string numfmt = cell.NumberFormat;
            // The cell's own format is saved first and put back right after the read, so the probe
            // leaves no visible change on the cell.
            cell.NumberFormat = "yyyy-mm-dd";
            string tempfmt = cell.NumberFormatLocal;
            cell.NumberFormat = numfmt;

            // got it.
            YearFormatChar = tempfmt[0];
            MonthFormatChar = tempfmt[5];
            DayFormatChar = tempfmt[8];
            
            // don't do it again.
            InitedNumberFormatVariables = true;
        }

        /// <summary>
        /// Builds a single OLE DB connection string for the MSOLAP provider. Its CREATECUBE part
        /// defines the cube, and its INSERTINTO part names the cube's columns followed by a SELECT
        /// over the temporary workbook. Nothing is executed on the connection besides opening and
        /// closing it. Any exception from opening is caught and discarded, so a failed build only
        /// shows up later when the cube file is used.
        /// </summary>
        private void CreateAS2000LocalCubeFile(TalmeVio.Model.CubeDefinition.Database db, String FilePath, WorksheetTable Table, MissingDataInfo MissingData, String SheetName)
        {
            // Get the connection to pass through to the mdx
            var ConnectionString = GetConnectionString(FilePath);

            // Create the query that will be inserted into the mdx
            var SelectStatement = new StringBuilder();
            // Selects, in the same order AddInsertFields lists them, each non-All level's caption
            // and key columns, its property columns and each measure column. For a sheet named
            // Data the FROM part reads "From [Data$] Where
            // [Data$].[__XL3_DUMMY_COLUMN_INDICATOR__] = 0", which skips the indicator row.
            SelectStatement.AppendLine("Select ");
            AddSelectFields(SelectStatement, db.Cube, SheetName);
            SelectStatement.AppendLine(" From [" + SheetName + "$] Where [" + SheetName + "$].[" + DummyColumnName + "] = 0");
            var querystr = SelectStatement.ToString();

            var mdx = new StringBuilder();

            // For a server with major version 8 GetProviderVersion returns "2", giving
            // "Provider=MSOLAP.2"; Data Source is the cube file path from the cube's connection
            // settings.
            mdx.AppendLine("Provider=MSOLAP." + GetProviderVersion(db.ServerVersion) + ";Data Source=" + db.Cube.Connection.Server.Value + ";");
            // SOURCE_DSN carries the relational connection string for the temporary workbook,
            // wrapped in double quotes because that string holds its own semicolons.
            mdx.AppendLine("SOURCE_DSN=\"" + ConnectionString + "\";");

            mdx.AppendLine("CREATECUBE=CREATE CUBE [" + db.Cube.Connection.Cube.Value + "] (");

            // sep starts empty and is passed by ref through the dimension, measure and
            // calculated-measure writers, so only the first item of the whole CREATE CUBE list is
            // written without a leading comma.
            string sep = "";
            // Blank-named members are hidden only when missing dates were appended under the data,
            // because those extra rows leave the other copied columns empty.
            bool HideBlankMembers = GetMaxAddedRows(MissingData) > 0;
            AddDimensions(mdx, db.Cube, HideBlankMembers, ref sep);
            AddMeasures(mdx, db.Cube, Table.Fields, ref sep);

            AddCalculatedMeasures(mdx, db.Cube, ref sep, db.ServerVersion);

            mdx.AppendLine(");");
            // The INSERT INTO list and the SELECT list come from two walks over the same
            // dimensions, hierarchies, levels, properties and measures, so the n-th target lines
            // up with the n-th selected column; each non-All level contributes NAME and KEY,
            // matching caption and key.
            mdx.AppendLine("INSERTINTO=INSERT INTO [" + db.Cube.Connection.Cube.Value + "] (");
            AddInsertFields(mdx, db.Cube);
            mdx.AppendLine(")");

            mdx.AppendLine(querystr);
            mdx.AppendLine(";");

            // Connect to it
            using (var conn = new System.Data.OleDb.OleDbConnection(mdx.ToString()))
            {
                // Open is followed at once by Close; any failure is swallowed and the cube file is
                // left as the provider leaves it.
                try
                {
                    // If it fails, it'll stay marked as fail, because we don't remove the file.
                    conn.Open();
                    conn.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Chooses the provider from the file extension, compared in lower case: ".xlsx" or ".XLSX"
        /// gives the ACE 12.0 provider with Excel 12.0 Xml properties, and ".xls" gives the Jet 4.0
        /// provider with Excel 8.0 properties. Any other extension, including none, throws
        /// ArgumentException, which on either build path propagates out of BuildCube.
        /// </summary>
        private static string GetConnectionString(String FilePath)
        {
            if (System.IO.Path.GetExtension(FilePath).ToLower() == ".xlsx")
            {
                return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + FilePath + ";Extended Properties=Excel 12.0 Xml;";
            }
            else if (System.IO.Path.GetExtension(FilePath).ToLower() == ".xls")
            {
                return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + FilePath + ";Extended Properties=Excel 8.0;";
            }
            else
            {
                throw new ArgumentException("Must be xls or xlsx file.");
            }
        }

        /// <summary>
        /// Creates the element through the owning document and appends it as the last child, so
        /// elements come out in the order the builders call this.
        /// </summary>
        private static XmlElement AddChild(XmlDocument doc, XmlElement parent, String name)
        {
            var child = doc.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        /// <summary>
        /// The text goes in through InnerText, so it is written as escaped character data rather
        /// than parsed as markup.
        /// </summary>
        private static XmlElement AddChild(XmlDocument doc, XmlElement parent, String name, String innerText)
        {
            var child = AddChild(doc, parent, name);
            child.InnerText = innerText;
            return child;
        }

        /// <summary>
        /// Creates the element with an explicit prefix and namespace URI; used for the XML Schema,
        /// diffgram and msdata parts of the data source view, where the prefix must appear in the
        /// output.
        /// </summary>
        private static XmlElement AddChildWithNamespace(XmlDocument doc, XmlElement parent, String prefix, String name, String ns)
        {
            var child = doc.CreateElement(prefix, name, ns);
            parent.AppendChild(child);
            return child;            
        }

        private static XmlElement AddChildWithNamespace(XmlDocument doc, XmlElement parent, String prefix, String name, String ns, String innerText)
        {
            var child = AddChildWithNamespace(doc, parent, prefix, name, ns);
            child.InnerText = innerText;
            return child;
        }

        /// <summary>
        /// A Batch holds one Parallel block with a single Process command of type ProcessFull for
        /// the database named in the cube's connection, with WriteBackTableCreation set to
        /// UseExisting. The namespace declarations are written as plain attributes on Process.
        /// </summary>
        private XmlDocument GetProcessXmla(TalmeVio.Model.CubeDefinition.Database db)
        {
            var doc = new XmlDocument();
            var batch = doc.CreateElement("Batch");
            doc.AppendChild(batch);
            batch.SetAttribute("xmlns", "http://schemas.microsoft.com/analysisservices/2003/engine");

            var parallel = AddChild(doc, batch, "Parallel");
            var process = AddChild(doc, parallel, "Process");
            process.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            process.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            process.SetAttribute("xmlns:ddl2", "http://schemas.microsoft.com/analysisservices/2003/engine/2");
            process.SetAttribute("xmlns:ddl2_2", "http://schemas.microsoft.com/analysisservices/2003/engine/2/2");
            process.SetAttribute("xmlns:ddl100_100", "http://schemas.microsoft.com/analysisservices/2008/engine/100/100");

            var obj = AddChild(doc, process, "Object");
            AddChild(doc, obj, "DatabaseID", db.Cube.Connection.Database.Value);
            AddChild(doc, process, "Type", "ProcessFull");
            AddChild(doc, process, "WriteBackTableCreation", "UseExisting");

            return doc;
        }

        /// <summary>
        /// The database name doubles as the ID and name of the data source, the data source view
        /// and the schema, and as the DataSourceViewID in dimension, partition and cube sources;
        /// these references resolve only because they all come from this method.
        /// </summary>
        static String GetDataSourceName(TalmeVio.Model.CubeDefinition.Database db)
        {
            return db.Cube.Connection.Database.Value;
        }

        /// <summary>
        /// A level captioned "Month" becomes attribute "Month_Attribute". The same name serves as
        /// the attribute ID in the database dimension, the cube dimension, the measure group
        /// dimension and relationship references, so level captions need to be distinct within a
        /// dimension for the IDs to stay unique.
        /// </summary>
        static String GetLevelAttributeName(Level lvl)
        {
            return lvl.Caption + "_Attribute";
        }

        /// <summary>
        /// Builds one Create command holding the whole database definition. Cross references are by
        /// name: cube and measure group dimension IDs are dimension captions, and the measure
        /// group, partition and cube IDs are the cube name. Table IDs are sheet names with
        /// DollarAsHexSuffix, and data source IDs come from GetDataSourceName. Dimensions are
        /// emitted before Cubes, and DataSources and DataSourceViews are appended after Cubes.
        /// </summary>
        private XmlDocument GetCreateXmla(TalmeVio.Model.CubeDefinition.Database db, WorksheetTable Table, String FilePath, String SheetName, MissingDataInfo MissingData)
        {
            var doc = new XmlDocument();
            var create = doc.CreateElement("Create");

            doc.AppendChild(create);
            create.SetAttribute("xmlns", "http://schemas.microsoft.com/analysisservices/2003/engine");

            var objdef = AddChild(doc, create, "ObjectDefinition");

            var database = AddChild(doc, objdef, "Database");
            database.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            database.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            database.SetAttribute("xmlns:ddl2", "http://schemas.microsoft.com/analysisservices/2003/engine/2");
            database.SetAttribute("xmlns:ddl2_2", "http://schemas.microsoft.com/analysisservices/2003/engine/2/2");
            database.SetAttribute("xmlns:ddl100_100", "http://schemas.microsoft.com/analysisservices/2008/engine/100/100");

            AddChild(doc, database, "ID", db.Cube.Connection.Database.Value);
            AddChild(doc, database, "Name", db.Cube.Connection.Database.Value);
            AddLanguageAndCollation(doc, database);

			// Impersonation mode Default is set on the database here and again on the data source
			// in AddDataSources.
			var impersonation = AddChild(doc, database, "DataSourceImpersonationInfo");
			AddChild(doc, impersonation, "ImpersonationMode", "Default");

            var dimensions = AddChild(doc, database, "Dimensions");
            // One database dimension per cube dimension, bound to the data source view; levels
            // joined to a calendar sheet are bound to that sheet's table instead of the main
            // sheet.
            foreach (var dim in db.Cube.Dimensions)
            {
                AddDimensionToDatabase(doc, dimensions, db, dim, SheetName, Table.Fields, MissingData);
            }

            var cubes = AddChild(doc, database, "Cubes");

			// Exactly one cube and one measure group are created, both using the cube's name as ID
			// and name, so every measure shares a single fact table and partition.
			var cube = AddChild(doc, cubes, "Cube");
			AddChild(doc, cube, "ID", db.Cube.Connection.Cube.Value);
			AddChild(doc, cube, "Name", db.Cube.Connection.Cube.Value);
            AddLanguageAndCollation(doc, cube);

			var cubedims = AddChild(doc, cube, "Dimensions");
            foreach (var dim in db.Cube.Dimensions)
            {
                AddDimensionToCube(doc, cubedims, db, dim);
            }

			var measgrps = AddChild(doc, cube, "MeasureGroups");
			var measgrp = AddChild(doc, measgrps, "MeasureGroup");
			AddChild(doc, measgrp, "ID", db.Cube.Connection.Cube.Value);
			AddChild(doc, measgrp, "Name", db.Cube.Connection.Cube.Value);

			var measures = AddChild(doc, measgrp, "Measures");
            foreach (var meas in db.Cube.Measures)
            {
                AddMeasureToMeasureGroup(doc, measures, SheetName, Table.Fields, meas);
            }

            // MOLAP storage and Regular processing on the measure group; the partition below
            // repeats the same settings.
            AddChild(doc, measgrp, "StorageMode", "Molap");
            AddChild(doc, measgrp, "ProcessingMode", "Regular");

			var measgrpdims = AddChild(doc, measgrp, "Dimensions");
            foreach (var dim in db.Cube.Dimensions)
            {
                AddDimensionToMeasureGroup(doc, measgrpdims, db, dim, SheetName, Table.Fields, MissingData);
            }

			var parts = AddChild(doc, measgrp, "Partitions");
            // The single partition reads the main data sheet's table, which the schema defines as
            // a view filtered on the dummy column.
            AddPartition(doc, parts, db, SheetName);

            // Proactive caching elements go on the measure group here, on the cube below, and on
            // the partition and each dimension.
            AddProactiveCachingElement(doc, measgrp);

            var dsview = AddChild(doc, cube, "Source");
            AddChild(doc, dsview, "DataSourceViewID", GetDataSourceName(db));

            var mdxscripts = AddChild(doc, cube, "MdxScripts");
            var mdxscript = AddChild(doc, mdxscripts, "MdxScript");
            AddChild(doc, mdxscript, "ID", "MdxScript");
            AddChild(doc, mdxscript, "Name", "MdxScript");

            var commands = AddChild(doc, mdxscript, "Commands");
            var command = AddChild(doc, commands, "Command");
            // The MDX script is a single command: CALCULATE followed by one CREATE MEMBER per
            // calculated measure.
            AddChild(doc, command, "Text", GetMdxScript(db));

            AddProactiveCachingElement(doc, cube);

            // The data source's connection string points at the temporary workbook, so
            // GetConnectionString's extension check can throw from here.
            AddDataSources(doc, database, FilePath, db);

			var datasrcviews = AddChild(doc, database, "DataSourceViews");
			var datasrcview = AddChild(doc, datasrcviews, "DataSourceView");
			AddChild(doc, datasrcview, "ID", GetDataSourceName(db));
			AddChild(doc, datasrcview, "Name", GetDataSourceName(db));
			AddChild(doc, datasrcview, "DataSourceID", GetDataSourceName(db));
            // The schema declares the main sheet and any calendar sheets as tables of the data
            // source view.
            AddSchema(doc, datasrcview, db, SheetName, Table.Fields, MissingData);

            return doc;
        }

        /// <summary>
        /// Writes the data source view schema as an XML Schema DataSet: one element marked
        /// IsDataSet holding a repeated choice of table elements. The main sheet becomes a view
        /// that drops the indicator row. Each calendar sheet made on the XMLA path becomes a plain
        /// table with a primary key on its join field and a relationship annotation linking it to
        /// the main sheet.
        /// </summary>
        private void AddSchema(XmlDocument doc, XmlElement datasrcview, TalmeVio.Model.CubeDefinition.Database db, string SheetName, FieldCollection Fields, MissingDataInfo MissingData)
        {
            var scheme = AddChild(doc, datasrcview, "Schema");
            var schema = AddChildWithNamespace(doc, scheme, "xs", "schema", "http://www.w3.org/2001/XMLSchema");
            schema.SetAttribute("id", GetDataSourceName(db));
            schema.SetAttribute("xmlns", "");
            schema.SetAttribute("xmlns:xs", "http://www.w3.org/2001/XMLSchema");
            schema.SetAttribute("xmlns:msdata", "urn:schemas-microsoft-com:xml-msdata");
            schema.SetAttribute("xmlns:msprop", "urn:schemas-microsoft-com:xml-msprop");

            var diffgr = AddChildWithNamespace(doc, scheme, "diffgr", "diffgram", "urn:schemas-microsoft-com:xml-diffgram-v1");
            diffgr.SetAttribute("xmlns:msdata", "urn:schemas-microsoft-com:xml-msdata");
            diffgr.SetAttribute("xmlns:diffgr", "urn:schemas-microsoft-com:xml-diffgram-v1");
            
			var element = AddChildWithNamespace(doc, schema, "xs", "element", "http://www.w3.org/2001/XMLSchema");
			element.SetAttribute("name", "Pivotdataformatted");
			// IsDataSet and UseCurrentLocale are written as attributes in the msdata namespace
			// rather than as plain attributes.
			element.SetAttribute("IsDataSet", "urn:schemas-microsoft-com:xml-msdata", "true");
			element.SetAttribute("UseCurrentLocale", "urn:schemas-microsoft-com:xml-msdata", "true");

			var complex = AddChildWithNamespace(doc, element, "xs", "complexType", "http://www.w3.org/2001/XMLSchema");
			var choice = AddChildWithNamespace(doc, complex, "xs", "choice", "http://www.w3.org/2001/XMLSchema");
			choice.SetAttribute("minOccurs", "0");
			choice.SetAttribute("maxOccurs", "unbounded");
            // Only the main sheet gets the dummy-row view, since calendar sheets have a header in
            // row 0, data from row 1 and no indicator row.
            AddTableToSchema(doc, choice, SheetName, Fields, true);
            
            // Add a definition for each of the missing data sheets as well
            foreach (var mdf in MissingData.MissingDateFields.Values)
            {
                // NewSheetTableDef stays null on the CREATECUBE path and for fields where no
                // numeric date was found, so those fields add no table, key or relationship.
                if (mdf.NewSheetTableDef != null)
                {
                    AddTableToSchema(doc, choice, mdf.NewSheetTableDef.Name, mdf.NewSheetTableDef.Fields, false);

                    AddUniqueConstraint(doc, element, mdf.NewSheetTableDef);
                    AddForeignKey(doc, schema, SheetName, mdf.NewSheetTableDef);
                }
            }
        }

        /// <summary>
        /// Declares the calendar table's DimensionTableJoinField as its primary key; for a calendar
        /// sheet named Sheet2 the selector xpath is ".//Sheet2_x0024_", matching the element name
        /// from AddTableToSchema. The join field names are set by CreateCalculatedColumns, which
        /// runs before this schema is built.
        /// </summary>
        private void AddUniqueConstraint(XmlDocument doc, XmlElement parent, MissingDataTable missingTable)
        {
            var unique = AddChildWithNamespace(doc, parent, "xs", "unique", "http://www.w3.org/2001/XMLSchema");
			unique.SetAttribute("name", "Constraint_" + missingTable.Name);
			unique.SetAttribute("IsLogical", "urn:schemas-microsoft-com:xml-msprop", "True");
			unique.SetAttribute("PrimaryKey", "urn:schemas-microsoft-com:xml-msdata", "true");
			var selector = AddChildWithNamespace(doc, unique, "xs", "selector", "http://www.w3.org/2001/XMLSchema");
			selector.SetAttribute("xpath", ".//" + missingTable.Name + DollarAsHexSuffix);

			var field = AddChildWithNamespace(doc, unique, "xs", "field", "http://www.w3.org/2001/XMLSchema");
			field.SetAttribute("xpath", missingTable.DimensionTableJoinField);
        }
        
        /// <summary>
        /// Records the join as an msdata Relationship annotation on the schema: the calendar table
        /// is the parent keyed by DimensionTableJoinField and the fact sheet the child keyed by
        /// FactTableJoinField. For fact sheet Data and calendar Sheet2 the relationship is named
        /// "Data_x0024_-Sheet2_x0024_".
        /// </summary>
        private void AddForeignKey(XmlDocument doc, XmlElement parent, String factSheetName, MissingDataTable missingDataTable)
        {
            var annotation = AddChildWithNamespace(doc, parent, "xs", "annotation", "http://www.w3.org/2001/XMLSchema");
            var appinfo = AddChildWithNamespace(doc, annotation, "xs", "appinfo", "http://www.w3.org/2001/XMLSchema");

            var rel = AddChildWithNamespace(doc, appinfo, "msdata", "Relationship", "urn:schemas-microsoft-com:xml-msdata");
            rel.SetAttribute("name", factSheetName + DollarAsHexSuffix + "-" + missingDataTable.Name + DollarAsHexSuffix);
            rel.SetAttribute("parent", "urn:schemas-microsoft-com:xml-msdata", missingDataTable.Name + DollarAsHexSuffix);
            rel.SetAttribute("child", "urn:schemas-microsoft-com:xml-msdata", factSheetName + DollarAsHexSuffix);
            rel.SetAttribute("parentkey", "urn:schemas-microsoft-com:xml-msdata", missingDataTable.DimensionTableJoinField);
            rel.SetAttribute("childkey", "urn:schemas-microsoft-com:xml-msdata", missingDataTable.FactTableJoinField);
            rel.SetAttribute("Description", "urn:schemas-microsoft-com:xml-msprop", "");
            rel.SetAttribute("IsLogical", "urn:schemas-microsoft-com:xml-msprop", "True");
        }

        /// <summary>
        /// Each table element is named with DollarAsHexSuffix, while FriendlyName and DbTableName
        /// keep the literal "Name$" that addresses the sheet through OLE DB. Every field becomes an
        /// optional column: Text as a string limited to 255 characters, and Percent, Number, Date
        /// and Time as double. Any other data type throws ArgumentException. The field list already
        /// includes the dummy field and the calculated columns added earlier.
        /// </summary>
        private static void AddTableToSchema(XmlDocument doc, XmlElement parent, String SheetName, FieldCollection Fields, bool DetectDummyRow)
        {
			var elem1 = AddChildWithNamespace(doc, parent, "xs", "element", "http://www.w3.org/2001/XMLSchema");
			elem1.SetAttribute("name", SheetName + DollarAsHexSuffix);
			elem1.SetAttribute("FriendlyName", "urn:schemas-microsoft-com:xml-msprop", SheetName + "$");
			elem1.SetAttribute("DbTableName", "urn:schemas-microsoft-com:xml-msprop", SheetName + "$");

            if (DetectDummyRow)
            {
                elem1.SetAttribute("TableType", "urn:schemas-microsoft-com:xml-msprop", "View");

                elem1.SetAttribute("QueryBuilder", "urn:schemas-microsoft-com:xml-msprop", "SpecificQueryBuilder");
                // For a sheet named Data this reads "SELECT [Data$].* FROM [Data$] WHERE
                // ([__XL3_DUMMY_COLUMN_INDICATOR__] = 0)", the same filter the CREATECUBE path's
                // SELECT uses.
                elem1.SetAttribute("QueryDefinition", "urn:schemas-microsoft-com:xml-msprop", "SELECT [" + SheetName + "$].* FROM [" + SheetName + "$] WHERE ([" + DummyColumnName + "] = 0)");
                
                elem1.SetAttribute("IsLogical", "urn:schemas-microsoft-com:xml-msprop", "True");
            }
            else
            {
                elem1.SetAttribute("TableType", "urn:schemas-microsoft-com:xml-msprop", "Table");
            }

            var complex = AddChildWithNamespace(doc, elem1, "xs", "complexType", "http://www.w3.org/2001/XMLSchema");

			var sequence = AddChildWithNamespace(doc, complex, "xs", "sequence", "http://www.w3.org/2001/XMLSchema");

            foreach (var field in Fields)
            {
				var elem4 = AddChildWithNamespace(doc, sequence, "xs", "element", "http://www.w3.org/2001/XMLSchema");
				elem4.SetAttribute("name", field.Name);
				elem4.SetAttribute("FriendlyName", "urn:schemas-microsoft-com:xml-msprop", field.Name);
				elem4.SetAttribute("DbColumnName", "urn:schemas-microsoft-com:xml-msprop", field.Name);
				elem4.SetAttribute("minOccurs", "0");

                switch (field.DataType)
                {
                    case Field.DataTypes.Text:
						var elem5 = AddChildWithNamespace(doc, elem4, "xs", "simpleType", "http://www.w3.org/2001/XMLSchema");
						var elem6 = AddChildWithNamespace(doc, elem5, "xs", "restriction", "http://www.w3.org/2001/XMLSchema");
						elem6.SetAttribute("base", "xs:string");

						var elem7 = AddChildWithNamespace(doc, elem6, "xs", "maxLength", "http://www.w3.org/2001/XMLSchema");
						// Matches the 255-character WChar size that GetFieldInfo gives text key
						// and name columns.
						elem7.SetAttribute("value", "255");
                        break;

                    case Field.DataTypes.Percent:
                    case Field.DataTypes.Number:
                    case Field.DataTypes.Date:
                    case Field.DataTypes.Time:
						elem4.SetAttribute("type", "xs:double");
                        break;

                    default:
                        throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Adds the DataSources element to the database.
        /// </summary>
        private static void AddDataSources(XmlDocument doc, XmlElement database, String FilePath, TalmeVio.Model.CubeDefinition.Database db)
        {
            // A single relational data source named by GetDataSourceName whose connection string
            // points at the temporary workbook; Timeout is written as the duration PT0S.
            var element = AddChild(doc, database, "DataSources");
            var datasrc = AddChild(doc, element, "DataSource");
            datasrc.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "RelationalDataSource");
            AddChild(doc, datasrc, "ID", GetDataSourceName(db));
            AddChild(doc, datasrc, "Name", GetDataSourceName(db));
            AddChild(doc, datasrc, "ConnectionString", GetConnectionString(FilePath));
			var impersonation = AddChild(doc, datasrc, "ImpersonationInfo");
			AddChild(doc, impersonation, "ImpersonationMode", "Default");
			AddChild(doc, datasrc, "Timeout", "PT0S");
        }

        /// <summary>
        /// Calculated measures are written without apostrophes around their expression, unlike the
        /// CREATE CUBE path, and each is closed by a semicolon line. With no calculated measures
        /// the script is just "CALCULATE;".
        /// </summary>
        private string GetMdxScript(TalmeVio.Model.CubeDefinition.Database db)
        {
            var script = new StringBuilder();           
            script.AppendLine("CALCULATE;");

            // Create the calculated measures
            foreach (var meas in db.Cube.CalculatedMeasures)
            {
                AddCalculatedMeasure(script, db.ServerVersion, meas, false);
                script.AppendLine(";");
            }

            return script.ToString();
        }

        /// <summary>
        /// Binds the partition to the main sheet's table in the data source view through a
        /// DsvTableBinding, using the same TableID form as the column bindings.
        /// </summary>
        private void AddPartition(XmlDocument doc, XmlElement parts, TalmeVio.Model.CubeDefinition.Database db, String SheetName)
        {
			var part = AddChild(doc, parts, "Partition");
			AddChild(doc, part, "ID", db.Cube.Connection.Cube.Value);
			AddChild(doc, part, "Name", db.Cube.Connection.Cube.Value);

			var source = AddChild(doc, part, "Source");
			source.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "DsvTableBinding");
			AddChild(doc, source, "DataSourceViewID", GetDataSourceName(db));
			AddChild(doc, source, "TableID", SheetName + DollarAsHexSuffix);

			AddChild(doc, part, "StorageMode", "Molap");
			AddChild(doc, part, "ProcessingMode", "Regular");

            AddProactiveCachingElement(doc, part);
        }

        /// <summary>
        /// Only Min, Max and Count write an AggregateFunction element; other aggregate types leave
        /// it out, so the server's default function applies. The measure is typed Double, while its
        /// Source column takes its type from the field through GetFieldInfo, so a measure field has
        /// to be Text, Number or Percent.
        /// </summary>
        private void AddMeasureToMeasureGroup(XmlDocument doc, XmlElement measgrp, String SheetName, FieldCollection Fields, Measure meas)
        {
			var measure = AddChild(doc, measgrp, "Measure");
			AddChild(doc, measure, "ID", meas.Caption);
			AddChild(doc, measure, "Name", meas.Caption);

            switch (meas.AggregateType)
            {
                case AggregateTypes.Min: AddChild(doc, measure, "AggregateFunction", "Min"); break;
                case AggregateTypes.Max: AddChild(doc, measure, "AggregateFunction", "Max"); break;
                case AggregateTypes.Count: AddChild(doc, measure, "AggregateFunction", "Count"); break;
            }
			
			AddChild(doc, measure, "DataType", "Double");
			// Fields is looked up by name, so meas.Field has to name a field of the copied table.
			AddColumn(doc, measure, "Source", SheetName, Fields[meas.Field]);
			// A null or empty format string writes no FormatString element.
			if (!String.IsNullOrEmpty(meas.FormatString))
			{
				AddChild(doc, measure, "FormatString", meas.FormatString);
			}
		}

        /// <summary>
        /// Stands for the "$" of an OLE DB sheet table name wherever that name is used as an XML
        /// element name or ID: table elements, table IDs in partitions and column bindings,
        /// constraint xpaths and relationship names. All of these must use it the same way for the
        /// references to match.
        /// </summary>
        const String DollarAsHexSuffix = "_x0024_";

        /// <summary>
        /// Lists the dimension's attributes for the measure group, one per non-All level, with the
        /// last level marked as the granularity attribute. A level joined to a calendar sheet binds
        /// by position: the last level uses the main sheet's fact join column, which links fact
        /// rows to the calendar, while higher levels use their key column on the calendar sheet.
        /// Other levels bind to their key field on the main sheet.
        /// </summary>
        private void AddDimensionToMeasureGroup(XmlDocument doc, XmlElement measgrpdims, TalmeVio.Model.CubeDefinition.Database db, TalmeVio.Model.CubeDefinition.Dimension dim, String SheetName, FieldCollection Fields, MissingDataInfo MissingData)
        {
			var measgrpdim = AddChild(doc, measgrpdims, "Dimension");
			measgrpdim.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "RegularMeasureGroupDimension");
			AddChild(doc, measgrpdim, "CubeDimensionID", dim.Caption);

			var attrs = AddChild(doc, measgrpdim, "Attributes");
            foreach (var hier in dim.Hierarchies)
            {
                for (int i = 0; i < hier.Levels.Count; i++)
                {
                    var lvl = hier.Levels[i];
                    if (lvl.Type == Level.LevelTypes.All)
                        continue;

                    String sheetName;
                    Field keyField;

                    MissingDateFieldInfo mdlvl;
                    // TryGetValue comes first, so mdlvl is only read when the level was joined;
                    // levels rewritten on the CREATECUBE path never enter LevelsJoined.
                    if (MissingData.LevelsJoined.TryGetValue(lvl, out mdlvl) && mdlvl.NewSheetTableDef != null)
                    {
                        if (i == hier.Levels.Count - 1)
                        {
                            sheetName = SheetName;
                            keyField = Fields[mdlvl.NewSheetTableDef.FactTableJoinField];
                        }
                        else
                        {
                            sheetName = mdlvl.NewSheetTableDef.Name;
                            keyField = mdlvl.NewSheetTableDef.Fields[GetKeyFieldName(lvl)];
                        }
                    }
                    else
                    {
                        sheetName = SheetName;
                        keyField = Fields[GetKeyFieldName(lvl)];
                    }

                    var attr = AddChild(doc, attrs, "Attribute");
					AddChild(doc, attr, "AttributeID", GetLevelAttributeName(lvl));

					var keycols = AddChild(doc, attr, "KeyColumns");
                    AddColumn(doc, keycols, "KeyColumn", sheetName, keyField);

                    if (i == hier.Levels.Count - 1)
                    {
						AddChild(doc, attr, "Type", "Granularity");
                    }

                }
            }
        }

        /// <summary>
        /// Adds the cube dimension with ID, name and DimensionID all set to the dimension caption,
        /// listing each non-All level's attribute with its attribute hierarchy hidden and each
        /// hierarchy by caption; the attributes themselves are defined in AddDimensionToDatabase.
        /// </summary>
        private void AddDimensionToCube(XmlDocument doc, XmlElement dims, TalmeVio.Model.CubeDefinition.Database db, Dimension dim)
        {
			var dimen = AddChild(doc, dims, "Dimension");
			AddChild(doc, dimen, "ID", dim.Caption);
			AddChild(doc, dimen, "Name", dim.Caption);
			AddChild(doc, dimen, "DimensionID", dim.Caption);

			var attrs = AddChild(doc, dimen, "Attributes");
			var hiers = AddChild(doc, dimen, "Hierarchies");
			foreach (var hier in dim.Hierarchies)
            {
				var hierarchy = AddChild(doc, hiers, "Hierarchy");
				AddChild(doc, hierarchy, "HierarchyID", hier.Caption);

                for (int i = 0; i < hier.Levels.Count; i++)
                {
                    Level lvl = hier.Levels[i];
                    if (lvl.Type == Level.LevelTypes.All)
                        continue;

                    var attr = AddChild(doc, attrs, "Attribute");
					AddChild(doc, attr, "AttributeID", GetLevelAttributeName(lvl));
					AddChild(doc, attr, "AttributeHierarchyVisible", "false");
				}
            }
        }

        /// <summary>
        /// Defines one database dimension: each non-All level becomes an attribute, bound to the
        /// main sheet or, when joined, to its calendar sheet, plus a Level element sourced from it.
        /// From the second non-All level on, each attribute gets a rigid relationship to the
        /// attribute of the level just above it. For All, Year, Quarter, Month that gives Quarter
        /// to Year and Month to Quarter. Missing, duplicate or null keys stop processing with a
        /// report.
        /// </summary>
        private void AddDimensionToDatabase(XmlDocument doc, XmlElement dims, TalmeVio.Model.CubeDefinition.Database db, Dimension dim, String SheetName, FieldCollection Fields, MissingDataInfo MissingData)
        {
			var dimen = AddChild(doc, dims, "Dimension");
			AddChild(doc, dimen, "ID", dim.Caption);
			AddChild(doc, dimen, "Name", dim.Caption);

			var source = AddChild(doc, dimen, "Source");
			source.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "DataSourceViewBinding");
			AddChild(doc, source, "DataSourceViewID", GetDataSourceName(db));

            if (dim.DimensionType == Dimension.DimensionTypes.Time)
            {
				AddChild(doc, dimen, "Type", "Time");
			}

			var error = AddChild(doc, dimen, "ErrorConfiguration");
			AddChild(doc, error, "KeyNotFound", "ReportAndStop");
			AddChild(doc, error, "KeyDuplicate", "ReportAndStop");
			AddChild(doc, error, "NullKeyNotAllowed", "ReportAndStop");

            AddLanguageAndCollation(doc, dimen);

			AddChild(doc, dimen, "UnknownMemberName", "Unknown");

			var attrs = AddChild(doc, dimen, "Attributes");
			var hiers = AddChild(doc, dimen, "Hierarchies");
			foreach (var hier in dim.Hierarchies)
            {
				var hierarchy = AddChild(doc, hiers, "Hierarchy");
				AddChild(doc, hierarchy, "ID", hier.Caption);
				AddChild(doc, hierarchy, "Name", hier.Caption);

				var levels = AddChild(doc, hierarchy, "Levels");

                bool first = true;
                for (int i = 0; i < hier.Levels.Count; i++)
                {
                    Level lvl = hier.Levels[i];
                    if (lvl.Type == Level.LevelTypes.All)
                        continue;

                    String captionFieldName = lvl.CaptionField;
                    String keyFieldName = GetKeyFieldName(lvl);
                    String attrname = GetLevelAttributeName(lvl);
                    Level.LevelTypes attrType = lvl.Type;
                    Level.LevelSortOrders attrSort = lvl.SortOrder;
                    // The key attribute is the hierarchy's last level.
                    bool attrIsKey = (i == hier.Levels.Count - 1);
                    String sheetName;
                    FieldCollection fields;

                    MissingDateFieldInfo missingDateField;
                    // Uses the same calendar test as AddDimensionToMeasureGroup; both have to
                    // choose the same table for a level, or the dimension's and the measure
                    // group's key bindings would name different tables.
                    if (MissingData.LevelsJoined.TryGetValue(lvl, out missingDateField) && missingDateField.NewSheetTableDef != null)
                    {
                        sheetName = missingDateField.NewSheetTableDef.Name;
                        fields = missingDateField.NewSheetTableDef.Fields;
                    }
                    else
                    {
                        sheetName = SheetName;
                        fields = Fields;
                    }

                    // We can only do the relationships if we have an entry in the attrs
                    var attr = AddAttributeToDimension(doc, sheetName, fields, attrs, captionFieldName, keyFieldName, attrname, attrType, attrSort, attrIsKey);

                    // first turns false only after a non-All level has been written, so a leading
                    // All level does not count as the first level.
                    if (!first)
                    {
                        // It's only not first on the second round, so lvl-1 is ok.
                        Level relatedLevel = hier.Levels[i - 1];
                        String relatedKeyFieldName = GetKeyFieldName(relatedLevel);
                        String relatedAttrName = GetLevelAttributeName(relatedLevel);
						var attrrels = AddChild(doc, attr, "AttributeRelationships");
						var attrrel = AddChild(doc, attrrels, "AttributeRelationship");
						AddChild(doc, attrrel, "AttributeID", relatedAttrName);
						AddChild(doc, attrrel, "RelationshipType", "Rigid");
						AddChild(doc, attrrel, "Name", relatedAttrName);
                    }


					var level = AddChild(doc, levels, "Level");
					AddChild(doc, level, "ID", lvl.Caption);
					AddChild(doc, level, "Name", lvl.Caption);
					AddChild(doc, level, "SourceAttributeID", attrname);

                    foreach (MemberProperty prop in lvl.Properties)
                    {
                        // Each member property becomes another attribute, always bound to the main
                        // sheet, using its field for both key and name and its caption as the
                        // attribute ID, with no type, no sort order and no key usage.
                        AddAttributeToDimension(doc, SheetName, Fields, attrs, prop.Field, prop.Field, prop.Caption, Level.LevelTypes.All, Level.LevelSortOrders.None, false);
                    }
                    first = false;
                }
            }
			AddProactiveCachingElement(doc, dimen);
        }

        /// <summary>
        /// Maps Year, Quarter, Month and Day levels to the Years, Quarters, Months and Date
        /// attribute types and leaves other types untyped; key and name columns are bound by field
        /// name through AddColumn. Both fields must exist in the given collection with a data type
        /// GetFieldInfo accepts. Sort order None writes no OrderBy, and each attribute's own
        /// hierarchy is hidden.
        /// </summary>
        private XmlElement AddAttributeToDimension(XmlDocument doc, String SheetName, FieldCollection Fields, XmlElement attrs, String nameField, String keyField, String attrname, Level.LevelTypes attrType, Level.LevelSortOrders attrSort, bool attrIsKey)
        {
			var attr = AddChild(doc, attrs, "Attribute");
			AddChild(doc, attr, "ID", attrname);
			AddChild(doc, attr, "Name", attrname);

			switch (attrType)
			{
				case Level.LevelTypes.Year:
					AddChild(doc, attr, "Type", "Years");
					break;
				case Level.LevelTypes.Quarter:
					AddChild(doc, attr, "Type", "Quarters");
					break;
				case Level.LevelTypes.Month:
					AddChild(doc, attr, "Type", "Months");
					break;
				case Level.LevelTypes.Day:
					AddChild(doc, attr, "Type", "Date");
					break;
			}

			if (attrIsKey)
			{
				AddChild(doc, attr, "Usage", "Key");
			}

			var keycols = AddChild(doc, attr, "KeyColumns");
			AddColumn(doc, keycols, "KeyColumn", SheetName, Fields[keyField]);

			AddColumn(doc, attr, "NameColumn", SheetName, Fields[nameField]);

			switch (attrSort)
			{
				case Level.LevelSortOrders.Name:
					AddChild(doc, attr, "OrderBy", "Name");
					break;
				case Level.LevelSortOrders.Key:
					AddChild(doc, attr, "OrderBy", "Key");
					break;
			}

			AddChild(doc, attr, "AttributeHierarchyVisible", "false");

            return attr;
        }

        /// <summary>
        /// Falls back to the caption field when the level has no key field, so a level with
        /// CaptionField "Region" and no KeyField is keyed by Region; CreateCalculatedColumns sets
        /// KeyField for date and compound-key levels.
        /// </summary>
        private static String GetKeyFieldName(Level lvl)
        {
            if (!String.IsNullOrEmpty(lvl.KeyField))
                return lvl.KeyField;
            return lvl.CaptionField;
        }

        /// <summary>
        /// Writes a column element with the data type from GetFieldInfo, a DataSize only when one
        /// is given (not -1), and a ColumnBinding to table "Sheet_x0024_" and the field's name.
        /// Used for measure sources, attribute key and name columns, and measure group keys.
        /// </summary>
        private void AddColumn(XmlDocument doc, XmlElement parent, String ElementName, String SheetName, Field field)
        {
            String dataType;
            int dataSize;
            GetFieldInfo(field, out dataType, out dataSize);

			var col = AddChild(doc, parent, ElementName);
			AddChild(doc, col, "DataType", dataType);
            if (dataSize != -1)
            {
				AddChild(doc, col, "DataSize", dataSize.ToString());
			}

			var source = AddChild(doc, col, "Source");
			source.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "ColumnBinding");
			AddChild(doc, source, "TableID", SheetName + DollarAsHexSuffix);
			AddChild(doc, source, "ColumnID", field.Name);
        }

        /// <summary>
        /// Text maps to WChar of size 255, and Percent and Number to Double, with -1 meaning no
        /// size; Date, Time and any other type throw ArgumentException. Fields bound through here
        /// therefore have to be text or numeric, as the date formula columns and the Percent-typed
        /// calendar field are.
        /// </summary>
        private void GetFieldInfo(Field f, out String dataType, out int dataSize)
        {
            switch (f.DataType)
            {
                case Field.DataTypes.Text:
                    dataType = "WChar";
                    dataSize = 255;
                    return;
                case Field.DataTypes.Percent:
                case Field.DataTypes.Number:
                    dataType = "Double";
                    dataSize = -1;
                    return;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// The same fixed Language and Collation values are written on the database, the cube and
        /// each dimension.
        /// </summary>
        private void AddLanguageAndCollation(XmlDocument doc, XmlElement parent)
        {
            AddChild(doc, parent, "Language", "1033");
            AddChild(doc, parent, "Collation", "Latin1_General_CI_AS");
        }

        /// <summary>
        /// Writes the same fixed interval values and an inherited binding source each time; called
        /// for the measure group, the cube, the partition and each dimension.
        /// </summary>
        private void AddProactiveCachingElement(XmlDocument doc, XmlElement parent)
        {
			var active = AddChild(doc, parent, "ProactiveCaching");
			AddChild(doc, active, "SilenceInterval", "-PT1S");
			AddChild(doc, active, "Latency", "-PT1S");
			AddChild(doc, active, "SilenceOverrideInterval", "-PT1S");
			AddChild(doc, active, "ForceRebuildInterval", "-PT1S");
			var activesource = AddChild(doc, active, "Source");
			activesource.SetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance", "ProactiveCachingInheritedBinding");
        }

        /// <summary>
        /// Maps the server's major version to the MSOLAP provider number: 9 gives "3", 10 and 11
        /// give "4", and 8 or any other major gives "2". Only the CREATECUBE path calls it in this
        /// class.
        /// </summary>
        private String GetProviderVersion(Version ServerVersion)
        {
            switch (ServerVersion.Major)
            {
                case 8: return "2";
                case 9: return "3";
                case 10: return "4"; // default for 2008 and all of 2008 R2
                case 11: return "4"; // top out at 2008 MDX for 2012 and above
                default: return "2";
            }
        }

        /// <summary>
        /// Copies only values from the table's data range to column 0 of DataRow onward in the new
        /// sheet, then builds the MissingDataInfo from the copied values. The dummy column is set
        /// to 0 across the copied rows and the appended missing-date rows: with DataRow 2, 100 rows
        /// and 5 appended dates, rows 2 to 106 get 0.
        /// </summary>
        private static Range InsertData(int DummyColumnIndex, WorksheetTable table, Worksheet sheet, int DataRow, TalmeVio.Model.CubeDefinition.Database db, out MissingDataInfo MissingData)
        {
            var src = table.DataRange;

            var dest = sheet.Cells[DataRow, 0, DataRow + src.RowCount - 1, src.ColumnCount - 1];
            src.Copy(dest, PasteType.Values, PasteOperation.None, false, false);

            MissingData = CreateMissingData(table, db, dest);
            
            // Add the additional rows (0s)
            int ExtraRowCount = GetMaxAddedRows(MissingData);
            // GetMaxAddedRows gives the height of the block appended under the data, so appended
            // dates also get a 0 and pass the dummy filter.
            sheet.Cells[DataRow, DummyColumnIndex, DataRow + src.RowCount + ExtraRowCount - 1, DummyColumnIndex].Value = 0;

            return dest;
        }

        /// <summary>
        /// Appends the rows of the existing writeback worksheet below the data and the appended
        /// missing-date rows. Source columns are found through GetWritebackWorksheetLayout;
        /// destination columns by field index, which works because fields were written to
        /// consecutive columns in the order they were added. Time levels copy their key and caption
        /// columns into the KeyField and CaptionField set by CreateCalculatedColumns, so this runs
        /// after that step. The dummy column is set to 0 so the rows pass the filter.
        /// </summary>
        private static void InsertWritebackData(FieldCollection fields, WorksheetTable table, Worksheet sheet, int DataRow, int DataCount, Cube cube, MissingDataInfo MissingData)
        {
            // Only do this for writing back
            if (table == null || !table.TableRange.IsValid)
            {
                // A missing writeback source or one with an invalid range appends nothing.
                return;
            }

            var from = table.DataRange;
            int ExtraRowCount = GetMaxAddedRows(MissingData);

            // With DataRow 2, 100 data rows and 5 appended dates the writeback rows start at row
            // 107.
            var destTopRow = DataRow + DataCount + ExtraRowCount;
            var fromTopRow = from.Row;
            var fromRowCount = from.RowCount;
            var fromBottomRow = fromTopRow + fromRowCount - 1;
            // An empty writeback table adds nothing.
            if (fromRowCount == 0)
                return;

            // We've got a different number of rows in the destination (that's not 0)
            // So collect enough data to build some fields
            // For each level in the cube, paste the original data into the new spot.
            // For dates, we'll want the formula instead

            var levels = from secondhier in
                             from firsthier in
                                 from dim in cube.Dimensions from hier in dim.Hierarchies select new { dim, hier }
                             from level in firsthier.hier.Levels select new { firsthier, level }
                         where secondhier.firsthier.dim.DimensionType != Dimension.DimensionTypes.Time && secondhier.level.Type != Level.LevelTypes.All && !String.IsNullOrEmpty(secondhier.level.CaptionField)
                         select secondhier.level;

            // Time-dimension levels other than All are paired with their hierarchy, because the
            // writeback date columns are named by hierarchy caption and level type.
            var dateLevels = from secondhier in
                                 from firsthier in
                                     from dim in cube.Dimensions from hier in dim.Hierarchies select new { dim, hier }
                                 from level in firsthier.hier.Levels select new { firsthier, level }
                             where secondhier.firsthier.dim.DimensionType == Dimension.DimensionTypes.Time && secondhier.level.Type != Level.LevelTypes.All
                             select new { h = secondhier.firsthier.hier, l = secondhier.level };

            var fieldColumns = GetWritebackWorksheetLayout(cube);

            foreach (var level in levels)
            {
                // Non-time levels with a caption field are found in the writeback sheet by their
                // caption field name.
                int col = GetWritebackWorksheetColumn(fieldColumns, level);

                // Copy the original from the data
                int toFieldIndex = fields.IndexOf(level.CaptionField);

                // Source rows come from the writeback table's own worksheet and column; the
                // destination column is the field's index in the new sheet.
                var src = from.Worksheet.Cells[fromTopRow, col, fromBottomRow, col];
                var dest = sheet.Cells[destTopRow, toFieldIndex, destTopRow + fromRowCount - 1, toFieldIndex];
                src.Copy(dest, PasteType.Values, PasteOperation.None, false, false);
            }

            foreach (var dateLevel in dateLevels)
            {
                int col2;
                // col1 is the date caption column and col2 its key column, named "Hier Type" and
                // "Hier Type Key" in the layout.
                int col1 = GetWritebackWorksheetColumn(fieldColumns, dateLevel.h, dateLevel.l, out col2);

                // Copy the original from the data
                int toKeyFieldIndex = fields.IndexOf(dateLevel.l.KeyField);
                int toValueFieldIndex = fields.IndexOf(dateLevel.l.CaptionField);

                var src2 = from.Worksheet.Cells[fromTopRow, col2, fromBottomRow, col2];
                var dest2 = sheet.Cells[destTopRow, toKeyFieldIndex, destTopRow + fromRowCount - 1, toKeyFieldIndex];
                src2.Copy(dest2, PasteType.Values, PasteOperation.None, false, false);

                var src1 = from.Worksheet.Cells[fromTopRow, col1, fromBottomRow, col1];
                var dest1 = sheet.Cells[destTopRow, toValueFieldIndex, destTopRow + fromRowCount - 1, toValueFieldIndex];
                src1.Copy(dest1, PasteType.Values, PasteOperation.None, false, false);
            }

            foreach (var meas in cube.Measures)
            {
                // Measures are found in the writeback layout by their field name.
                int col = GetWritebackWorksheetColumn(fieldColumns, meas);

                // Copy the original from the data
                int toFieldIndex = fields.IndexOf(meas.Field);

                var src = from.Worksheet.Cells[fromTopRow, col, fromBottomRow, col];
                var dest = sheet.Cells[destTopRow, toFieldIndex, destTopRow + fromRowCount - 1, toFieldIndex];
                src.Copy(dest, PasteType.Values, PasteOperation.None, false, false);
            }

            // And fix up the dummy column

            int dummyColCol = fields.IndexOf(DummyColumnName);
            // A 0 in the dummy column lets the appended writeback rows pass the dummy filter in
            // the queries and the view.
            sheet.Cells[destTopRow, dummyColCol, destTopRow + fromRowCount - 1, dummyColCol].Value = 0;
        }



        /// <summary>
        /// This gets the pivot worksheet design
        /// </summary>
        public static Dictionary<String, int> GetWritebackWorksheetLayout(Cube cube)
        {
            // Lays out the writeback worksheet columns: the caption fields of non-time, non-All
            // levels, then the measure fields, with Union dropping repeated names. Then, for each
            // Year, Quarter, Month or Day level of a time dimension, a key column and a caption
            // column named from the hierarchy caption and level type go in before the measures.
            // With level field Region, measure field Sales and a Calendar hierarchy with a Year
            // level, the columns are Region 0, "Calendar Year Key" 1, "Calendar Year" 2 and Sales
            // 3.
            var rawColumnNames = from dim in cube.Dimensions from hier in dim.Hierarchies from lvl in hier.Levels where dim.DimensionType != Dimension.DimensionTypes.Time && lvl.Type != Level.LevelTypes.All && !String.IsNullOrEmpty(lvl.CaptionField) select lvl.CaptionField;
            var rawColumnNames2 = from meas in cube.Measures select meas.Field;

            var columnNames = new List<String>(rawColumnNames.Union(rawColumnNames2));

            // measFromCol counts back from the end by the number of measures, so it marks where
            // measure columns begin only while the measure fields are distinct from each other and
            // from the level fields.
            int measFromCol = columnNames.Count - cube.Measures.Count;

            var dateLevelColumns = from dim in cube.Dimensions from hier in dim.Hierarchies from lvl in hier.Levels where dim.DimensionType == Dimension.DimensionTypes.Time && (lvl.Type == Level.LevelTypes.Year || lvl.Type == Level.LevelTypes.Quarter || lvl.Type == Level.LevelTypes.Month || lvl.Type == Level.LevelTypes.Day) select hier.Caption + " " + lvl.Type.ToString();
            foreach (var column in dateLevelColumns)
            {
                columnNames.InsertRange(measFromCol, new[] { column + " Key", column });
                measFromCol++;
            }

            var fieldColumns = new Dictionary<String, int>();
            for (int i = 0; i < columnNames.Count; i++)
            {
                // A name appearing twice keeps the later index.
                fieldColumns[columnNames[i]] = i;
            }

            return fieldColumns;
        }

        /// <summary>
        /// This gets the column number in the pivoted writeback worksheet
        /// </summary>
        public static int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, int lvl, out int keycol)
        {
            // The int overloads resolve the level by its position in hier.Levels and defer to the
            // Level overloads.
            return GetWritebackWorksheetColumn(fieldColumns, hier, hier.Levels[lvl], out keycol);
        }
        /// <summary>
        /// This gets the column number in the pivoted writeback worksheet
        /// </summary>
        public static int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, Level lvl, out int keycol)
        {
            // For hierarchy Calendar and a Month level the key column is "Calendar Month Key" and
            // the result is the "Calendar Month" column; a level type the layout did not add
            // raises KeyNotFoundException from the dictionary.
            keycol = fieldColumns[hier.Caption + " " + lvl.Type.ToString() + " Key"];
            return fieldColumns[hier.Caption + " " + lvl.Type.ToString()];
        }

        /// <summary>
        /// This gets the column number in the pivoted writeback worksheet
        /// </summary>
        public static int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, int lvl)
        {
            return GetWritebackWorksheetColumn(fieldColumns, hier.Levels[lvl]);
        }

        /// <summary>
        /// This gets the column number in the pivoted writeback worksheet
        /// </summary>
        public static int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Level lvl)
        {
            // Non-time levels are looked up by caption field name; a name not in the layout throws
            // KeyNotFoundException.
            return fieldColumns[lvl.CaptionField];
        }

        /// <summary>
        /// This gets the column number in the pivoted writeback worksheet
        /// </summary>
        public static int GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Measure meas)
        {
            return fieldColumns[meas.Field];
        }


        /// <summary>
        /// MissingDateFields is keyed by the source field name of each time dimension that asks for
        /// missing members. LevelsJoined starts empty and is filled by CreateCalculatedColumns with
        /// the levels moved onto a calendar sheet; later steps use it to choose tables and key
        /// columns.
        /// </summary>
        private class MissingDataInfo
        {
            internal Dictionary<String, MissingDateFieldInfo> MissingDateFields = new Dictionary<String, MissingDateFieldInfo>();
            internal Dictionary<Level, MissingDateFieldInfo> LevelsJoined = new Dictionary<Level, MissingDateFieldInfo>();
        }

        /// <summary>
        /// Describes a calendar sheet as a table: Name is the sheet name, and Fields starts with
        /// the date field and gains the formula columns. The two join field names stay null until
        /// CreateCalculatedColumns handles the hierarchy's last level.
        /// </summary>
        private class MissingDataTable
        {
            internal String Name;
            internal FieldCollection Fields = new FieldCollection();

            internal String FactTableJoinField;
            internal String DimensionTableJoinField;
        }

        /// <summary>
        /// min and max start at opposite extremes, so RequiresFixing turns true as soon as one
        /// numeric value has been seen. NewRowCount counts dates written under the data on the
        /// CREATECUBE path; NewSheetName, NewSheetRowCount and NewSheetTableDef describe the
        /// calendar sheet on the XMLA path.
        /// </summary>
        private class MissingDateFieldInfo
        {
            internal bool RequiresFixing { get { return min != double.MaxValue; } }
            internal int NewRowCount = 0;
            internal HashSet<Double> datesPresent = new HashSet<double>();
            internal Double min = double.MaxValue;
            internal Double max = double.MinValue;

            internal String NewSheetName = null;
            internal int NewSheetRowCount = 0;

            internal MissingDataTable NewSheetTableDef = null;
        }

        /// <summary>
        /// First collects the numeric values of each time source field, then fills the gaps in one
        /// of two ways chosen by server version: the CREATECUBE path appends missing dates under
        /// the data, and the XMLA path builds a full calendar on a new sheet.
        /// </summary>
        private static MissingDataInfo CreateMissingData(WorksheetTable table, TalmeVio.Model.CubeDefinition.Database db, Range dest)
        {
            var md = new MissingDataInfo();
            md.MissingDateFields = FindMissingDates(table, db, dest);

            if (IsAS2000(db.ServerVersion))
            {
                CreateMissingDataOnExistingSheet(table, db, dest, md);
            }
            else
            {
                CreateMissingDataOnNewSheet(table, db, dest, md);
            }

            return md;
        }

        /// <summary>
        /// Each field's missing dates are written from the same row under the data, each in its own
        /// column, so the extra block is as tall as the largest count: fields with 3 and 7 appended
        /// dates give 7. Null info or no fields give 0.
        /// </summary>
        private static int GetMaxAddedRows(MissingDataInfo MissingData)
        {
            if (MissingData != null && MissingData.MissingDateFields != null && MissingData.MissingDateFields.Count > 0)
                return MissingData.MissingDateFields.Values.Max(mdi => mdi.NewRowCount);
            return 0;
        }

        /// <summary>
        /// For each time dimension marked CreateMissingMembers, the first caption field found
        /// across its hierarchies is taken as the date source; a field shared by several dimensions
        /// is scanned once. Only cells whose value is a Double count toward min, max and the set of
        /// present values; text, blanks and other types are ignored.
        /// </summary>
        private static Dictionary<String, MissingDateFieldInfo> FindMissingDates(WorksheetTable table, TalmeVio.Model.CubeDefinition.Database db, Range dest)
        {
            var missingDateFields = new Dictionary<String, MissingDateFieldInfo>();

            int DestTopRow = dest.Row;
            int NewRowCount = dest.RowCount;
            int DestLeftCol = dest.Column;

            foreach (var dim in db.Cube.Dimensions)
            {
                if (dim.DimensionType == Dimension.DimensionTypes.Time && dim.CreateMissingMembers)
                {
                    // First throws InvalidOperationException when no level of the dimension has a
                    // caption field.
                    String fieldName = (from hier in dim.Hierarchies from lvl in hier.Levels where !String.IsNullOrEmpty(lvl.CaptionField) select lvl.CaptionField).First();
                    if (!missingDateFields.ContainsKey(fieldName))
                    {
                        int fieldIndex = table.Fields.IndexOf(fieldName);

                        // If the range's Value is not a two-dimensional object array, nothing is
                        // scanned and the field's info keeps RequiresFixing false.
                        var values = dest.Worksheet.Cells[DestTopRow, DestLeftCol + fieldIndex, DestTopRow + NewRowCount - 1, DestLeftCol + fieldIndex].Value as object[,];
                        var fieldInfo = new MissingDateFieldInfo();
                        if (values != null)
                        {
                            // Bounds are read from the array instead of assumed to start at 0.
                            int fromRow = values.GetLowerBound(0);
                            int toRow = values.GetUpperBound(0);
                            int col = values.GetLowerBound(1);
                            for (int row = fromRow; row <= toRow; row++)
                            {
                                var value = values[row, col];
                                if (value is Double)
                                {
                                    var dValue = (Double)value;
                                    fieldInfo.min = Math.Min(fieldInfo.min, dValue);
                                    fieldInfo.max = Math.Max(fieldInfo.max, dValue);

                                    fieldInfo.datesPresent.Add(dValue);
                                }
                            }
                        }

                        missingDateFields.Add(fieldName, fieldInfo);
                    }
                }
            }

            return missingDateFields;
        }

        /// <summary>
        /// Writes every day from the earliest to the latest date, inclusive, onto a new sheet,
        /// whether or not it occurs in the data: the field name goes in row 0 and OLE automation
        /// date serials start at row 1. A minimum of 40000.7 and a maximum of 40004.2 become days
        /// 40000 and 40004, so rowcount is 4 and five values, 40000 to 40004, are written.
        /// NewRowCount stays 0, so nothing is appended to the main sheet on this path.
        /// </summary>
        private static void CreateMissingDataOnNewSheet(WorksheetTable table, TalmeVio.Model.CubeDefinition.Database db, Range dest, MissingDataInfo MissingData)
        {
            foreach (var entry in MissingData.MissingDateFields)
            {
                String FieldName = entry.Key;
                var fieldInfo = entry.Value;

                fieldInfo.NewRowCount = 0;
                fieldInfo.NewSheetName = null;
                fieldInfo.NewSheetRowCount = 0;

                if (!fieldInfo.RequiresFixing)
                    continue;

                // Date drops the time of day, so the calendar holds whole days.
                var min = DateTime.FromOADate(fieldInfo.min).Date;
                var max = DateTime.FromOADate(fieldInfo.max).Date;
                
                int rowcount = (max - min).Days;
                var calvalues = new Object[rowcount + 1, 1];

                for (int row = 0; row <= rowcount; row++)
                {
                    calvalues[row, 0] = min.Add(new TimeSpan(row, 0, 0, 0)).ToOADate();
                }

                var calsheet = dest.Worksheet.Workbook.CreateSheet();
                fieldInfo.NewSheetName = calsheet.Name;
                // The array has one column, so its Length is the number of days.
                fieldInfo.NewSheetRowCount = calvalues.Length;
                calsheet.Cells[0, 0].Value = FieldName;
                calsheet.Cells[1, 0, calvalues.Length, 0].Value = calvalues;

                fieldInfo.NewSheetTableDef = new MissingDataTable();
                fieldInfo.NewSheetTableDef.Name = calsheet.Name;
                // The calendar's date field is typed Percent, which makes it a double in the
                // schema and a Double column in GetFieldInfo.
                fieldInfo.NewSheetTableDef.Fields.Add(new Field() { Name = FieldName, DataType = Field.DataTypes.Percent });
            }
        }

        /// <summary>
        /// Lists each whole day from the earliest date up to, but not including, the latest that is
        /// absent from the values seen, and writes them below the data in the field's own column.
        /// With present values 40000 and 40003 the loop checks 40000, 40001 and 40002 and appends
        /// 40001 and 40002, so NewRowCount is 2. The presence check is an exact match on the
        /// double, so a value with a time-of-day fraction does not mark its day as present.
        /// </summary>
        private static void CreateMissingDataOnExistingSheet(WorksheetTable table, TalmeVio.Model.CubeDefinition.Database db, Range dest, MissingDataInfo MissingData)
        {
            int DestTopRow = dest.Row;
            int NewRowCount = dest.RowCount;
            int DestLeftCol = dest.Column;

            foreach (var entry in MissingData.MissingDateFields)
            {
                String FieldName = entry.Key;
                var fieldInfo = entry.Value;

                fieldInfo.NewRowCount = 0;
                fieldInfo.NewSheetName = null;
                fieldInfo.NewSheetRowCount = 0;

                if (!entry.Value.RequiresFixing)
                    continue;

                var datesToBeAdded = new List<Double>();

                var dtMin = DateTime.FromOADate(fieldInfo.min).Date;
                var dtMax = DateTime.FromOADate(fieldInfo.max).Date;
                for (var dt = dtMin; dt < dtMax; dt = dt.Add(new TimeSpan(1, 0, 0, 0)))
                {
                    var oadt = dt.ToOADate();
                    if (!fieldInfo.datesPresent.Contains(oadt))
                    {
                        datesToBeAdded.Add(oadt);
                    }
                }

                fieldInfo.NewRowCount = datesToBeAdded.Count;
                if (fieldInfo.NewRowCount > 0)
                {
                    int fieldIndex = table.Fields.IndexOf(FieldName);
                    // Starts at the first row after the copied data, DestTopRow plus the copied
                    // row count.
                    var destination = dest.Worksheet.Cells[DestTopRow + NewRowCount, DestLeftCol + fieldIndex, DestTopRow + NewRowCount + datesToBeAdded.Count - 1, DestLeftCol + fieldIndex];
                    var values = new object[datesToBeAdded.Count, 1];
                    for (int i = 0; i < datesToBeAdded.Count; i++)
                    {
                        values[i, 0] = datesToBeAdded[i];
                    }
                    destination.Value = values;
                }
            }
        }

        /// <summary>
        /// Header of the dummy column; the CREATECUBE path's SELECT and the XMLA path's view both
        /// keep only rows where it equals 0.
        /// </summary>
        const String DummyColumnName = "__XL3_DUMMY_COLUMN_INDICATOR__";

        /// <summary>
        /// Writes each field's name to the header row and a sample value of its type to the
        /// indicator row. The dummy column goes right after the last field, with 1 in the indicator
        /// row. The dummy field is added to the same collection, the cloned table's field list, so
        /// later index lookups and the schema include it. The returned index equals the field count
        /// before the dummy was added.
        /// </summary>
        private static int InsertDataTypeIndicatorRow(FieldCollection Fields, Worksheet sheet, int HeaderRow, int DummyRow)
        {
            // Write the data type indicator
            for (int i = 0; i < Fields.Count; i++)
            {
				sheet.Cells[HeaderRow, i].Value = Fields[i].Name;
				sheet.Cells[DummyRow, i].Value = GetCellValueForIndicatorRow(Fields[i].DataType);
			}

			int DummyColumnIndex = Fields.Count;

			sheet.Cells[HeaderRow, DummyColumnIndex].Value = DummyColumnName;
			// A 1 on the indicator row is what makes the dummy = 0 filters drop that row.
			sheet.Cells[DummyRow, DummyColumnIndex].Value = 1;

			Field f = new Field();
			f.Name = DummyColumnName;
			f.DataType = Field.DataTypes.Number;
			Fields.Add(f);

			return DummyColumnIndex;
		}

		/// <summary>
		/// Date and Time get a date-like text, Number 1, Percent 0.5 and Text a word; any other
		/// type throws ArgumentException. CreateColumn also uses it for the indicator cell of
		/// calculated columns on the main sheet.
		/// </summary>
		private static object GetCellValueForIndicatorRow(Field.DataTypes type)
		{
			switch (type)
			{
				case Field.DataTypes.Date:
				case Field.DataTypes.Time:
					return "2000-1-1";
				case Field.DataTypes.Number:
					return 1;
				case Field.DataTypes.Percent:
					return 0.5;
				case Field.DataTypes.Text:
					return "text";
				default:
					throw new ArgumentException();

			}
		}

        /// <summary>
        /// Lists, for each level, its caption field and then its key field when they are non-empty,
        /// followed by every measure field when asked; duplicates are kept, and All levels are
        /// included when they name fields.
        /// </summary>
        public static IEnumerable<String> GetRequiredFields(Cube cube, bool IncludeLevels, bool IncludeMeasures)
        {
            var results = new List<String>();

            if (IncludeLevels)
            {
                foreach (var dim in cube.Dimensions)
                {
                    foreach (var hier in dim.Hierarchies)
                    {
                        foreach (var lvl in hier.Levels)
                        {
                            if (!String.IsNullOrEmpty(lvl.CaptionField))
                            {
                                results.Add(lvl.CaptionField);
                            }
                            if (!String.IsNullOrEmpty(lvl.KeyField))
                            {
                                results.Add(lvl.KeyField);
                            }
                        }
                    }
                }
            }
            if (IncludeMeasures)
            {
                foreach (var meas in cube.Measures)
                {
                    results.Add(meas.Field);
                }
            }
            return results;
        }

        /// <summary>
        /// For text fields used by levels, any copied cell holding a non-string value is replaced
        /// by an apostrophe followed by its displayed text, so a number shown as "42" is rewritten
        /// as "'42". Measure fields are not checked, since the required list is built without them,
        /// and empty cells are left as they are.
        /// </summary>
        private static void CheckText(Cube cube, FieldCollection Fields, Range dest)
        {
            var reqFields = GetRequiredFields(cube, true, false);

            int DestTopRow = dest.Row;
            int DestLeftCol = dest.Column;

            for (int i = 0; i < Fields.Count; i++)
            {
                var f = Fields[i];

                if (f.DataType != Field.DataTypes.Text)
                    continue;

                // Only check the required fields (it is not required for text to be decorated in this way in measures)
                if (!reqFields.Contains(f.Name))
                    continue;

                var values = dest.Worksheet.Cells[DestTopRow, DestLeftCol + i, DestTopRow + dest.RowCount - 1, DestLeftCol + i].Value as Object[,];
                if (values != null)
                {
                    int fromRow = values.GetLowerBound(0);
                    int toRow = values.GetUpperBound(0);
                    int col = values.GetLowerBound(1);
                    for (int row = fromRow; row <= toRow; row++)
                    {
                        var value = values[row, col];
                        if (value != null && !(value is String))
                        {
                            // The array may not start at 0, so the sheet row is the data's top row
                            // plus the offset from the lower bound.
                            var cell = dest.Worksheet.Cells[DestTopRow + row - fromRow, DestLeftCol + i];
                            cell.Value = "'" + cell.Text;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// dataSheets holds the next free column per sheet: after the dummy on the main sheet, and
        /// 1 on a calendar sheet, whose column 0 is the date. For time hierarchies with exactly one
        /// level reading a source field and at least one without, each level with a formula gets a
        /// Text caption column and a Number key column, and its CaptionField and KeyField are
        /// rewritten to them. On the XMLA path these go on the calendar sheet, plus a main-sheet
        /// join key. There, later non-time levels get compound keys.
        /// </summary>
        private void CreateCalculatedColumns(TalmeVio.Model.CubeDefinition.Database db, Range dest, MissingDataInfo MissingData, Worksheet sheet, int HeaderRow, int DummyRow, int DataRow, int AvailableColumnIndex, FieldCollection Fields)
        {
            var dataSheets = new Dictionary<String, int>();
            dataSheets.Add(sheet.Name, AvailableColumnIndex);

            foreach (var dim in db.Cube.Dimensions)
            {
                if (dim.DimensionType == Dimension.DimensionTypes.Time)
                {
                    foreach (var hier in dim.Hierarchies)
                    {
                        // Skip any hierarchies that are junk (if Year, Month = 2 levels)
                        if (hier.Levels.Count <= 1)
                            continue;

                        // If this fails, we've got more than one source, so we need to expand something like
                        // Yr Qtr Mth by using DUMMY Union Queries
                        if (hier.Levels.Where(f => !String.IsNullOrEmpty(f.CaptionField)).Count() != 1)
                            continue;

                        // Assume all slave attributes have a calculation column
                        // Halt when this fails
                        if (hier.Levels.Where(f => String.IsNullOrEmpty(f.CaptionField)).Count() <= 0)
                            continue;

                        // The one level that reads a source field; all the date columns are
                        // computed from it.
                        var parentField = hier.Levels.First(f => !String.IsNullOrEmpty(f.CaptionField)).CaptionField;

                        // Each condition is checked only when the ones before it held, so a null
                        // MissingData or a field with no calendar sheet just leaves ok false and
                        // the columns go on the main sheet.
                        MissingDateFieldInfo mdf = null;
                        bool ok = true;
                        ok = ok && (MissingData != null);
                        ok = ok && (MissingData.MissingDateFields != null);
                        ok = ok && (MissingData.MissingDateFields.TryGetValue(parentField, out mdf));
                        ok = ok && (!String.IsNullOrEmpty(mdf.NewSheetName));
                        ok = ok && (mdf.NewSheetRowCount > 0);

                        // Ref is the address of the first date cell, row 1 column 0 of the
                        // calendar sheet or the first data row of the source field on the main
                        // sheet; FillDown in CreateColumn carries the formula down the rows.
                        Worksheet CalcSheet = ok ? sheet.Workbook.Worksheets[mdf.NewSheetName] : sheet;
                        var LinkedCell = ok ? CalcSheet.Cells[1, 0] : CalcSheet.Cells[DataRow, Fields.IndexOf(parentField)];
                        var Ref = LinkedCell.GetAddress(false, true);

                        for (int i = 0; i < hier.Levels.Count; i++)
                        {
                            var lvl = hier.Levels[i];

                            String CaptionFormula, KeyFormula;
                            GetDateCalcFormula(Ref, lvl, out CaptionFormula, out KeyFormula);

                            if (!String.IsNullOrEmpty(CaptionFormula))
                            {
                                // A calendar sheet has its header in row 0, no indicator row (-1)
                                // and data from row 1, with NewSheetRowCount rows; the main sheet
                                // uses its own layout and the copied row count.
                                FieldCollection destFields = ok ? mdf.NewSheetTableDef.Fields : Fields;
                                int newRowCount = ok ? mdf.NewSheetRowCount : dest.RowCount;
                                // On the CREATECUBE path mdf exists without a calendar sheet, so
                                // main-sheet formulas also fill the rows appended under the data.
                                int newExtraRows = mdf == null ? 0 : mdf.NewRowCount;
                                int HeaderRowIndex = ok ? 0 : HeaderRow;
                                int DummyRowIndex = ok ? -1 : DummyRow;
                                int DataRowIndex = ok ? 1 : DataRow;

                                int tempint;
                                if (!dataSheets.TryGetValue(CalcSheet.Name, out tempint))
                                {
                                    tempint = 1;
                                }

                                // Create the caption
                                String fieldName = "__XL3_DATE_COLUMN_" + tempint.ToString() + "__";
                                CreateColumn(CalcSheet, newRowCount, newExtraRows, HeaderRowIndex, DummyRowIndex, DataRowIndex, tempint, CaptionFormula, fieldName, Field.DataTypes.Text);

                                // Create the caption field object
                                Field capField = new Field();
                                capField.Name = fieldName;
                                capField.DataType = Field.DataTypes.Text;
                                destFields.Add(capField);

                                // Show it's possible to use it
                                lvl.CaptionField = capField.Name;

                                tempint++;
                                dataSheets[CalcSheet.Name] = tempint;

                                // Create the key
                                String keyFieldName = "__XL3_DATE_COLUMN_" + tempint.ToString() + "__";
                                CreateColumn(CalcSheet, newRowCount, newExtraRows, HeaderRowIndex, DummyRowIndex, DataRowIndex, tempint, KeyFormula, keyFieldName, Field.DataTypes.Number);
 
                                // Create the key field object
                                Field keyField = new Field();
                                keyField.Name = keyFieldName;
                                keyField.DataType = Field.DataTypes.Number;
                                destFields.Add(keyField);

                                // Show it's possible to use it
                                lvl.KeyField = keyField.Name;

                                tempint++;
                                dataSheets[CalcSheet.Name] = tempint;

                                if (ok)
                                {
                                    // Records the level as joined so AddDimensionToDatabase and
                                    // AddDimensionToMeasureGroup bind it to the calendar table;
                                    // Dictionary.Add throws if the same level is added twice.
                                    MissingData.LevelsJoined.Add(lvl, mdf);

                                    // For the hierarchy's last level, the same key formula is
                                    // rebuilt against the main sheet's date column and written
                                    // there; that column becomes the fact table join field and the
                                    // calendar's key column the dimension table join field.
                                    if (i == hier.Levels.Count - 1)
                                    {
                                        // Each foreign key association should have one of these
                                        GetDateCalcFormula(sheet.Cells[DataRow, Fields.IndexOf(parentField)].GetAddress(false, true), lvl, out CaptionFormula, out KeyFormula);

                                        // Create the key but in the main sheet
                                        tempint = dataSheets[sheet.Name];
                                        String fieldName2 = "__XL3_DATE_COLUMN_" + tempint.ToString() + "__";
                                        CreateColumn(sheet, dest.RowCount, mdf.NewRowCount, HeaderRow, DummyRow, DataRow, tempint, KeyFormula, fieldName2, Field.DataTypes.Number);
                                        Fields.Add(new Field() { Name = fieldName2, DataType = Field.DataTypes.Number });

                                        mdf.NewSheetTableDef.FactTableJoinField = fieldName2;
                                        mdf.NewSheetTableDef.DimensionTableJoinField = keyFieldName;  

                                        tempint++;
                                        dataSheets[sheet.Name] = tempint;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (!IsAS2000(db.ServerVersion))
                {
                    foreach (var hier in dim.Hierarchies)
                    {
                        // Compound keys are built only for hierarchies with at least two non-All
                        // levels, and only on the XMLA path, since the branch condition excludes
                        // the other.
                        if (hier.Levels.Count(l => l.Type != Level.LevelTypes.All) >= 2)
                        {
                            for (int i = 0; i < hier.Levels.Count; i++)
                            {
                                var lvl = hier.Levels[i];
                                if (lvl.Type != Level.LevelTypes.All)
                                {
                                    String formula = "";
                                    String op = "=";
                                    int hits = 0;
                                    // Concatenates the caption cells of this level and every
                                    // non-All level above it with "|" between, so for Country then
                                    // City, City's key formula reads =<Country cell>&"|"&<City
                                    // cell>.
                                    for (int j = 0; j <= i; j++)
                                    {
                                        var l = hier.Levels[j];
                                        if (l.Type != Level.LevelTypes.All)
                                        {
                                            String lname = l.CaptionField;
                                            String formulapart = sheet.Cells[DataRow, Fields.IndexOf(lname)].GetAddress(false, true);
                                            formula += op + formulapart;
                                            op = "&\"|\"&";
                                            hits++;
                                        }
                                    }
                                    // The first non-All level has only one part and keeps its own
                                    // key; later levels get a Text key column named by its column
                                    // index, which replaces their KeyField.
                                    if (hits >= 2)
                                    {
                                        int hitnum = dataSheets[sheet.Name];
                                        String keyname = "__XL3_COMPOUNDKEY_COLUMN_" + hitnum.ToString() + "__";
                                        lvl.KeyField = keyname;

                                        CreateColumn(sheet, dest.RowCount, 0, HeaderRow, DummyRow, DataRow, hitnum, formula, keyname, Field.DataTypes.Text);
                                        Fields.Add(new Field() { Name = keyname, DataType = Field.DataTypes.Text });

                                        hitnum++;
                                        dataSheets[sheet.Name] = hitnum;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a TEXT-based caption and a numeric key from the date in Ref using the locale
        /// letters: Year uses four year letters for both; Month's key is year then two month
        /// letters, its caption four month letters and the year; Day's key is year, month, day and
        /// its caption day, month name, year. Quarter uses YEAR and MONTH: month 5 gives Int(4/3)+1
        /// = 2, so the caption is "Qtr2 " plus the year and the key the year with 2 appended. Other
        /// level types leave both formulas null.
        /// </summary>
        private static void GetDateCalcFormula(String Ref, Level lvl, out String CaptionFormula, out String KeyFormula)
        {
            CaptionFormula = null;
            KeyFormula = null;
            switch (lvl.Type)
            {
                case Level.LevelTypes.Year:
                    KeyFormula = CreateDateKeyFormula(Ref, YearFormatChar.ToString().Repeat(4));
                    CaptionFormula = CreateDateCaptionFormula(Ref, YearFormatChar.ToString().Repeat(4));                    
                    break;
                case Level.LevelTypes.Quarter:
                    KeyFormula = "=Value(Year(" + Ref + ") & (Int((Month(" + Ref + ")-1)/3)+1))";
                    CaptionFormula = "=\"Qtr\" & Int((Month(" + Ref + ")-1)/3)+1 & \" \" & Year(" + Ref + ")";
                    break;
                case Level.LevelTypes.Month:
                    KeyFormula = CreateDateKeyFormula(Ref, YearFormatChar.ToString().Repeat(4) + MonthFormatChar.ToString().Repeat(2));
                    CaptionFormula = CreateDateCaptionFormula(Ref, MonthFormatChar.ToString().Repeat(4) + " " + YearFormatChar.ToString().Repeat(4));
                    break;
                case Level.LevelTypes.Day:
                    KeyFormula = CreateDateKeyFormula(Ref, YearFormatChar.ToString().Repeat(4) + MonthFormatChar.ToString().Repeat(2) + DayFormatChar.ToString().Repeat(2));
                    CaptionFormula = CreateDateCaptionFormula(Ref, DayFormatChar.ToString().Repeat(2) + " " + MonthFormatChar.ToString().Repeat(4) + " " + YearFormatChar.ToString().Repeat(4));
                    break;
            }
        }

        /// <summary>
        /// With reference R and format yyyy this gives =Text(R, "yyyy").
        /// </summary>
        private static String CreateDateCaptionFormula(String Reference, String Format)
        {
            return "=Text(" + Reference + ", \"" + Format + "\")";
        }

        /// <summary>
        /// The same TEXT result is wrapped in Value, so a year-then-month format yields a number
        /// equal to year times 100 plus month.
        /// </summary>
        private static String CreateDateKeyFormula(String Reference, String Format)
        {
            return "=Value(Text(" + Reference + ", \"" + Format + "\"))";
        }

        /// <summary>
        /// Writes the header, the indicator value when DummyRow is not -1, and the formula in the
        /// first data row, then fills it down RowCount plus ExtraRowCount rows: DataRow 2 with 100
        /// rows and 5 extra fills rows 2 to 106.
        /// </summary>
        private static void CreateColumn(Worksheet sheet, int RowCount, int ExtraRowCount, int HeaderRow, int DummyRow, int DataRow, int AvailableColumnIndex, String Formula, String fieldName, Field.DataTypes type)
        {
            sheet.Cells[HeaderRow, AvailableColumnIndex].Value = fieldName;
            if (DummyRow > -1)
            {
                sheet.Cells[DummyRow, AvailableColumnIndex].Value = GetCellValueForIndicatorRow(type);
            }
            sheet.Cells[DataRow, AvailableColumnIndex].Formula = Formula;
            sheet.Cells[DataRow, AvailableColumnIndex, DataRow + RowCount + ExtraRowCount - 1, AvailableColumnIndex].FillDown();
        }

        /// <summary>
        /// Names each non-All level as [Dim].[Level], or [Dim].[Hier].[Level] when the dimension
        /// has more than one hierarchy, and lists its NAME and KEY, then each property, then each
        /// measure. The order must match AddSelectFields, since values are paired by position.
        /// </summary>
        private void AddInsertFields(StringBuilder sb, Cube Cube)
        {
            var sep = "";
            foreach (var dim in Cube.Dimensions)
            {
                foreach (var hier in dim.Hierarchies)
                {
                    foreach (var lvl in hier.Levels)
                    {
                        if (lvl.Type != Level.LevelTypes.All)
                        {
                            String hierarchy = dim.Hierarchies.Count > 1 ? "[" + dim.Caption + "].[" + hier.Caption + "].[" + lvl.Caption + "]" : "[" + dim.Caption + "].[" + lvl.Caption + "]";
                            sb.Append(sep + hierarchy + ".NAME , " + hierarchy + ".KEY");
                            sep = ",";

                            foreach (var prop in lvl.Properties)
                            {
                                sb.Append(sep + hierarchy + ".[" + prop.Caption + "]");
                            }

                            sb.AppendLine();
                        }
                    }
                }
            }

            foreach (var meas in Cube.Measures)
            {
                sb.AppendLine(sep + "[Measures].[" + meas.Caption + "]");
                sep = ",";
            }
        }

        /// <summary>
        /// Selects the caption and key fields of each non-All level, using the caption field again
        /// as key when no key field is set, then each property field, then each measure field, all
        /// qualified with the "[Sheet$]" table name. Date levels already name the formula columns
        /// set by CreateCalculatedColumns.
        /// </summary>
        private void AddSelectFields(StringBuilder sb, Cube Cube, String SheetName)
        {
            var sep = "";
            var sheetName = "[" + SheetName + "$]";
            foreach (var dim in Cube.Dimensions)
            {
                foreach (var hier in dim.Hierarchies)
                {
                    foreach (var lvl in hier.Levels)
                    {
                        if (lvl.Type != Level.LevelTypes.All)
                        {
                            var captionField = "[" + lvl.CaptionField + "]";
                            var keyField = String.IsNullOrEmpty(lvl.KeyField) ? captionField : "[" + lvl.KeyField + "]";
                            sb.Append(sep + sheetName + "." + captionField + ", " + sheetName + "." + keyField);
                            sep = ",";

                            foreach (var prop in lvl.Properties)
                            {
                                sb.Append(sep + sheetName + ".[" + prop.Field + "]");
                            }

                            sb.AppendLine();
                        }
                    }
                }
            }

            foreach (var meas in Cube.Measures)
            {
                sb.AppendLine(sep + sheetName + ".[" + meas.Field + "]");
                sep = ",";
            }
        }

        /// <summary>
        /// Wraps each calculated measure in COMMAND ( ... ) with its expression in apostrophes,
        /// continuing the shared separator after the measures.
        /// </summary>
        private void AddCalculatedMeasures(StringBuilder sb, Cube Cube, ref String sep, Version ServerVersion)
        {
            // Create the calculated measures
            foreach (var calc in Cube.CalculatedMeasures)
            {
                sb.AppendLine(sep + "COMMAND (");
                AddCalculatedMeasure(sb, ServerVersion, calc, true);
                sb.AppendLine(")");
                sep = ",";
            }
        }

        /// <summary>
        /// NON_EMPTY_BEHAVIOR is only written for versions above 8.0, so a 9.0 server gets it while
        /// the CREATE CUBE path, limited to 8.0 and below, never does. VISIBLE is written as 1 or 0
        /// for each member.
        /// </summary>
        private static void AddCalculatedMeasure(StringBuilder sb, Version ServerVersion, CalculatedMeasure calc, bool UseApos)
        {
            String apos = UseApos ? "'" : "";
            sb.AppendLine("CREATE MEMBER CurrentCube.[Measures].[" + calc.Caption + "]");
            sb.AppendLine("AS " + apos + calc.Mdx + apos);
            if (ServerVersion > new Version(8, 0) && !String.IsNullOrEmpty(calc.NonEmptyBehavior))
            {
                sb.AppendLine(", NON_EMPTY_BEHAVIOR = {" + calc.NonEmptyBehavior + "}");
            }
            if (!String.IsNullOrEmpty(calc.FormatString))
            {
                sb.AppendLine(", FORMAT_STRING = '" + calc.FormatString + "'");
            }
            sb.AppendLine(", VISIBLE = " + (calc.Visible ? "1" : "0"));
        }

        /// <summary>
        /// Writes a DIMENSION entry per dimension, a HIERARCHY entry only when there is more than
        /// one hierarchy, and a LEVEL entry for each level including All, with type, sort option,
        /// the blank-name hiding flag and any PROPERTY entries appended on the same line.
        /// </summary>
        private void AddDimensions(StringBuilder sb, Cube Cube, bool HideBlankMembers, ref String sep)
        {
            foreach (var dim in Cube.Dimensions)
            {
                sb.Append(sep + "DIMENSION [" + dim.Caption + "]");
                if (dim.DimensionType == Dimension.DimensionTypes.Time)
                {
                    sb.Append(" TYPE TIME");
                }
                sb.AppendLine();
                sep = ",";

                foreach (var hier in dim.Hierarchies)
                {
                    if (dim.Hierarchies.Count > 1)
                    {
                        sb.AppendLine(sep + "HIERARCHY [" + hier.Caption + "]");
                        sep = ",";
                    }

                    foreach (var lvl in hier.Levels)
                    {
                        sb.Append(sep + "LEVEL [" + lvl.Caption + "]");
                        switch (lvl.Type)
                        {
                            case Level.LevelTypes.All: sb.Append(" TYPE ALL"); break;
                            case Level.LevelTypes.Year: sb.Append(" TYPE YEAR"); break;
                            case Level.LevelTypes.Quarter: sb.Append(" TYPE QUARTER"); break;
                            case Level.LevelTypes.Month: sb.Append(" TYPE MONTH"); break;
                            case Level.LevelTypes.Day: sb.Append(" TYPE DAY"); break;
                        }
                        switch (lvl.SortOrder)
                        {
                            case Level.LevelSortOrders.Name: sb.Append(" OPTIONS(SORTBYNAME)"); break;
                            case Level.LevelSortOrders.Key: sb.Append(" OPTIONS(SORTBYKEY)"); break;
                        }

                        if (HideBlankMembers)
                        {
                            sb.Append(" HIDE_MEMBER_IF BLANK_NAME");
                        }

                        // Add the properties
                        if (lvl.Properties.Count > 0)
                        {
                            sep = ",";
                            foreach (var prop in lvl.Properties)
                            {
                                sb.Append(sep + "PROPERTY [" + prop.Caption + "]");
                            }
                        }

                        sb.AppendLine();
                    }
                }
                sep = ",";
            }
        }

        /// <summary>
        /// The aggregate defaults to SUM for types other than Min, Max and Count. A Number field or
        /// any Count measure is typed DBTYPE_I4, otherwise DBTYPE_R8, so a Percent field keeps its
        /// fraction.
        /// </summary>
        private void AddMeasures(StringBuilder sb, Cube Cube, FieldCollection Fields, ref String sep)
        {
            foreach (var meas in Cube.Measures)
            {
                sb.Append(sep + "MEASURE [" + meas.Caption + "] FUNCTION ");

                switch (meas.AggregateType)
                {
                    case AggregateTypes.Min: sb.Append("MIN"); break;
                    case AggregateTypes.Max: sb.Append("MAX"); break;
                    case AggregateTypes.Count: sb.Append("COUNT"); break;
                    default: sb.Append("SUM"); break;
                }

                if (!String.IsNullOrEmpty(meas.FormatString))
                {
                    sb.Append(" FORMAT '" + meas.FormatString + "'");
                }

                sb.Append(" TYPE ");
                if (Fields[meas.Field].DataType == Field.DataTypes.Number || meas.AggregateType == AggregateTypes.Count)
                {
                    sb.AppendLine("DBTYPE_I4");
                }
                else
                {
                    sb.AppendLine("DBTYPE_R8");
                }
                if (!meas.Visible)
                {
                    sb.Append(" HIDDEN");
                }

                sep = ",";
            }
        }

        /// <summary>
        /// Finds each connection in the workbook whose XL3_DB_GUID equals the one on conn and
        /// brings its server, database and cube in line with conn, replacing only values that
        /// differ; the caption property is copied on each match. Connections without the GUID
        /// property are skipped. conn is expected to carry both properties, as the connection
        /// returned by BuildCube does.
        /// </summary>
        public void UpdateExistingConnections(Connection conn, Workbook book)
        {
            String guid = conn.Properties["XL3_DB_GUID"];
            String caption = conn.Properties["XL3_SERVER_CAPTION"];

            foreach (var myconn in book.Connections)
            {
                String otherGuid;
                if (myconn.Properties.TryGetValue("XL3_DB_GUID", out otherGuid) && otherGuid == guid)
                {
                    if (myconn.Server.Value != conn.Server.Value)
                    {
                        // A new StringVariable is assigned rather than the existing one being
                        // changed.
                        myconn.Server = new StringVariable(conn.Server.Value);
                    }

                    if (myconn.Database.Value != conn.Database.Value)
                    {
                        myconn.Database = new StringVariable(conn.Database.Value);
                    }

                    if (myconn.Cube.Value != conn.Cube.Value)
                    {
                        myconn.Cube = new StringVariable(conn.Cube.Value);
                    }
                    myconn.Properties["XL3_SERVER_CAPTION"] = caption;
                }
            }
        }

        #region WriteBackLayoutController methods
        /// <summary>
        /// The explicit interface members forward to the static methods, so callers through
        /// ISpreadsheetCubeBuilder and static callers get the same layout and column lookups.
        /// </summary>
        int ISpreadsheetCubeBuilder.GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, int lvl, out int keycol)
        {
            return GetWritebackWorksheetColumn(fieldColumns, hier, lvl, out keycol);
        }

        int ISpreadsheetCubeBuilder.GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, Level lvl, out int keycol)
        {
            return GetWritebackWorksheetColumn(fieldColumns, hier, lvl, out keycol);
        }

        int ISpreadsheetCubeBuilder.GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Hierarchy hier, int lvl)
        {
            return GetWritebackWorksheetColumn(fieldColumns, hier, lvl);
        }

        int ISpreadsheetCubeBuilder.GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Level lvl)
        {
            return GetWritebackWorksheetColumn(fieldColumns, lvl);
        }

        int ISpreadsheetCubeBuilder.GetWritebackWorksheetColumn(Dictionary<String, int> fieldColumns, Measure meas)
        {
            return GetWritebackWorksheetColumn(fieldColumns, meas);
        }

        Dictionary<String, int> ISpreadsheetCubeBuilder.GetWritebackWorksheetLayout(Cube cube)
        {
            return GetWritebackWorksheetLayout(cube);
        }

        IEnumerable<String> ISpreadsheetCubeBuilder.GetRequiredFields(Cube cube, bool IncludeLevels, bool IncludeMeasures)
        {
            return GetRequiredFields(cube, IncludeLevels, IncludeMeasures);
        }
        #endregion
    }
}
