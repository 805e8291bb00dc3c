// Stands in for Microsoft SQL Server and the GTNExpert database: listens on 127.0.0.1, speaks as much TDS as
// the service's SqlClient uses, and runs each statement, turned into SQLite's dialect, on one SQLite file.
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file>
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string database = Path.GetFullPath(args[1]);
        if (!File.Exists(database))
        {
            using var cn = TdsConnection.Open(database);
            new SqliteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), cn).ExecuteNonQuery();
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listens on 127.0.0.1,{args[0]} ({database})");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsConnection(client, database).Run()) { IsBackground = true }.Start();
        }
    }
}
