// A stand-in for Microsoft SQL Server, for running EvvoRix on a machine without one.
// It listens on 127.0.0.1, speaks as much of the TDS protocol as System.Data.SqlClient under
// Mono uses (PRELOGIN, LOGIN7 without TLS, SQL batches, sp_executesql RPC calls), rewrites the
// T-SQL that EvvoRix sends where SQLite differs, and keeps the data in SQLite through
// Mono.Data.Sqlite.
//
//   mono SqlServer.exe PORT DATABASE-FILE      (":memory:" keeps the data in memory)
using System;
using System.Threading;

namespace SqlServerStub
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: mono SqlServer.exe PORT DATABASE-FILE");
				return 2;
			}
			var server = new TdsServer(int.Parse(args[0]), args[1]);
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, data in {1}", server.Port, args[1]);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
