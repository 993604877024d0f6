// The start: `dotnet run --project stubs/Host [-- client]`, then one command a line on standard input.
using System;
using System.Linq;

Host host = new Host(args.Contains("client"));
host.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    try { host.Do(line); }
    catch (Exception e) { Console.WriteLine("[error] " + e.GetBaseException().Message); }
}
