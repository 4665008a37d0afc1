// Stand-in for System.Data.SqlClient: no SQL Server runs here. These classes keep the names and the
// members the import service calls and hand every statement to PostgreSQL through Npgsql, after turning
// the T-SQL forms the service sends into PostgreSQL's.
using System;
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly NpgsqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(connectionString);
        }

        public void Open() { Inner.Open(); }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }
    }

    public class SqlCommand
    {
        internal readonly NpgsqlCommand Inner = new NpgsqlCommand();
        private SqlConnection connection;

        public string CommandText
        {
            get { return Inner.CommandText; }
            // Stores and returns the PostgreSQL translation from ToPostgreSql, so reading
            // CommandText back does not give the T-SQL that was set, as SqlClient would.
            set { Inner.CommandText = ToPostgreSql(value); }
        }

        public CommandType CommandType
        {
            get { return Inner.CommandType; }
            set { Inner.CommandType = value; }
        }

        public int CommandTimeout
        {
            get { return Inner.CommandTimeout; }
            set { Inner.CommandTimeout = value; }
        }

        public SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; Inner.Connection = value == null ? null : value.Inner; }
        }

        public NpgsqlParameterCollection Parameters
        {
            get { return Inner.Parameters; }
        }

        public int ExecuteNonQuery() { return Inner.ExecuteNonQuery(); }

        public object ExecuteScalar() { return Inner.ExecuteScalar(); }

        // IF EXISTS (...) DROP TABLE x -> DROP TABLE IF EXISTS x; nvarchar(max) -> text;
        // [name] -> "name" in lower case, outside string literals.
        internal static string ToPostgreSql(string sql)
        {
            if (sql == null)
                return null;
            sql = Regex.Replace(sql, @"^\s*IF\s+EXISTS\s*\(.*\)\s*DROP\s+TABLE\s+", "DROP TABLE IF EXISTS ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"nvarchar\s*\(\s*max\s*\)", "text", RegexOptions.IgnoreCase);
            string[] parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = Regex.Replace(parts[i], @"\[((?:[^\]]|\]\])*)\]",
                    m => "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"").ToLowerInvariant() + "\"");
            return string.Concat(parts);
        }
    }

    public class SqlDataAdapter
    {
        public SqlCommand SelectCommand { get; set; }

        internal bool BuildsCommands;

        public int Fill(DataSet dataSet, string srcTable)
        {
            return new NpgsqlDataAdapter(SelectCommand.Inner).Fill(dataSet, srcTable);
        }

        public int Update(DataTable dataTable)
        {
            NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(SelectCommand.Inner);
            if (BuildsCommands)
                new NpgsqlCommandBuilder(adapter);
            return adapter.Update(dataTable);
        }
    }

    public class SqlCommandBuilder
    {
        public SqlCommandBuilder(SqlDataAdapter adapter)
        {
            // Only flags the adapter; the Npgsql builder is made inside Update, whereas
            // SqlClient's builder attaches to the adapter when constructed.
            adapter.BuildsCommands = true;
        }
    }
}
