// Stand-in for SQL Server on this machine: listens on 127.0.0.1 and answers SqlClient over TDS,
// executing the SQL on an in-memory SQLite database seeded from seed.sql.
// Usage: SqlServerStandIn [port]   (0 or none: a free port, printed at start)
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
using var server = StandInServer.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
Console.WriteLine($"Server=127.0.0.1,{server.Port};Database=StandIn;User ID=sa;Password=x;Encrypt=false;TrustServerCertificate=true");
Console.Out.Flush();
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
