/*
 * Sets up what the test classes share: one in-process service host with a WCF client to it, and
 * helpers that build .xls workbooks, capture console output, read MESSAGE rows and query
 * PostgreSQL directly. The collection definition makes xUnit create a single ServiceFixture for
 * all classes marked with the service collection and dispose of it after them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using MinoTia.EVS.CTSImport;
using MinoTia.EVS.CTSService;
using Npgsql;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace MinoTia.EVS.CTSService.Tests
{
    /// <summary>Opens the service host as the program does and hands the tests a WCF client of it.</summary>
    public class ServiceFixture : IDisposable
    {
        private readonly ServiceHost host = new ServiceHost(typeof(CTSImportImpl));
        private readonly ChannelFactory<ICTSImport> factory;
        public readonly ICTSImport Client;

        public ServiceFixture()
        {
            host.Open();
            // The client binds to the first configured endpoint, so the test configuration must
            // declare at least one.
            ServiceEndpoint endpoint = host.Description.Endpoints[0];
            factory = new ChannelFactory<ICTSImport>(endpoint.Binding, endpoint.Address);
            Client = factory.CreateChannel();
        }

        public void Dispose()
        {
            // The client factory closes before the host it talks to.
            factory.Close();
            host.Close();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    public static class Helpers
    {
        /// <summary>A name no earlier run has stored.</summary>
        public static string Unique(string prefix)
        {
            // The N format has no dashes, so the result is the prefix followed by ten hex
            // characters.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>A coding scheme id (dotted digits) no earlier run has stored.</summary>
        public static string UniqueId()
        {
            // Masking with int.MaxValue clears the sign bit, so the last part is never negative
            // and the id stays dotted digits, as the service's CodingSchemeID check requires.
            return "2.16.999." + (Guid.NewGuid().GetHashCode() & int.MaxValue);
        }

        /// <summary>What the service writes on its console while the call runs.</summary>
        public static string Console<T>(Func<T> call)
        {
            TextWriter console = System.Console.Out;
            StringWriter output = new StringWriter();
            // Console.SetOut is process-wide and the host runs in this process, so the service's
            // console output lands here; finally restores the old writer even when the call
            // throws.
            System.Console.SetOut(output);
            try { call(); }
            finally { System.Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>A coding scheme workbook: the base columns, ParentConcept and a property column Color.</summary>
        public static byte[] CodingSchemeWorkbook(string id, string name, params string[][] concepts)
        {
            string[][] rows = new string[concepts.Length + 1][];
            rows[0] = new[] { "CodingSchemeID", "CodingSchemeName", "Language", "ConceptCode", "ConceptDescription", "ParentConcept", "Color" };
            for (int i = 0; i < concepts.Length; i++)
                rows[i + 1] = new[] { id, name, "en" }.Concat(concepts[i]).ToArray();
            return Workbook("Coding Scheme", rows);
        }

        /// <summary>An .xls workbook with one sheet; the first row names the columns.</summary>
        public static byte[] Workbook(string sheetName, params string[][] rows)
        {
            IWorkbook workbook = new HSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(sheetName);
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null)
                        row.CreateCell(c).SetCellValue(rows[r][c]);
            }
            MemoryStream stream = new MemoryStream();
            workbook.Write(stream);
            return stream.ToArray();
        }

        public static string[] Messages(DataSet ds, string logType)
        {
            // Keeps the LOG_MESSAGE text of the MESSAGE rows whose LOG_TYPE matches, in table
            // order.
            return ds.Tables["MESSAGE"].Rows.Cast<DataRow>().Where(r => (string)r["LOG_TYPE"] == logType).Select(r => (string)r["LOG_MESSAGE"]).ToArray();
        }

        /// <summary>The rows of a query, each value as text.</summary>
        public static List<string> Query(string sql, params object[] values)
        {
            List<string> rows = new List<string>();
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ADOConnectionExtern"].ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                // Values bind as p0, p1 and so on, matching @p0 in the test SQL.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
            }
            return rows;
        }
    }
}
