// Stand-in for Microsoft SQL Server (not the real product): dotnet run --project stubs/SqlServer -- PORT
int nPort = args.Length > 0 ? int.Parse(args[0]) : 14330;
new SqlServerStandIn.TdsServer().Start(nPort);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{nPort}; Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
