/*
 * The shortest host: does what the mod loader and the game do to start the plug-in, then hands
 * each typed line to the game console, and unloads the plug-in at end of input.
 * Usage: dotnet run --project example [folder]   (folder defaults to ./host-run)
 */
using System;
using System.IO;

namespace UniqueLootControl.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = Path.GetFullPath(args.Length > 0 ? args[0] : "host-run");
            using var host = Host.Start(root);
            Console.WriteLine($"World running. Config: {host.ConfigFile}  Log: {host.LogFile}");
            Console.WriteLine("Type ulc_status, ulc_inspect or ulc_scan [1-64]; end input to quit.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length != 0) host.Type(line);
                host.Frames(1);
            }
        }
    }
}
