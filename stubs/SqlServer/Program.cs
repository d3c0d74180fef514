/*
 * Stand-in for SQL Server, which cannot be installed here. It listens on 127.0.0.1 at the port
 * given as the first argument or in SQLSTANDIN_PORT (default 14330), speaks enough of the TDS
 * protocol for Microsoft.Data.SqlClient to log in with a SQL login and run commands, and hands
 * each statement to PostgreSQL, which does the real work. The login's user and password are passed
 * on to PostgreSQL; SQLSTANDIN_PG holds the rest of its connection string (default
 * Host=127.0.0.1;Port=5432). The login's database is the PostgreSQL database of the same name,
 * master standing for PostgreSQL's default database.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330");
            string postgres = Environment.GetEnvironmentVariable("SQLSTANDIN_PG") ?? "Host=127.0.0.1;Port=5432";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}");
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => new TdsSession(client, postgres).Run());
            }
        }
    }
}
