using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GTNExpertSyncService.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a fresh database and the service through its start program, as the README does.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Climbs five folders up from the test output folder to the repository root, so it depends
        /// on where the test assembly is built.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string ServiceFolder = Path.Combine(Root, "src/Platform/SyncService/GTNExpertSyncService");
        private static readonly XElement Config = XElement.Load(Path.Combine(ServiceFolder, "Web.config"));
        public static readonly string ConnectionString = (string)Config.Descendants("add").First(e => (string)e.Attribute("name") == "GTNExpertConnectionString").Attribute("connectionString");
        public static readonly string Endpoint = (string)Config.Descendants("endpoint").First().Attribute("address");
        private readonly Process database, service;

        public ServiceFixture()
        {
            string file = Path.Combine(Path.GetTempPath(), "gtnexpert-tests.db");
            File.Delete(file);
            string standIn = Directory.GetFiles(Path.Combine(Root, "stubs/SqlServer/bin"), "SqlServer.dll", SearchOption.AllDirectories)[0];
            database = Start("dotnet", $"\"{standIn}\" {new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1]} \"{file}\"");
            service = Start("mono", $"\"{Path.Combine(ServiceFolder, "bin/GTNExpertSyncService.exe")}\"");
        }

        private static Process Start(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            if (process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException(program + " " + arguments + " did not start");
            return process;
        }

        public void Dispose()
        {
            // The service stops before the database it uses.
            service.Kill();
            database.Kill();
        }
    }
}
