using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ReaderCFDI.EntityObjects;
using Xunit;

namespace ImportCFDI.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer, built with the solution) on a free port with the library's schema.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process server;
        public string ConnectionString { get; }

        public SqlServerFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ImportCFDI.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dll = Directory.GetFiles(Path.Combine(root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)[0];
            var schema = Path.Combine(root, "src", "ImportCFDI", "Schema", "ImportCFDI.sql");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{schema}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            ConnectionString = $"Server=127.0.0.1,{port};Database=NASA;User Id=sa;Password=sa;";
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }

    /// <summary>
    /// Test data: copies of the sample CFDI files, each with a new stamp UUID, and queries on the stand-in.
    /// </summary>
    public abstract class ImportTestBase
    {
        protected const string Company = "AAA010101AAA";
        protected readonly string ConnectionString;
        protected readonly string Errors = Path.Combine(Path.GetTempPath(), "ImportCFDI_Errores_" + Guid.NewGuid().ToString("N"));

        protected ImportTestBase(SqlServerFixture fixture)
        {
            ConnectionString = fixture.ConnectionString;
        }

        protected LoaderSettingsDto Settings(bool overwrite = false)
        {
            return new LoaderSettingsDto { IdSolicitud = 7, TipoFecha = "Emision", FolderErrorsDefault = Errors, RFCCompany = Company, User = "pruebas", Overwrite = overwrite };
        }

        /// <summary>
        /// A new folder with copies of the sample files, each with a new UUID (returned in the same order)
        /// and named after its sample and UUID; padding adds that many bytes to each file.
        /// </summary>
        protected (string Folder, List<string> Uuids) Folder(int padding, params string[] samples)
        {
            var folder = Path.Combine(Path.GetTempPath(), "ImportCFDI_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var uuids = new List<string>();
            foreach (var sample in samples)
            {
                var text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", sample));
                var own = Regex.Match(text, "TimbreFiscalDigital[^>]*UUID=\"([^\"]+)\"");
                var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
                uuids.Add(uuid);
                if (own.Success)
                    text = text.Replace(own.Groups[1].Value, uuid);
                if (padding > 0)
                    text += $"<!--{new string('x', padding)}-->";
                File.WriteAllText(Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(sample)}_{uuid}.xml"), text);
            }
            return (folder, uuids);
        }

        /// <summary>Runs a query; the values take the names @p0, @p1, ...</summary>
        protected DataTable Query(string sql, params object[] values)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue($"@p{i}", values[i]);
                var dt = new DataTable();
                new SqlDataAdapter(command).Fill(dt);
                return dt;
            }
        }

        protected int Scalar(string sql, params object[] values)
        {
            return Convert.ToInt32(Query(sql, values).Rows[0][0]);
        }
    }
}
