// Stand-in for SQL Server: listens for SqlClient's TDS connections and runs their SQL on PostgreSQL.
// Usage: SqlServer [port] [postgres host]; the login's user, password and database are PostgreSQL's.
using System.Net;
using System.Net.Sockets;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string pgHost = args.Length > 1 ? args[1] : "127.0.0.1";

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, PostgreSQL at {pgHost}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, pgHost).Run());
}
