/*
 * Imports terminology content into SQL Server for a per-call WCF service: coding schemes and value
 * sets from Excel workbooks, code mappings from a streamed workbook, and coding schemes built from
 * RRF flat files. Each import writes the upload into a freshly numbered temporary folder and reads
 * its sheet through the configured OLE DB connection string, with the token "file_path" replaced
 * by the file's path. It checks required columns and values, bulk-inserts the rows into a staging
 * table through a SqlDataAdapter, and runs a stored procedure whose result set is appended to the
 * MESSAGE table. Most validation and load failures come back as FATAL ERROR rows of that same
 * table. NOTIFY rows from the procedures are turned into change notifications and then removed.
 * The bool-returning wrappers funnel files into the same Excel paths and report success as the
 * absence of FATAL ERROR rows.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO;
using System.Reflection;
using Minotia.Configuration;
using System.Xml;
using System.ServiceModel;
using System.Collections.Generic;
using MinoTia.EVS.CTSImport;
using MinoTia.Tracing;


namespace MinoTia.EVS.CTSService
{
    /// <summary>
    /// PerCall gives every service call its own instance, so ds, tempFolderName and the connection
    /// strings belong to one call. Only the two static lock objects coordinate work between calls
    /// that run at the same time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class CTSImportImpl : ICTSImport
    {
        /// <summary>
        /// The ten code-mapping columns. ImportCodeMappingSimple adds any of them the sheet lacks
        /// as empty columns, so the staging insert always carries all ten.
        /// </summary>
        private static string[] columns = new string[] { "mapname", "description", "fromcodesystem", "tocodesystem", "fromcodesystemversion", "tocodesystemversion",
                "fromconceptcode", "toconceptcode", "quality", "status" };
        /// <summary>
        /// Two column pairs: code systems and concept codes. A mapping sheet that has one column of
        /// a pair must also have the other, and must have at least one pair, unless it has a status
        /// column.
        /// </summary>
        private static string[][] mappingColumnPairs = new string[2][] { new string[] { "fromcodesystem", "tocodesystem" },
                                   new string[] { "fromconceptcode", "toconceptcode" } };
        /// <summary>
        /// The folder of the executing assembly. The script, text-file, package and temporary
        /// folders are all resolved relative to it.
        /// </summary>
        private static string applicationFolderName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Static, so it is shared by every per-call instance. CreateTemporaryFolder holds it while
        /// it picks and creates a folder number.
        /// </summary>
        private static object temporaryFolderLock = new object();
        /// <summary>
        /// Static, so InsertCodingSchemes serializes across all instances for the whole time
        /// dbo.CSTemp is being dropped, filled and read.
        /// </summary>
        private static object codingSchemeTempTableLock = new object();
        /// <summary>
        /// Backing field for MappingTempTable. It stays null until the first get reads the
        /// configuration.
        /// </summary>
        private string _mappingTempTable;
        /// <summary>
        /// Lazily reads the CodeMappingTempTable setting and falls back to dbo.TempMapping when the
        /// setting is absent. The value is concatenated directly into a SELECT statement, so it
        /// must be a plain table name.
        /// </summary>
        public string MappingTempTable { get {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (this._mappingTempTable == null)
            {
                this._mappingTempTable = ConfigurationManager.ServiceAppSettings["CodeMappingTempTable"];
                if (this._mappingTempTable == null)
                    this._mappingTempTable = "dbo.TempMapping";
            }
            return this._mappingTempTable; } } 
        // Assigning null makes the next get read the configuration again.
        set {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            this._mappingTempTable = value;  
            }} }

        /// <summary>
        /// Full path of the numbered folder taken for the current call, assigned by
        /// CreateTemporaryFolder. It is null until that runs, so every method that writes or reads
        /// it depends on CreateTemporaryFolder being called first.
        /// </summary>
        private string tempFolderName;
        /// <summary>
        /// Must contain the literal token "file_path". Each Excel import replaces that token with
        /// the path of the workbook it has just written.
        /// </summary>
        private string oleDbConnectionString;
        /// <summary>
        /// The MESSAGE DataSet that every DataSet-returning method fills and returns. Rows
        /// accumulate on the instance, so the error-count checks assume a fresh instance per call.
        /// </summary>
        private DataSet ds;
        /// <summary>
        /// Built when the instance is created. If the setting is missing, concatenating null adds
        /// nothing, so the path ends at the application folder and a separator.
        /// </summary>
        private string sqlScriptsFolderName = applicationFolderName + Path.DirectorySeparatorChar + ConfigurationManager.ServiceAppSettings["SqlScriptsFolder"];
        private string textFilesFolderName = applicationFolderName + Path.DirectorySeparatorChar + ConfigurationManager.ServiceAppSettings["TextFilesFolder"];
        private string packageFilesFolderName = applicationFolderName + Path.DirectorySeparatorChar + ConfigurationManager.ServiceAppSettings["PackageFilesFolder"];
        /// <summary>
        /// A folder name relative to applicationFolderName. CreateTemporaryFolder creates it if
        /// needed and makes the numbered Temp folders inside it.
        /// </summary>
        private string temporaryFolderName = ConfigurationManager.ServiceAppSettings["TemporaryFolder"];
        /// <summary>
        /// Remains null when neither Connections.xml nor the SqlClientDBConnection entry yields a
        /// value. Every SqlConnection in this class is then built from null.
        /// </summary>
        private string sqlClientDBConnectionString = null;
        /// <summary>
        /// File names under which uploaded simple-format workbooks are written into the temporary
        /// folder before OLE DB opens them.
        /// </summary>
        private string xlsSimpleCS = "ImportCSSimpleFormat.xls";
        private string xlsSimpleVS = "ImportVSSimpleFormat.xls";
        private string xlsSimpleCM = "ImportCMSimpleFormat.xls";

        /// <summary>
        /// Maps each source abbreviation to an OID, one SAB|OID pair per line. Unlike the RRF
        /// files, it lives in textFilesFolderName, so one copy is shared by every import.
        /// </summary>
        private string flatFileUMLS_SAB_ISO_Map = "UMLS_SAB_ISO_Map.txt";

        /// <summary>
        /// RRF file names used inside the temporary folder. They are written by the byte-array
        /// ImportRRFFiles and read by ImportRRFFiles(bool).
        /// </summary>
        private string flatFileMRCONSO = "MRCONSO.RRF";
        private string flatFileMRDOC = "MRDOC.RRF";
        private string flatFileMRHIER = "MRHIER.RRF";

        private string flatFileMRREL = "MRREL.RRF";
        private string flatFileMRSAB = "MRSAB.RRF";

        /// <summary>
        /// One source abbreviation per line, naming the sources to import from the RRF files.
        /// </summary>
        private string flatFileCodingSchemeName = "CSNames.txt";
        /// <summary>
        /// Workbook names used by the bool wrappers. Those wrappers write the upload under these
        /// names, read it back as bytes, and pass it to the simple-format imports.
        /// </summary>
        private string xlsCS = "ImportCS.xls";
        private string xlsVS = "ImportVS.xls";

        /// <summary>
        /// Builds the MESSAGE DataSet, then reads the OLE DB connection string. It then resolves
        /// the SQL connection string in order: first Connections.xml, then the
        /// SqlClientDBConnection entry, then null.
        /// </summary>
        public CTSImportImpl()
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            this.ds = this.CreateDataSet();
            this.oleDbConnectionString = ConfigurationManager.ConnectionStrings["OleDBConnection"].ConnectionString;
            try
            {
                // Falls back only when GetConnectionString throws, for example on a missing or
                // malformed Connections.xml. A file that loads but has no ConnectionString element
                // returns null, and that null is kept.
                this.sqlClientDBConnectionString = GetConnectionString();
            }
            catch
            {
                try
                {
                    this.sqlClientDBConnectionString = ConfigurationManager.ConnectionStrings["SqlClientDBConnection"].ConnectionString;
                }
                catch
                {
                    this.sqlClientDBConnectionString = null;
                }
            }
            } }

        /// <summary>
        /// Creates one MESSAGE table with untyped columns in the order PK_LOG, LOG_TYPE, OPERATION,
        /// FILE, LOG_MESSAGE. The object arrays added positionally in the RRF imports rely on this
        /// order. Stored-procedure results are merged into the table by column name.
        /// </summary>
        private DataSet CreateDataSet() {

            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
                

            DataSet ds = new DataSet();
            ds.Tables.Add("MESSAGE");
            ds.Tables["MESSAGE"].Columns.Add("PK_LOG");
            ds.Tables["MESSAGE"].Columns.Add("LOG_TYPE");
            ds.Tables["MESSAGE"].Columns.Add("OPERATION");
            ds.Tables["MESSAGE"].Columns.Add("FILE");
            ds.Tables["MESSAGE"].Columns.Add("LOG_MESSAGE");

            return ds;
            } }

        /// <summary>
        /// Validates and loads a coding-scheme workbook. It writes the bytes to the temporary
        /// folder and reads the CodingScheme sheet. It requires five columns and a dotted numeric
        /// CodingSchemeID on every non-blank row, then hands the table to InsertCodingSchemes. Each
        /// failure adds FATAL ERROR rows, deletes the folder and returns ds.
        /// </summary>
        public DataSet ImportCSfromXSLSimple(byte[] buffer)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
                

            Console.WriteLine("Start: " + DateTime.Now.ToString());
            DataRow row;
            // Only null is rejected here. An empty array is written as a zero-byte file, fails
            // when OLE DB opens it, and is reported by one of the catch blocks below.
            if (buffer == null)
            {
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "The Excel file size received by server is 0!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }

            // Must come first: it assigns tempFolderName, which every path below is built from.
            this.CreateTemporaryFolder();
            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + xlsSimpleCS, buffer);
            Console.WriteLine("File has been copied on server: " + DateTime.Now.ToString());

            DataTable tableCS;
            OleDbConnection excelConnection = null;
            try
            {
                String fullPathFile = tempFolderName + Path.DirectorySeparatorChar + xlsSimpleCS;
                String excelConnectionString = this.oleDbConnectionString.Replace("file_path", fullPathFile);
                excelConnection = new OleDbConnection(excelConnectionString);
                excelConnection.Open();
                // Lists the workbook's sheets. A sheet whose name contains spaces is reported
                // quoted, such as 'Coding Scheme$', which is why both the quoted and unquoted
                // forms are compared.
                DataTable dt = excelConnection.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, null);

                string tableName = "";
                // Spaces are removed before comparing, so a sheet named "Coding Scheme" matches,
                // but tableName keeps the original spelling for the query. If several rows match,
                // the last one wins. If none match, tableName stays empty and the SELECT fails
                // with an OleDbException.
                foreach (DataRow dr in dt.Rows)
                {
                    if (((string)dr["TABLE_NAME"]).Replace(" ", "") == "'CodingScheme$'" || ((string)dr["TABLE_NAME"]).Replace(" ", "") == "CodingScheme$")
                        tableName = (string)dr["TABLE_NAME"];
                    else
                        if ((string)dr["TABLE_NAME"] == "CodingScheme")
                            tableName = (string)dr["TABLE_NAME"] + "$";
                }

                // The brackets let a sheet name with spaces or a quote stand as one table name.
                OleDbCommand cmdCSExcel = new OleDbCommand("SELECT * FROM [" + tableName + "]", excelConnection);
                OleDbDataAdapter adaptorCSExcel = new OleDbDataAdapter();
                adaptorCSExcel.SelectCommand = cmdCSExcel;
                tableCS = new DataTable();

                adaptorCSExcel.Fill(tableCS);
                excelConnection.Close();
                adaptorCSExcel = null;
            }
            catch (OleDbException)
            {

                if (excelConnection != null)
                    excelConnection.Close();
                this.DeleteFolder(tempFolderName);
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["FILE"] = "Excel File";
                row["OPERATION"] = "Primary Check";
                row["LOG_MESSAGE"] = "Coding Scheme Sheet does not exists in Excel File!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }
            catch
            {

                if (excelConnection != null)
                    excelConnection.Close();
                this.DeleteFolder(tempFolderName);
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "An error has been encounter while execution!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }
            Console.WriteLine("End read from xls: " + DateTime.Now.ToString());

            // Required columns. Each is matched case-insensitively after spaces are removed from
            // the sheet's caption, so "Coding Scheme ID" matches CodingSchemeID. Any further
            // columns, such as ParentConcept or Rel: and property columns, pass through to
            // InsertCodingSchemes unchanged.
            String[] columnNames = new string[] { "CodingSchemeID", "CodingSchemeName","Language", "Conceptcode", "ConceptDescription"};

            //checking column names
            for (int i = 0; i < columnNames.Length; i++)
            {
                int j = 0;
                // The loop leaves j equal to Columns.Count only when no caption matched.
                for (; j < tableCS.Columns.Count; j++)
                {

                    if (tableCS.Columns[j].Caption.Replace(" ", "").ToLower() == columnNames[i].ToLower())
                    {
                        break;
                    }
                }

                if (j == tableCS.Columns.Count)
                {

                    row = ds.Tables["MESSAGE"].NewRow();
                    // PK_LOG takes the index of the required column, so a missing CodingSchemeID
                    // is logged with 0.
                    row["PK_LOG"] = i;
                    row["LOG_TYPE"] = "FATAL ERROR";
                    row["OPERATION"] = "Primary Check";
                    row["FILE"] = "Excel File";
                    row["LOG_MESSAGE"] = "Column " + columnNames[i] + " does not exist in excel sheet!";
                    ds.Tables["MESSAGE"].Rows.Add(row);
                }
            }

            // Returns only after every missing column has been reported, so one response lists
            // them all.
            if ((ds.Tables["MESSAGE"].Rows.Count > 0))
            {
                this.DeleteFolder(tempFolderName);
                return ds;
            } 
            int CodingSchemeIDColumnIndex = -1;


            //checking Coding scheme id column values
            CodingSchemeIDColumnIndex = 0;

            for (; CodingSchemeIDColumnIndex < tableCS.Columns.Count; CodingSchemeIDColumnIndex++)
            {

                if (tableCS.Columns[CodingSchemeIDColumnIndex].Caption.Replace(" ", "").ToLower() ==  "CodingSchemeID".ToLower())
                {
                    break;
                }
            }

            // One or more digit groups joined by single dots. For example, "1.2.3" and "42" match,
            // while "1..2", "1.a" and ".1" do not.
            Regex regExCSID = new Regex("^[0-9]+(\\.[0-9]+)*$");
            for (int index = 0; index < tableCS.Rows.Count; index++)
            {

                row = tableCS.Rows[index];
                Boolean emptyRow = true;

                // A row counts as blank when every cell is null or whitespace. A DBNull cell
                // prints as an empty string, so it counts as blank too, and such rows are skipped,
                // not reported.
                foreach (DataColumn col in tableCS.Columns)
                {
                    if (row[col] != null && row[col].ToString().Trim() != String.Empty)
                    {
                        emptyRow = false;
                        break;
                    }
                }
                if (emptyRow)
                {
                    continue;
                }

                Object tempCodingSchemeID = row[CodingSchemeIDColumnIndex];

                // A DBNull cell gives an empty string and is reported as a missing value; any
                // other text is tested against the pattern after trimming.
                if (tempCodingSchemeID == null || tempCodingSchemeID.ToString().Trim() == String.Empty || !regExCSID.IsMatch(tempCodingSchemeID.ToString().Trim()))
                {

                    row = ds.Tables["MESSAGE"].NewRow();
                    // PK_LOG holds the zero-based data index. The message adds 2 because sheet row
                    // 1 is the header, so data index 0 is sheet row 2.
                    row["PK_LOG"] = index;
                    row["LOG_TYPE"] = "FATAL ERROR";
                    row["OPERATION"] = "Primary Check";
                    row["FILE"] = "Excel File";
                    if(tempCodingSchemeID == null || tempCodingSchemeID.ToString().Trim() == String.Empty)
                        row["LOG_MESSAGE"] = "Value for column CodingSchemeID (row = " + (index + 2) + ") does not exist in excel sheet!";
                    else
                        row["LOG_MESSAGE"] = "Value " + tempCodingSchemeID.ToString().Trim() + " for column CodingSchemeID (row = " + (index + 2) + ") does not match the regular expression [0-9]+(.[0-9]+)* !";
                    ds.Tables["MESSAGE"].Rows.Add(row);
                }

            }

            if ((ds.Tables["MESSAGE"].Rows.Count > 0))
            {
                this.DeleteFolder(tempFolderName);
                return ds;
            }


            // From here InsertCodingSchemes owns the rest of the work, including deleting the
            // temporary folder.
            return this.InsertCodingSchemes(tableCS);
        } }

        // Stores the rows of tableCS (CodingSchemeID, CodingSchemeName, Language, ConceptCode, ConceptDescription,
        // ParentConcept, Rel: and property columns) through dbo.CSTemp and EXEC_INSERT_CS_SCRIPT, and notifies.
        private DataSet InsertCodingSchemes(DataTable tableCS)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            //all imports share dbo.CSTemp: one at a time makes, fills and reads it
            lock (codingSchemeTempTableLock) {
            SqlConnection conn = new SqlConnection(sqlClientDBConnectionString);
            DataRow row;

            //generating table definition for temporary table in database
            string dropStatement = "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[CSTemp]') AND type in (N'U'))\nDROP TABLE [dbo].[CSTemp] \n";
            string createStatement = "\nCREATE TABLE [dbo].[CSTemp] (\n";
            foreach (DataColumn column in tableCS.Columns)
            {
                // A caption "Parent Concept" becomes "ParentConcept" and then Rel:hasSubtype. Each
                // ']' is doubled so the name stays inside its brackets; for example, "Rel: is a"
                // becomes [Rel:isa].
                string columnCaption = column.Caption.Replace(" ", "");
                if (columnCaption.ToLower() == "parentconcept")
                    columnCaption = "Rel:hasSubtype";
                columnCaption = "[" + columnCaption.Replace("]", "]]") + "]";
                createStatement = createStatement + columnCaption + " nvarchar(max),\n ";
            }
            // Strips the ",\n " of length three that follows the last column before the closing
            // parenthesis is added.
            createStatement = createStatement.Substring(0, createStatement.Length - 3);
            createStatement = createStatement + ")";

            // The drop and the create run as separate batches on the same command. The command is
            // reused later for the stored procedure.
            SqlCommand command = new SqlCommand();
            command.CommandText = dropStatement;
            command.CommandType = CommandType.Text;
            command.Connection = conn;
            conn.Open();
            command.ExecuteNonQuery();
            conn.Close();
            command.CommandText = createStatement;
            conn.Open();
            command.ExecuteNonQuery();
            conn.Close();

            // The command builder derives the INSERT from the schema of this SELECT.
            // adapter.Update maps DataTable columns to CSTemp columns by ColumnName, so the
            // renaming below must produce exactly the names created above.
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.SelectCommand = new SqlCommand();
            adapter.SelectCommand.CommandText = "Select * from dbo.CSTemp";
            adapter.SelectCommand.CommandType = CommandType.Text;
            adapter.SelectCommand.Connection = conn;

            SqlCommandBuilder builder = new SqlCommandBuilder(adapter);


            foreach (DataColumn column in tableCS.Columns)
            {
                // Renames both Caption and ColumnName so the column maps onto the Rel:hasSubtype
                // column created in CSTemp.
                if (column.Caption.Replace(" ", "").ToLower() == "parentconcept")
                {
                    column.Caption = "Rel:hasSubtype";
                    column.ColumnName = "Rel:hasSubtype";
                }
                // Only the Caption gets brackets here; the ColumnName used for mapping is left
                // without them.
                if (column.Caption.Replace(" ", "").ToLower().Contains("rel:"))
                {
                    column.Caption = "[" + column.Caption + "]";
                }
                if (column.Caption.Replace(" ", "").ToLower().Contains("mimetype:"))
                {
                    column.Caption = "[" + column.Caption + "]";
                }
                // Removes spaces from ColumnName as well, matching the space-free names used in
                // CREATE TABLE.
                column.Caption = column.Caption.Replace(" ", "");
                column.ColumnName = column.ColumnName.Replace(" ", "");
            }

            // SetAdded only works on rows in the Unchanged state. Rows filled from Excel arrive
            // accepted, and ImportRRFFiles calls AcceptChanges before handing its table over.
            foreach (DataRow datarow in tableCS.Rows)
            {
                datarow.SetAdded();
            }
            try
            {
                conn.Open();
                // Each Added row becomes one INSERT into dbo.CSTemp.
                adapter.Update(tableCS);
                conn.Close();
            }
            catch (Exception e)
            {
                conn.Close();
                this.DeleteFolder(tempFolderName);
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["LOG_MESSAGE"] = "Package execution failed  " + e.Message;
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }
            Console.WriteLine("End insert in CSTemp: " + DateTime.Now.ToString());

            try
            {
                // The procedure's result set is appended to MESSAGE by column name, so the columns
                // it returns must be named like the MESSAGE columns. A column with any other name
                // would be added to the table.
                command.CommandText = "EXEC_INSERT_CS_SCRIPT";
                command.CommandType = CommandType.StoredProcedure;
                // The timeout is in seconds.
                command.CommandTimeout = 6000;
                SqlDataAdapter adaptor = new SqlDataAdapter();
                adaptor.SelectCommand = command;
                adaptor.SelectCommand.Connection = conn;
                conn.Open();
                adaptor.Fill(ds, "MESSAGE");
                conn.Close();
            }
            catch (Exception e)
            {
                conn.Close();
                this.DeleteFolder(tempFolderName);
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["LOG_MESSAGE"] = "Package execution failed  " + e.Message;
                ds.Tables["MESSAGE"].Rows.Add(row);
                Console.WriteLine("Insertion failed  in DB " + e.Message);
                return ds;
            }
            Console.WriteLine("End EXEC_INSERT_CS_SCRIPT: " + DateTime.Now.ToString());
            try
            {
                // Each NOTIFY row carries the item id in LOG_MESSAGE, the kind of item in FILE
                // ("value set" or "coding scheme", case-insensitive), and "update" or another
                // operation in OPERATION.
                DataRow[] rows = ds.Tables["MESSAGE"].Select("LOG_TYPE='NOTIFY'");
                foreach (DataRow dataRow in rows)
                {
                    if (((string)dataRow["FILE"]).ToLower() == "value set")
                        tryVSNotification((string)dataRow["LOG_MESSAGE"], (string)dataRow["OPERATION"]);
                    if (((string)dataRow["FILE"]).ToLower() == "coding scheme")
                        tryCSNotification((string)dataRow["LOG_MESSAGE"], (string)dataRow["OPERATION"]);
                }
                // Rows loaded by Fill are already accepted, so Delete only marks them.
                // AcceptChanges then removes the marked rows, leaving only the non-NOTIFY messages
                // for the caller.
                foreach (DataRow dr in ds.Tables["MESSAGE"].Rows)
                {
                    if (((string)dr["LOG_TYPE"]).ToLower() == "notify")
                        dr.Delete();
                }
                ds.AcceptChanges();
            }
            catch
            {
            }
            // Runs on the success path. For RRF imports this folder holds the uploaded RRF files.
            this.DeleteFolder(tempFolderName);
            Console.WriteLine("End : " + DateTime.Now.ToString());
            return ds;
        } } }

        /// <summary>
        /// Value-set counterpart of the coding-scheme import. It reads the ValueSet sheet, requires
        /// eight columns, and drops rows with an empty VocabularyDomainName. It adds any missing
        /// optional columns, tags every row with one random batch key, and appends the rows to the
        /// existing dbo.VSTemp. It then runs EXEC_INSERT_VS_SCRIPT with that key and sends a
        /// value-set notification for each NOTIFY row.
        /// </summary>
        public DataSet ImportVSfromXLSSimple(byte[] buffer)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            // The connection is only created here; it is first opened for the VSTemp insert below.
            SqlConnection conn = new SqlConnection(sqlClientDBConnectionString);
            Console.WriteLine("Start: " + DateTime.Now.ToString());
            DataRow row;
            if (buffer == null)
            {
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "The Excel file size received by server is 0 bytes!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }

            this.CreateTemporaryFolder();
            
            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + xlsSimpleVS, buffer);
            Console.WriteLine("File has been copied on server");

            DataTable tableVS;
            OleDbConnection excelConnection = null;
            try
            {
                String fullPathFile = tempFolderName + Path.DirectorySeparatorChar + xlsSimpleVS;
                string excelConnectionString = this.oleDbConnectionString.Replace("file_path", fullPathFile);
                excelConnection = new OleDbConnection(excelConnectionString);
                excelConnection.Open();

                DataTable dt = excelConnection.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, null);
                string sheetName = "";
                foreach (DataRow dr in dt.Rows)
                {
                    // Sheet matching works as in the coding-scheme import: "Value Set" or 'Value
                    // Set$' is accepted with spaces removed.
                    if (((string)dr["TABLE_NAME"]).Replace(" ", "") == "'ValueSet$'" || ((string)dr["TABLE_NAME"]).Replace(" ", "") == "ValueSet$")
                        sheetName = (string)dr["TABLE_NAME"];
                    else
                        if ((string)dr["TABLE_NAME"] == "ValueSet")
                            sheetName = (string)dr["TABLE_NAME"] + "$";
                }

                OleDbCommand cmdVSExcel = new OleDbCommand("SELECT * FROM [" + sheetName + "]", excelConnection);
                OleDbDataAdapter adaptorVSExcel = new OleDbDataAdapter();
                adaptorVSExcel.SelectCommand = cmdVSExcel;
                tableVS = new DataTable();

                adaptorVSExcel.Fill(tableVS);
                excelConnection.Close();
                adaptorVSExcel = null;
            }
            catch (OleDbException)
            {
                if (excelConnection != null)
                    excelConnection.Close();
                this.DeleteFolder(tempFolderName);
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["FILE"] = "Excel File";
                row["OPERATION"] = "Primary Check";
                row["LOG_MESSAGE"] = "Value Set sheet does not exists in Excel File!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }
            catch
            {

                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "An error has been encounter while execution!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                if (excelConnection != null)
                    excelConnection.Close();
                this.DeleteFolder(tempFolderName);
                return ds;
            }
            Console.WriteLine("End read from xls: " + DateTime.Now.ToString());

            // Required value-set columns, matched case-insensitively with spaces removed from the
            // sheet caption.
            String[] columnNames = new string[] { "VocabularyDomainName", "appliesInContext", "valueSetId", "valueSetName", "codingSchemeName", "IncludeValueSet" , "referencesConceptCode"
            , "RelationName"};

            //checking column names
            for (int i = 0; i < columnNames.Length; i++)
            {
                int j = 0;
                for (; j < tableVS.Columns.Count; j++)
                {

                    if (tableVS.Columns[j].Caption.Replace(" ", "").ToLower() == columnNames[i].ToLower())
                    {
                        break;
                    }
                }

                if (j == tableVS.Columns.Count)
                {

                    row = ds.Tables["MESSAGE"].NewRow();
                    row["PK_LOG"] = i;
                    row["LOG_TYPE"] = "FATAL ERROR";
                    row["OPERATION"] = "Primary Check";
                    row["FILE"] = "Excel File";
                    row["LOG_MESSAGE"] = "Column " + columnNames[i] + " does not exist in excel sheet!";
                    ds.Tables["MESSAGE"].Rows.Add(row);
                }
            }

            if ((ds.Tables["MESSAGE"].Rows.Count > 0))
            {
                this.DeleteFolder(tempFolderName);
                return ds;
            } 

            //eliminate empty lines
            bool ok = true;

            // Removes one row with an empty or DBNull VocabularyDomainName per pass, then rescans,
            // because a foreach over Rows cannot continue once the collection changes. With three
            // blank rows, the loop runs four passes, and the last pass finds none.
            while (ok)
            {
                ok = false;
                foreach(DataRow r in tableVS.Rows)
                    if(r["VocabularyDomainName"].ToString().ToUpper().Equals("") )
                    {
                        tableVS.Rows.Remove(r);
                        ok = true;
                        break;
                    }
            }
            // These optional columns are added empty when absent, so every VSTemp column in the
            // insert has a value. Unlike the required-column check, this comparison ignores case
            // but not spaces.
            bool containsStatus = false;
            bool containsAllCodes = false;
            bool containsIncludeReferencedCode = false;
            bool containsDirectChildrenOnly = false;
            bool containsLeafOnly = false;

            foreach (DataColumn column in tableVS.Columns)
            {
                if ("Status".ToLower() == column.Caption.ToLower())
                {
                    containsStatus = true;
                    break;
                }
            }

            if (!containsStatus)
            {
                tableVS.Columns.Add("Status");
            }


            foreach (DataColumn column in tableVS.Columns)
            {
                if ("allCodes".ToLower() == column.Caption.ToLower())
                {
                    containsAllCodes = true;
                    break;
                }
            }

            if (!containsAllCodes)
            {
                tableVS.Columns.Add("allCodes");
            }


            foreach (DataColumn column in tableVS.Columns)
            {
                if ("IncludeReferencedCode".ToLower() == column.Caption.ToLower())
                {
                    containsIncludeReferencedCode = true;
                    break;
                }
            }

            if (!containsIncludeReferencedCode)
            {
                tableVS.Columns.Add("IncludeReferencedCode");
            }


            foreach (DataColumn column in tableVS.Columns)
            {
                if ("DirectChildrenOnly".ToLower() == column.Caption.ToLower())
                {
                    containsDirectChildrenOnly = true;
                    break;
                }
            }

            if (!containsDirectChildrenOnly)
            {
                tableVS.Columns.Add("DirectChildrenOnly");
            }


            foreach (DataColumn column in tableVS.Columns)
            {
                if ("LeafOnly".ToLower() == column.Caption.ToLower())
                {
                    containsLeafOnly = true;
                    break;
                }
            }

            if (!containsLeafOnly)
            {
                tableVS.Columns.Add("LeafOnly");
            }

            // Next's upper bound is exclusive, so the key lies between 1 and 99,999,999. Every row
            // of this upload gets the same key, which is later passed to the procedure.
            string pkVs = null;
            tableVS.Columns.Add("PK_STRING");            
            Random random = new Random();
            pkVs = random.Next(1, 100000000).ToString();

            foreach (DataRow r in tableVS.Rows)
                r["PK_STRING"] = pkVs;

            // dbo.VSTemp is not created here and must already exist with columns matching the
            // table's names once spaces are removed.
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.SelectCommand = new SqlCommand();
            adapter.SelectCommand.CommandText = "Select * from dbo.VSTemp";
            adapter.SelectCommand.CommandType = CommandType.Text;
            adapter.SelectCommand.Connection = conn;

            SqlCommandBuilder builder = new SqlCommandBuilder(adapter);

            foreach (DataColumn column in tableVS.Columns)
            {
                column.Caption = column.Caption.Replace(" ", "");
                column.ColumnName = column.ColumnName.Replace(" ", "");
            }
            // The PK_STRING assignments left the rows Modified. Accepting them first returns the
            // rows to Unchanged, which SetAdded requires.
            tableVS.AcceptChanges();

            foreach (DataRow datarow in tableVS.Rows)
            {
                datarow.SetAdded();
            }

            // Failures from here to the procedure call are not caught, so they reach the caller as
            // exceptions rather than MESSAGE rows.
            conn.Open();
            adapter.Update(tableVS);
            conn.Close();

            Console.WriteLine("End insert in VSTemp: " + DateTime.Now.ToString());

            SqlCommand command = new SqlCommand();
            command.CommandText = "EXEC_INSERT_VS_SCRIPT";
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = 6000;
            // Passes the key that tags every row of this upload in VSTemp.
            command.Parameters.AddWithValue("@PK_STRING", pkVs);
            SqlDataAdapter adaptor = new SqlDataAdapter();
            adaptor.SelectCommand = command;
            adaptor.SelectCommand.Connection = conn;
            conn.Open();
            adaptor.Fill(ds, "MESSAGE");
            conn.Close();
            Console.WriteLine("End EXEC_INSERT_VS_SCRIPT: " + DateTime.Now.ToString());

            // The temporary folder is deleted before the notifications run.
            this.DeleteFolder(this.tempFolderName);
            try
            {
                DataRow[] rows = ds.Tables["MESSAGE"].Select("LOG_TYPE='NOTIFY'");
                foreach (DataRow dataRow in rows)
                {
                    // Every NOTIFY row is sent as a value-set notification here, regardless of its
                    // FILE value.
                    tryVSNotification((string)dataRow["LOG_MESSAGE"], (string)dataRow["OPERATION"]);
                }
                foreach (DataRow dataRow in ds.Tables["MESSAGE"].Rows)
                {
                    if (((string)dataRow["LOG_TYPE"]).ToLower() == "notify")
                        dataRow.Delete();
                }
                ds.AcceptChanges();
            }
            catch
            {
            }

            Console.WriteLine("End : " + DateTime.Now.ToString());
            return ds;
        } }

        /// <summary>
        /// Copies the incoming stream to a workbook in the temporary folder and reads Sheet1 with
        /// column names trimmed and lowercased. It checks the mapname column and the column pairs,
        /// and adds any missing mapping columns. It then tags the rows with a random batch key,
        /// inserts them into MappingTempTable, and runs EXEC_INSERT_CM_SCRIPT with that key.
        /// </summary>
        public DataSet ImportCodeMappingSimple(Stream inMapping)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            Console.WriteLine("Server has been call at: " + DateTime.Now);

            SqlConnection conn = new SqlConnection(sqlClientDBConnectionString);
            DataRow row;

            if (inMapping == null)
            {
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "The Excel file size received by server is 0 bytes!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }
            this.CreateTemporaryFolder();
            // Reads the stream in 256-byte chunks until Read returns 0, so the length does not
            // need to be known in advance.
            byte[] buffer = new byte[256];
            int numRead = 0;
            FileStream target = new FileStream(tempFolderName + Path.DirectorySeparatorChar + xlsSimpleCM, FileMode.Create, FileAccess.Write);
            long total = 0;
            Console.Write("downloading   __________________________________   ");
            char[] processChar = new char[3] { '\\', '|', '/' };
            try
            {
            while ((numRead = inMapping.Read(buffer, 0, buffer.Length)) != 0)
            {
                target.Write(buffer, 0, numRead);
                total = total + numRead;
                // Integer division counts the chunks read so far. After 2560 bytes, the count is
                // 10, so the spinner shows processChar[10 % 3], which is '|'. A first read shorter
                // than 256 bytes gives 0 and also prints.
                if ((total / buffer.Length) % 10 == 0)
                {
                    // The backspace overwrites the previous spinner character on the console.
                    Console.Write("\b" + processChar[((int)total / buffer.Length) % 3]);
                }
            }
            }
            catch
            {
                // The file is closed before the folder is deleted so it is not held open. The
                // original exception is then rethrown to the caller.
                target.Close();
                this.DeleteFolder(tempFolderName);
                throw;
            }
            Console.WriteLine();
            target.Flush();
            target.Close();
            Console.WriteLine("File has been copied on server");

            DataTable tableCM;
            OleDbConnection excelConnection = null;
            try
            {
                String fullPathFile = tempFolderName + Path.DirectorySeparatorChar + xlsSimpleCM;
                String excelConnectionString = this.oleDbConnectionString.Replace("file_path", fullPathFile);
                excelConnection = new OleDbConnection(excelConnectionString);
                excelConnection.Open();

                // The sheet name is fixed: only a sheet named Sheet1 is read.
                OleDbCommand cmdCMExcel = new OleDbCommand("SELECT * FROM [Sheet1$]", excelConnection);

                OleDbDataAdapter adaptorCMExcel = new OleDbDataAdapter();
                adaptorCMExcel.SelectCommand = cmdCMExcel;
                tableCM = new DataTable();

                adaptorCMExcel.Fill(tableCM);

                // Column names are lowercased to match the lowercase entries of columns. Inner
                // spaces are kept, so "From Code System" becomes "from code system" and does not
                // count as fromcodesystem.
                foreach (DataColumn column in tableCM.Columns)
                {
                    column.Caption = column.Caption.Trim().ToLower();
                    column.ColumnName = column.ColumnName.Trim().ToLower();
                }
                excelConnection.Close();
                adaptorCMExcel = null;
            }
            catch (OleDbException)
            {
                if (excelConnection != null)
                    excelConnection.Close();
                this.DeleteFolder(tempFolderName);
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["FILE"] = "Excel File";
                row["OPERATION"] = "Primary Check";
                row["LOG_MESSAGE"] = "Sheet1 does not exists in Excel File!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                return ds;
            }
            catch
            {

                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = 1;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "An error has been encounter while execution!";
                ds.Tables["MESSAGE"].Rows.Add(row);
                if (excelConnection != null)
                    excelConnection.Close();
                this.DeleteFolder(tempFolderName);
                return ds;
            }

            // True marks a column that came from the sheet. The pair, status and mapname entries
            // start true and are set to false when the loop below has to add the column.
            Dictionary<string, Boolean> columnTypes = new Dictionary<string, bool>();


            foreach (string[] columnPair in mappingColumnPairs)
            {
                foreach (string column in columnPair)
                {
                    columnTypes.Add(column, true);
                }
            }

            columnTypes.Add("status", true);
            columnTypes.Add("mapname", true);

            foreach (string column in columns)
            {
                if (!tableCM.Columns.Contains(column))
                {
                    tableCM.Columns.Add(column);
                    // The indexer adds the key when it is missing, so columns outside columnTypes,
                    // such as quality, also get a false entry.
                    columnTypes[column] = false;
                }

            }


            Boolean noPairColumnPresent = true;
            // Counts reported errors plus one, so a value above 1 means at least one error row was
            // added.
            int k = 1;
            if (!columnTypes["mapname"])
            {
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = k++;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                row["LOG_MESSAGE"] = "Excel file does not contins column \"MapName\"";
                ds.Tables["MESSAGE"].Rows.Add(row);
            }

            foreach (string[] columnPair in mappingColumnPairs)
            {
                int presentColumnCount = 0;
                foreach (string column in columnPair)
                {
                    if (columnTypes[column])
                        presentColumnCount++;
                }
                // Example: fromcodesystem present, tocodesystem absent and no status column gives
                // one present column out of two, so the pair is reported. With a status column, a
                // partial pair is accepted.
                if (presentColumnCount > 0 && (presentColumnCount != columnPair.Length) && !columnTypes["status"])
                {
                    row = ds.Tables["MESSAGE"].NewRow();
                    row["PK_LOG"] = k++;
                    row["LOG_TYPE"] = "FATAL ERROR";
                    row["OPERATION"] = "Primary Check";
                    row["FILE"] = "Excel File";
                    StringBuilder message = new StringBuilder("The Excel file must contain columns: (");
                    foreach (string column in columnPair)
                    {
                        message.Append(column + "  ");
                    }
                    message.Append(")");
                    row["LOG_MESSAGE"] = message.ToString();
                    ds.Tables["MESSAGE"].Rows.Add(row);
                }
                if (presentColumnCount > 0)
                {
                    noPairColumnPresent = false;
                }
            }
            // Reached when neither pair has any column in the sheet. A status column alone also
            // satisfies this check.
            if (noPairColumnPresent && !(columnTypes["status"]))
            {
                row = ds.Tables["MESSAGE"].NewRow();
                row["PK_LOG"] = k++;
                row["LOG_TYPE"] = "FATAL ERROR";
                row["OPERATION"] = "Primary Check";
                row["FILE"] = "Excel File";
                StringBuilder message = new StringBuilder("The Excel file must contain at least : (");
                foreach (string column in mappingColumnPairs[0])
                {
                    message.Append(column + "    ");
                }
                message.Append(") or (");
                foreach (string column in mappingColumnPairs[1])
                {
                    message.Append(column + "    ");
                }
                message.Append(" )");
                row["LOG_MESSAGE"] = message.ToString();
                ds.Tables["MESSAGE"].Rows.Add(row);
            }


            if (k > 1)
                return ds;


            // The same random batch-key scheme as the value-set import, stored in the added
            // PK_STRING column.
            String pk = null;
            tableCM.Columns.Add("PK_STRING");
            Random random = new Random();
            pk = random.Next(1, 100000000).ToString();
            foreach (DataRow r in tableCM.Rows)
                r["PK_STRING"] = pk;

            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.SelectCommand = new SqlCommand();
            // The command builder derives its INSERT from this table's schema, so the sheet's
            // lowercased names must match its columns.
            adapter.SelectCommand.CommandText = "Select * from " + MappingTempTable;
            adapter.SelectCommand.CommandType = CommandType.Text;
            adapter.SelectCommand.Connection = conn;

            SqlCommandBuilder builder = new SqlCommandBuilder(adapter);

            // Accepting first moves rows left Modified by the PK_STRING assignment back to
            // Unchanged, so SetAdded can mark them.
            tableCM.AcceptChanges();

            foreach (DataRow datarow in tableCM.Rows)
            {
                datarow.SetAdded();
            }
            conn.Open();
            adapter.Update(tableCM);
            conn.Close();

            SqlCommand command = new SqlCommand();
            SqlDataAdapter adaptor = new SqlDataAdapter();
            Console.WriteLine("\nBegin insertion in DB...");
            command.CommandText = "EXEC_INSERT_CM_SCRIPT";
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = 6000;
            // Passes the batch key that tags every row of this upload in the mapping staging
            // table.
            command.Parameters.AddWithValue("@PK_STRING", pk);
            adaptor.SelectCommand = command;
            adaptor.SelectCommand.Connection = conn;
            conn.Open();
            adaptor.Fill(ds, "MESSAGE");
            conn.Close();
            Console.WriteLine("End insertion in DB");


            this.DeleteFolder(tempFolderName);

            tableCM.Rows.Clear();
            adaptor.SelectCommand.Connection = conn;
            conn.Open();
            adaptor.Update(tableCM);
            conn.Close();

            return ds;
        } }

        /// <summary>
        /// An OPERATION of "update", in any case, sends an update; any other value sends a create.
        /// DateTime.Now stamps the event with local time.
        /// </summary>
        private void tryCSNotification(string codeSystemId, string operation)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (operation.ToLower() == "update")
                MinoTia.EVS.CTSEdit.NotificationManager.Notification.NotifyCodeSystem(codeSystemId, DateTime.Now, MinoTia.EVS.CTSEventing.OperationType.update);
            else
                MinoTia.EVS.CTSEdit.NotificationManager.Notification.NotifyCodeSystem(codeSystemId, DateTime.Now, MinoTia.EVS.CTSEventing.OperationType.create);
            } }

        /// <summary>
        /// Same mapping for value sets: "update" sends an update and anything else sends a create.
        /// </summary>
        private void tryVSNotification(string valueSetId, string operation)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (operation.ToLower() == "update")
                MinoTia.EVS.CTSEdit.NotificationManager.Notification.NotifyValueSet(valueSetId, DateTime.Now, MinoTia.EVS.CTSEventing.OperationType.update);
            else
                MinoTia.EVS.CTSEdit.NotificationManager.Notification.NotifyValueSet(valueSetId, DateTime.Now, MinoTia.EVS.CTSEventing.OperationType.create);
            } }

        /// <summary>
        /// Builds a coding-scheme table from RRF files already placed in tempFolderName, so the
        /// byte-array overload must run first. It loads OIDs and languages per source and checks
        /// that every listed source appears in both. It then collects concepts and their
        /// descriptions from MRCONSO and parent links from MRREL or MRHIER, and passes one row per
        /// concept and parent to InsertCodingSchemes.
        /// </summary>
        public DataSet ImportRRFFiles(bool fromRel)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            String folder = tempFolderName + Path.DirectorySeparatorChar;
            //RRF fields are separated by |: a source's OID from the map (SAB|OID), its language from MRSAB (RSAB, LAT)
            Dictionary<String, String> oids = new Dictionary<String, String>();
            // Lines with fewer than two fields are skipped, and a repeated abbreviation keeps the
            // OID from its last line.
            foreach (String line in File.ReadLines(textFilesFolderName + Path.DirectorySeparatorChar + flatFileUMLS_SAB_ISO_Map))
            {
                String[] fields = line.Split('|');
                if (fields.Length > 1)
                    oids[fields[0].Trim()] = fields[1].Trim();
            }
            Dictionary<String, String> languages = new Dictionary<String, String>();
            // Lines with twenty or fewer fields are skipped, and a repeated abbreviation keeps its
            // last language.
            foreach (String line in File.ReadLines(folder + flatFileMRSAB))
            {
                String[] fields = line.Split('|');
                if (fields.Length > 19)
                    languages[fields[3]] = fields[19];
            }

            List<String> sabs = new List<String>();
            int i = 1;
            // Blank lines are skipped and each name is trimmed. Every missing source is reported,
            // and all are added to sabs, so one response lists all the gaps.
            foreach (String line in File.ReadLines(folder + flatFileCodingSchemeName))
            {
                String sab = line.Trim();
                if (sab == String.Empty)
                    continue;
                // The message names MRSAB when the language is missing, and names the map file
                // when only the OID is missing.
                if (!languages.ContainsKey(sab) || !oids.ContainsKey(sab))
                    ds.Tables["MESSAGE"].Rows.Add(new object[]{
                        i++,
                        "FATAL ERROR",
                        "Read files",
                        "Files",
                        "Source " + sab + " is missing from " + (languages.ContainsKey(sab) ? flatFileUMLS_SAB_ISO_Map : flatFileMRSAB) + "!"
                    });
                sabs.Add(sab);
            }
            // When called through the byte-array overload, ds held no rows on entry, so any row
            // here comes from the source check above.
            if (ds.Tables["MESSAGE"].Rows.Count > 0)
            {
                this.DeleteFolder(tempFolderName);
                return ds;
            }

            //MRCONSO atoms (ISPREF, AUI, SAB, CODE, STR): a code's description is the STR of its preferred atom, else of its first
            Dictionary<String, String[]> atoms = new Dictionary<String, String[]>();
            Dictionary<String, String[]> concepts = new Dictionary<String, String[]>();
            HashSet<String> preferred = new HashSet<String>();
            foreach (String line in File.ReadLines(folder + flatFileMRCONSO))
            {
                String[] fields = line.Split('|');
                // Lines with fewer than fifteen fields, or from sources not listed in CSNames.txt,
                // are ignored.
                if (fields.Length < 15 || !sabs.Contains(fields[11]))
                    continue;
                // SAB|CODE identifies a concept within one source. The same code in two sources
                // gives two separate concepts.
                String key = fields[11] + "|" + fields[13];
                // Every atom is recorded by AUI so that parent links, which name atoms, can be
                // turned into codes.
                atoms[fields[7]] = new String[] { fields[11], fields[13] };
                // Example: atoms of one code arrive as N "x", Y "y", Y "z". "x" is set first, "y"
                // replaces it as the first preferred atom, and "z" is ignored, so the description
                // is "y".
                if (!concepts.ContainsKey(key) || (fields[6] == "Y" && !preferred.Contains(key)))
                    concepts[key] = new String[] { fields[11], fields[13], fields[14] };
                if (fields[6] == "Y")
                    preferred.Add(key);
            }

            //parents: MRREL rows of REL PAR, where AUI2 is the parent of AUI1; else MRHIER, where PAUI is the parent of AUI
            Dictionary<String, List<String>> parents = new Dictionary<String, List<String>>();
            // The child atom is field 1 in both files. MRREL rows need at least six fields and REL
            // equal to PAR; MRHIER rows need at least four fields.
            foreach (String line in File.ReadLines(folder + (fromRel ? flatFileMRREL : flatFileMRHIER)))
            {
                String[] fields = line.Split('|');
                if (fields.Length < (fromRel ? 6 : 4) || (fromRel && fields[3] != "PAR"))
                    continue;
                String[] child, parent;
                // Links with an unknown atom, or between atoms of different sources, are dropped,
                // so parents always name codes in the child's own source.
                if (!atoms.TryGetValue(fields[1], out child) || !atoms.TryGetValue(fields[fromRel ? 5 : 3], out parent) || child[0] != parent[0])
                    continue;
                String key = child[0] + "|" + child[1];
                if (!parents.ContainsKey(key))
                    parents[key] = new List<String>();
                // Several atoms of the same child and parent codes yield that parent code once.
                if (!parents[key].Contains(parent[1]))
                    parents[key].Add(parent[1]);
            }

            // These columns match the Excel coding-scheme format. InsertCodingSchemes renames
            // ParentConcept to Rel:hasSubtype.
            DataTable tableCS = new DataTable();
            foreach (String column in new String[] { "CodingSchemeID", "CodingSchemeName", "Language", "ConceptCode", "ConceptDescription", "ParentConcept" })
                tableCS.Columns.Add(column);
            foreach (KeyValuePair<String, String[]> concept in concepts)
            {
                List<String> conceptParents;
                // A concept without parents gets one row with a null parent. A concept with
                // parents P1 and P2 gets two rows that repeat its description.
                if (!parents.TryGetValue(concept.Key, out conceptParents))
                    conceptParents = new List<String> { null };
                foreach (String parent in conceptParents)
                    tableCS.Rows.Add(oids[concept.Value[0]], concept.Value[0], languages[concept.Value[0]], concept.Value[1], concept.Value[2], parent);
            }
            // Puts the rows in the Unchanged state that SetAdded in InsertCodingSchemes requires.
            tableCS.AcceptChanges();
            return this.InsertCodingSchemes(tableCS);
            } }
        /// <summary>
        /// Takes the uploaded RRF files as byte arrays. It writes the source list first and checks
        /// those names against the database, then checks that MRSAB, MRDOC and MRCONSO and at least
        /// one of MRREL and MRHIER were supplied. It collects every problem before returning.
        /// Otherwise it writes the remaining files and calls ImportRRFFiles(bool), choosing MRREL
        /// when it has content.
        /// </summary>
        public DataSet ImportRRFFiles(byte[] flatfileCodingScheme, byte[] flatFileMRSABFile, byte[] flatFileMRCONSOFile, byte[] flatFileMRDOCFile, byte[] flatFileMRRELFile, byte[] flatFileMRHIERFile, byte[] flatFileUMLS_SAB_ISO_MapFile)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            this.CreateTemporaryFolder();
            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + flatFileCodingSchemeName, flatfileCodingScheme);
            List<String> names = new List<String>();
            String line;
            // Lines are kept as read, untrimmed and including blank ones. Each is passed to
            // CheckCSsExist unchanged.
            using (StreamReader reader = File.OpenText(tempFolderName + Path.DirectorySeparatorChar + flatFileCodingSchemeName))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    names.Add(line);
                }
                reader.Close();
            }
            
            int i = 1;
            // Any listed name that already has a numeric localName in the database adds one error
            // row for the whole list.
            if (this.CheckCSsExist(names))
            {
                Console.WriteLine("\nCoding scheme name already exists!");
                ds.Tables["MESSAGE"].Rows.Add(new object[]{
                        i++,
                        "FATAL ERROR",
                        null,
                        null,
                        "Coding scheme name already exists!"
                    });
            }

            if (flatFileMRCONSOFile == null || flatFileMRDOCFile == null || flatFileMRSABFile == null)
            {
                ds.Tables["MESSAGE"].Rows.Add(new object[]{
                        i++,
                        "PARAMETER ERROR",
                        "Read files",
                        "Files",
                        "MRSAB.rrf, MRDOC.rrf and MRCONSO.rrf should be suplly!"
                    });
            }

            if (flatFileMRRELFile == null && flatFileMRHIERFile == null)
            {
                ds.Tables["MESSAGE"].Rows.Add(new object[]{
                        i++,
                        "PARAMETER ERROR",
                        "Read files",
                        "Files",
                        "MRREL.rrf or MRHIER.rrf has not been supplied!"
                    });
            }

            // All parameter errors are returned together, and the folder holding CSNames.txt is
            // removed.
            if (ds.Tables["MESSAGE"].Rows.Count > 0)
            {
                this.DeleteFolder(tempFolderName);
                return ds;
            }

            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + flatFileMRCONSO, flatFileMRCONSOFile);

            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + flatFileMRDOC, flatFileMRDOCFile);
            if (flatFileMRHIERFile != null)
                File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + flatFileMRHIER, flatFileMRHIERFile);
            if (flatFileMRRELFile != null)
                File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + flatFileMRREL, flatFileMRRELFile);
            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + flatFileMRSAB, flatFileMRSABFile);
            // Overwrites the shared map file in textFilesFolderName, so later imports also use the
            // new copy. When it is not supplied, the existing copy is read.
            if (flatFileUMLS_SAB_ISO_MapFile != null)
                File.WriteAllBytes(textFilesFolderName + Path.DirectorySeparatorChar + flatFileUMLS_SAB_ISO_Map, flatFileUMLS_SAB_ISO_MapFile);

            // An MRREL array that is supplied but empty counts as absent, so MRHIER is used.
            bool fromRel = (flatFileMRRELFile != null && flatFileMRRELFile.Length != 0);
            return ImportRRFFiles(fromRel);
        } }

        /// <summary>
        /// Reads the saved workbook back and deletes its folder. ImportCSfromXSLSimple then writes
        /// the bytes into a newly numbered folder. Success means ds holds no FATAL ERROR row.
        /// </summary>
        private bool ImportCSfromXSL() {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            byte[] buffer = File.ReadAllBytes(tempFolderName + Path.DirectorySeparatorChar + xlsCS);
            this.DeleteFolder(tempFolderName);
            return this.ImportCSfromXSLSimple(buffer).Tables["MESSAGE"].Select("LOG_TYPE='FATAL ERROR'").Length == 0;
                } }
        /// <summary>
        /// Copies the stream in 8192-byte blocks into the temporary folder. FileCopy closes the
        /// stream it is given.
        /// </summary>
        public bool ImportCSfromXSL(FileStream xslCSFile)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            this.CreateTemporaryFolder();
            if (xslCSFile == null)
                return false;
            this.FileCopy(xslCSFile, tempFolderName + Path.DirectorySeparatorChar + xlsCS, 8192);
            return this.ImportCSfromXSL();
         } }
        /// <summary>
        /// Returns false without importing when any of the given names already exists in the
        /// database.
        /// </summary>
        public bool ImportCSfromXSL(byte[] xslCSFile, List<String> codingSchemeNames)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (this.CheckCSsExist(codingSchemeNames))
                return false;
            this.CreateTemporaryFolder();
            if (xslCSFile == null)
                return false;
            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + xlsCS, xslCSFile);
            return this.ImportCSfromXSL();
             }}

        /// <summary>
        /// Value-set counterpart of the private coding-scheme wrapper: it reads the saved workbook,
        /// deletes the folder, and treats any FATAL ERROR row as failure.
        /// </summary>
        private bool ImportVSfromXLS() {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            byte[] buffer = File.ReadAllBytes(tempFolderName + Path.DirectorySeparatorChar + xlsVS);
            this.DeleteFolder(tempFolderName);
            return this.ImportVSfromXLSSimple(buffer).Tables["MESSAGE"].Select("LOG_TYPE='FATAL ERROR'").Length == 0; } }

        /// <summary>
        /// The caller supplies size because the copy reads exactly that many bytes, or stops
        /// earlier when the stream ends.
        /// </summary>
        public bool ImportVSfromXSLStream(Stream xslVSFile, int size)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            
            this.CreateTemporaryFolder();
            if (xslVSFile == null)
                return false;
            this.FileCopy(xslVSFile, tempFolderName + Path.DirectorySeparatorChar + xlsVS, 8192, size);
            return this.ImportVSfromXLS();
        } }

        /// <summary>
        /// After a successful import, it runs EXPAND_VALUE_SET_IN_TABLE once for each listed id,
        /// starting from 0, on the ADOConnectionExtern connection. Each id gets its own connection,
        /// disposed by the using block. If the import fails, nothing is expanded and the method
        /// returns false.
        /// </summary>
        public bool ImportVSfromXSL(byte[] xslVSFile, List<String> vsIDsList)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            

            this.CreateTemporaryFolder();
            if (xslVSFile == null)
                return false;
            File.WriteAllBytes(tempFolderName + Path.DirectorySeparatorChar + xlsVS, xslVSFile);
            if (this.ImportVSfromXLS())
            {
                String connectionString = ConfigurationManager.ConnectionStrings["ADOConnectionExtern"].ConnectionString;
                foreach (String vsID in vsIDsList)
                {
                    SqlConnection connection = new SqlConnection(connectionString);
                    SqlCommand command = new SqlCommand();
                    command.CommandText = "EXPAND_VALUE_SET_IN_TABLE";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Connection = connection;
                    command.Parameters.AddWithValue("@value_set_id", vsID);
                    command.Parameters.AddWithValue("@start_id", 0);

                    using (connection)
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
            }
            else
                return false;
            return true; } }

        /// <summary>
        /// Returns true at the first name whose localName attribute in codingSchemeMultiAttributes
        /// is non-blank and passes the database's numeric-pattern check. A null or empty list
        /// returns false without querying.
        /// </summary>
        private bool CheckCSsExist(List<String> listCodingScheme)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (listCodingScheme == null || listCodingScheme.Count == 0)
                return false;
            foreach (String csName in listCodingScheme)
            {
                SqlConnection connection = new SqlConnection(sqlClientDBConnectionString);
                SqlCommand command = new SqlCommand();
                //COMMAND TO GET coding scheme id FROM DATABASE 
                command.CommandText = "select csma.attributeValue \r\n\t\t                            from codingSchemeMultiAttributes csma \r\n\t\t                            where csma.codingSchemeName = @code_system_name\r\n\t\t\t\t\t\t            AND csma.attributeName = 'localName'\r\n\t\t\t \t\t\t            and dbo.RegExMatch('^[0-9]+(.[0-9]+)*$',csma.attributeValue)=1  ";
                command.CommandType = CommandType.Text;
                command.Connection = connection;
                command.Parameters.AddWithValue("@CODE_SYSTEM_NAME", csName);
                String _ret;
                using (connection)
                {
                    connection.Open();
                    // ExecuteScalar yields null when no row matches, and that counts as not found.
                    _ret = (string)command.ExecuteScalar();
                }
            
                if (_ret != null && _ret.Trim() != "")
                    return true;
            }
            return false;
            } }

        /// <summary>
        /// Opens the file read-only and hands the open stream to the caller, who must close it.
        /// </summary>
        private Stream StreamFile(String filePath)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            FileStream fileSource = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            return fileSource; } }

        /// <summary>
        /// Copies fileSourceSize bytes from a stream that cannot report its length. Full-buffer
        /// reads run while at least bufferSize bytes remain, then requests shrink to the remainder.
        /// Example: with size 20000 and a buffer of 8192, two full reads reach 16384, and the
        /// second loop asks for 3616. A Read that returns 0 ends both loops. Both streams are
        /// closed.
        /// </summary>
        private bool FileCopy(Stream fileSource, String strDestination, int bufferSize, int fileSourceSize)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            //Specifying the size of the temporary byte when reading the data
            byte[] byteReader = new byte[bufferSize];

            //Create a temporary file and open it for writing
            FileStream fileTemporary = File.Open(strDestination, FileMode.Create);

            //bytes read so far and by the last read: a network stream cannot seek and may hand out fewer bytes than asked
            int position = 0, numRead = -1;

            //check if the lengt of the file
            while (!((fileSourceSize - position) < bufferSize) && numRead != 0)
            {
                //reading data from the specific file
                numRead = fileSource.Read(byteReader, 0, bufferSize);
                position += numRead;

                //writing data in the file
                fileTemporary.Write(byteReader, 0, numRead);
            }

            while ((position < fileSourceSize) && numRead != 0)
            {
                // Requests only what remains, so the copy never reads past the declared size.
                bufferSize = fileSourceSize - position;
                numRead = fileSource.Read(byteReader, 0, bufferSize);
                position += numRead;
                fileTemporary.Write(byteReader, 0, numRead);
            }
            fileTemporary.Flush();
            fileSource.Flush();
            fileTemporary.Close();
            fileSource.Close();
            return true; } }

        /// <summary>
        /// Relies on Length and Position, so the source must support seeking. Example: with 20000
        /// bytes and a buffer of 8192, the loop copies two blocks and the remaining 3616 bytes
        /// follow in one read. Both streams are closed.
        /// </summary>
        private bool FileCopy(FileStream fileSource, String strDestination, int bufferSize)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            //Specifying the size of the temporary byte when reading the data
            byte[] byteReader = new byte[bufferSize];

            //Create a temporary file and open it for writing
            FileStream fileTemporary = File.Open(strDestination, FileMode.Create);

            //check if the lengt of the file
            while (!((fileSource.Length - fileSource.Position) < bufferSize))
            {
                //reading data from the specific file
                fileSource.Read(byteReader, 0, bufferSize);

                //writing data in the file
                fileTemporary.Write(byteReader, 0, bufferSize);
            }

            if ((fileSource.Position < fileSource.Length))
            {
                bufferSize = (int)(fileSource.Length - fileSource.Position);
                fileSource.Read(byteReader, 0, bufferSize);
                fileTemporary.Write(byteReader, 0, bufferSize);
            }
            fileTemporary.Flush();
            fileSource.Flush();
            fileTemporary.Close();
            fileSource.Close();
            return true; } }

        /// <summary>
        /// Deletes the files directly inside the folder and then the folder itself. Any failure,
        /// such as a subfolder or a locked file, returns false, and callers ignore the result.
        /// </summary>
        private bool DeleteFolder(String fullFolderName)
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            try
            {
                if (Directory.Exists(fullFolderName))
                {
                    FileInfo[] files = new DirectoryInfo(fullFolderName).GetFiles();
                    for (int i = 0; i < files.Length; i++)
                    {
                        File.Delete(files[i].FullName);
                    }
                    Directory.Delete(fullFolderName);
                }
                return true;
            }
            catch
            {
                return false;
            } } }

        /// <summary>
        /// Ensures the base temporary folder exists, then takes the lowest unused TempN beneath it
        /// and stores its full path in tempFolderName. Example: with Temp1 and Temp2 present, Temp3
        /// is created. Numbers freed by DeleteFolder are reused later.
        /// </summary>
        private string CreateTemporaryFolder()
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (!Directory.Exists(applicationFolderName + Path.DirectorySeparatorChar + temporaryFolderName))
                Directory.CreateDirectory(applicationFolderName + Path.DirectorySeparatorChar + temporaryFolderName);            
            // Holds only the path prefix until the locked section below replaces it with the
            // created folder's full path.
            this.tempFolderName = applicationFolderName + Path.DirectorySeparatorChar + temporaryFolderName + Path.DirectorySeparatorChar + "Temp";
            int _counter = 1;
            //per-call instances run side by side: one at a time picks a free counter and takes its folder
            lock (temporaryFolderLock) {
            while (Directory.Exists(tempFolderName + _counter.ToString())) {
                _counter++;
            }
            // Creating the folder inside the lock prevents another call from claiming the same
            // number between the check and the creation.
            return this.tempFolderName = Directory.CreateDirectory(tempFolderName + _counter.ToString()).FullName; } } }

        /// <summary>
        /// Loads Connections.xml from the DatasetPath folder under the application folder and
        /// returns the first ConnectionString element found, or null. A missing file or malformed
        /// XML throws, which the constructor catches.
        /// </summary>
        private string GetConnectionString()
        {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            string _datasetPath = ConfigurationManager.ServiceAppSettings["DatasetPath"];
            string _ret = null;
            XmlDocument _configDocument = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the file is
            // loaded.
            _configDocument.XmlResolver = null;
            _configDocument.Load(Path.Combine(Path.Combine(applicationFolderName, _datasetPath), "Connections.xml"));
            foreach (XmlNode node in _configDocument.ChildNodes)
            {
                _ret = GetConnectionFromXml(node);
                if (_ret != null)
                    break;
            }

            return _ret; } } //end GetConnectionString

        /// <summary>
        /// Searches depth-first in document order and returns the inner XML of the first element
        /// named ConnectionString, or null when the subtree has none.
        /// </summary>
        private string GetConnectionFromXml(XmlNode node) {
            using ( new FunctionTracer( MethodBase.GetCurrentMethod() ) ) {
            if (node.Name == "ConnectionString")
                return node.InnerXml;
            else {
                if (node.HasChildNodes) {
                    string _ret;
                    foreach (XmlNode child in node.ChildNodes) {
                        _ret = null;
                        _ret = GetConnectionFromXml(child);
                        if (_ret != null)
                            return _ret;
                    }
                }
                return null;
            }
            } }

    }
}
