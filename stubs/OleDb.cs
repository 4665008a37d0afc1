// Stand-in for System.Data.OleDb: the Jet/ACE Excel provider is Windows-only. These classes keep the
// names and the members the import service calls and read the workbook (.xls or .xlsx) with NPOI as
// Jet does: one table a sheet, the first row naming the columns, cells as text as shown.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using NPOI.SS.UserModel;

namespace System.Data.OleDb
{
    public class OleDbException : Exception
    {
        public OleDbException(string message) : base(message) { }
    }

    public class OleDbConnection
    {
        private readonly string dataSource;
        internal IWorkbook Workbook;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            dataSource = (string)builder["Data Source"];
        }

        public void Open()
        {
            try
            {
                Workbook = WorkbookFactory.Create(dataSource, null, true);
            }
            catch (Exception e)
            {
                throw new OleDbException("External table is not in the expected format. " + e.Message);
            }
        }

        public void Close()
        {
            if (Workbook != null)
                Workbook.Close();
            Workbook = null;
        }

        // Lists each sheet as Jet does: its name and "$", in single quotes when the name holds a space.
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable table = new DataTable("Tables");
            table.Columns.Add("TABLE_NAME");
            for (int i = 0; i < Workbook.NumberOfSheets; i++)
            {
                string name = Workbook.GetSheetName(i) + "$";
                table.Rows.Add(name.Contains(" ") ? "'" + name + "'" : name);
            }
            return table;
        }
    }

    public class OleDbCommand
    {
        public string CommandText;
        public OleDbConnection Connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        // SELECT * FROM [sheet$]: the first row names the columns, empty cells are DBNull.
        public int Fill(DataTable dataTable)
        {
            Match match = Regex.Match(SelectCommand.CommandText, @"FROM\s*\[(.*)\]", RegexOptions.IgnoreCase);
            string sheetName = match.Groups[1].Value.Trim('\'');
            ISheet sheet = sheetName.EndsWith("$") ? SelectCommand.Connection.Workbook.GetSheet(sheetName.Substring(0, sheetName.Length - 1)) : null;
            if (sheet == null)
                throw new OleDbException("The Microsoft Jet database engine could not find the object '" + sheetName + "'.");

            DataFormatter formatter = new DataFormatter();
            IRow header = sheet.GetRow(sheet.FirstRowNum);
            int width = header == null ? 0 : header.LastCellNum;
            for (int c = 0; c < width; c++)
            {
                string name = formatter.FormatCellValue(header.GetCell(c)).Trim();
                dataTable.Columns.Add(name == "" ? "F" + (c + 1) : name);
            }
            for (int r = sheet.FirstRowNum + 1; header != null && r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                DataRow dataRow = dataTable.NewRow();
                for (int c = 0; c < width; c++)
                {
                    string text = row == null ? "" : formatter.FormatCellValue(row.GetCell(c));
                    dataRow[c] = text == "" ? (object)DBNull.Value : text;
                }
                dataTable.Rows.Add(dataRow);
            }
            dataTable.AcceptChanges();
            return dataTable.Rows.Count;
        }
    }
}
