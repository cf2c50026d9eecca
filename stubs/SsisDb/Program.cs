// Stand-in for an SSISDB server: runs the TDS stand-in on its own for the example.
using System;
using System.Threading;

namespace SsisDb;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("Usage: SsisDb.exe <data folder> <port>");
            return 2;
        }

        using var server = new SsisDbServer(args[0], port, Console.WriteLine);
        server.Start();
        Console.WriteLine($"SSISDB stand-in listening on 127.0.0.1:{server.Port}, serving '{args[0]}'.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
