// Stand-in: starts the SQL Server stand-in (tests and the example only) for one instance.
// Usage: SqlServerStandIn.exe <instance.xml> [port]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Instance instance = Instance.Load(args.Length > 0 ? args[0] : "instance.xml");
            var server = new TdsServer(instance, args.Length > 1 ? int.Parse(args[1]) : 14330);
            server.Start();
            Console.WriteLine("SQL Server stand-in for instance {0} listening on 127.0.0.1:{1}", instance.Name, server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
