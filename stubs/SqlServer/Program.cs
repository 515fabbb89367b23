// Stand-in for SQL Server, for the tests and local runs only; it is not SQL Server. It listens on
// 127.0.0.1:1433 (or the port given as the first argument), speaks as much of the TDS protocol
// (MS-TDS) as System.Data.SqlClient uses for this library's calls, and runs every statement on the
// local PostgreSQL (POSTGRES_CONNECTION, else localhost:5432 as postgres), returning PostgreSQL's own
// results and errors. Sign-in is not rebuilt: any login is accepted.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string postgres = Environment.GetEnvironmentVariable("POSTGRES_CONNECTION")
                ?? "Host=localhost;Port=5432;Username=postgres;Password=YOUR_PASSWORD";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, postgres).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
