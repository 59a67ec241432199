/*
 * Checks how the plugin loads: every config setting is written to the config file, and the game
 * carries the plugin's patches only while the plugin is enabled. A second copy of the plugin
 * assembly under the plugins folder must be named in the log.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace Skald.Tests
{
    public class LoadTests
    {
        [Fact]
        public void J1_writes_every_setting_and_disabled_leaves_the_game_unpatched()
        {
            using (var game = new TestGame())
            {
                Assert.True(game.Saw("Skald 0.5.2 (built "));
                string cfg = File.ReadAllText(game.Cfg);
                // Each public static field of SkaldConfig is read as a config entry. Its section
                // header and its "key = " line must appear in the file, and the leading newline
                // makes sure the key starts a line.
                foreach (var field in typeof(SkaldConfig).GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    var entry = (ConfigEntryBase)field.GetValue(null);
                    Assert.Contains("[" + entry.Section + "]", cfg);
                    Assert.Contains("\n" + entry.Key + " = ", cfg);
                }
                // Patches are present while the game runs.
                Assert.NotEmpty(Patched());
            }
            // Disposing the game removes all of them.
            Assert.Empty(Patched());

            using (var game = new TestGame(new() { ["General.Enabled"] = "false" }))
            {
                Assert.True(game.Saw("Skald is disabled in config; not patching."));
                Assert.Empty(Patched());
                game.Session.Join("Ragnar");
                game.Ready();
                // When disabled, even a joining player gets no handshake reply, and no Skald
                // config folder is created.
                Assert.False(game.Saw("Skald_Ack") || Directory.Exists(game.SkaldConfigDir));
            }
        }

        /// <summary>
        /// Patched methods whose Harmony owners include this plugin's GUID; patches that belong
        /// only to other owners are left out.
        /// </summary>
        private static System.Collections.Generic.List<MethodBase> Patched() =>
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(SkaldPlugin.PluginGuid)).ToList();

        [Fact]
        public void A_second_copy_under_the_plugins_folder_is_named_in_the_log()
        {
            // A fresh temp folder, deleted at the end, with the plugin's own assembly copied into
            // an "old" subfolder.
            string plugins = Path.Combine(Path.GetTempPath(), "skald-plugins-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(plugins, "old"));
            File.Copy(typeof(SkaldPlugin).Assembly.Location, Path.Combine(plugins, "old", "Skald.dll"));
            using (var game = new TestGame(pluginsDir: plugins))
                Assert.True(game.Saw("ANOTHER COPY OF SKALD is in the plugins folder: " + Path.Combine(plugins, "old", "Skald.dll")));
            Directory.Delete(plugins, true);
        }
    }
}
