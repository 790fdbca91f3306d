using System;
using System.IO;

namespace Example
{
    // Usage: dotnet run --project example -- [config folder]
    // Each line of standard input: name=value words, then one frame runs (or frames=N) and one line
    // tells what the HUD shows.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string configDir = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
            using var host = new Host(configDir);
            string line;
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(host.Step(line));
        }
    }
}
