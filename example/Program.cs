// The example: loads the plug-in as the mod loader does and plays a script of game events.
// Usage: dotnet run --project example -- SCRIPT
using System;
using System.IO;

namespace DpsMeter.Example;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- SCRIPT");
            return 2;
        }
        var host = new Host();
        host.Play(File.ReadAllLines(args[0]));
        host.Shutdown();
        return 0;
    }
}
