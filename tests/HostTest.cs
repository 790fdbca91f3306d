using System;
using System.IO;
using CustomHUD;
using Example;
using HarmonyLib;
using Xunit;

// Statics and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A game started the way the example starts it, with its own settings folder;
    /// afterwards the game is closed and its patches are taken back, as a new process would.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string dir = Directory.CreateTempSubdirectory("hud").FullName;
        private Host host;

        protected Host Host => host ??= new Host(dir);
        protected string SettingsFile => Path.Combine(dir, Plugin.GUID + ".cfg");

        // The line the example prints after the words of this line.
        protected string Step(string line) => Host.Step(line);

        public void Dispose()
        {
            host?.Dispose();
            new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
            StatusApi.SetExtraHealth(0f);
            Directory.Delete(dir, true);
        }
    }
}
