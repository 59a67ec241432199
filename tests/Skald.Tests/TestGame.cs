// Test helper: a session of the host program (example/SkaldHost) in a folder of its own, with the
// plugin loaded as the loader loads it, and what players see gathered for the asserts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkaldHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Skald.Tests
{
    internal sealed class TestGame : IDisposable
    {
        public readonly string Dir;
        public Session Session { get; private set; }

        /// <summary>Settings go into Skald's .cfg before it loads: "Section.Key", value.</summary>
        public TestGame(Dictionary<string, string> settings = null, Mode mode = Mode.ListenHost, string dir = null, string pluginsDir = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "skald-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            if (settings != null) Configure(settings);
            Session = new Session(Dir, mode: mode, pluginsDir: pluginsDir);
        }

        public static Dictionary<string, string> Quick(params string[] more)
        {
            // No grace by default, so what the test does is announced.
            var s = new Dictionary<string, string> { ["Achievements.StartupGraceSeconds"] = "0" };
            for (int i = 0; i + 1 < more.Length; i += 2) s[more[i]] = more[i + 1];
            return s;
        }

        public string Cfg => Path.Combine(Dir, "BepInEx", "config", "com.dranodor.skald.cfg");
        public string SkaldConfigDir => Path.Combine(Dir, "BepInEx", "config", "Skald");
        public string SaveDir => Path.Combine(Dir, "save");

        private void Configure(Dictionary<string, string> settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            var lines = settings.GroupBy(kv => kv.Key.Split('.')[0])
                .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(kv => kv.Key.Split('.')[1] + " = " + kv.Value)));
            File.WriteAllLines(Cfg, lines);
        }

        /// <summary>Stops the server and starts it again on the same folder, as a restart does.</summary>
        public void Restart(Dictionary<string, string> settings = null)
        {
            Session.Dispose();
            if (settings != null) Configure(settings);
            Session = new Session(Dir);
        }

        public void Wait(double seconds) => Session.Wait(seconds);

        /// <summary>Waits until the plugin has loaded its records and the handshake is done.</summary>
        public TestGame Ready()
        {
            Wait(4);
            return this;
        }

        public List<string> Lines => Session.Lines.ToList();
        public bool Saw(string text) => Lines.Any(l => l.Contains(text));
        public int Count(string text) => Lines.Count(l => l.Contains(text));
        public void Forget() { lock (Session.Lines) Session.Lines.Clear(); }

        public List<string> Said(Action act)
        {
            int before = Session.Lines.Count;
            act();
            return Lines.Skip(before).ToList();
        }

        public void Dispose()
        {
            if (Environment.GetEnvironmentVariable("SKALD_TEST_DUMP") is string dump) File.AppendAllLines(dump, Lines);
            Session.Dispose();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
