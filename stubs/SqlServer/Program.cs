/*
 * Entry point of the SQL Server stand-in (written for this repo, not the real thing):
 * dotnet run --project stubs/SqlServer -- --port 14330 --db /tmp/pim.db
 * serves the SQLite file until the process is stopped and prints the connection string to use.
 */
using System;
using System.Threading;

namespace Jalnotec.Stubs.SqlServer
{
    /// <summary>Command line start of <see cref="SqlServerReplacement"/>.</summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = Array.IndexOf(args, "--port");
            var db = Array.IndexOf(args, "--db");
            using (var server = SqlServerReplacement.Start(port < 0 ? 14330 : int.Parse(args[port + 1]), db < 0 ? "pim.db" : args[db + 1]))
            {
                Console.WriteLine(server.ConnectionString);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
