using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Skald;

/// <summary>
/// One mod, one binary. The half that runs is decided at runtime by whether this
/// instance is a server or a client, because BepInEx loads the same assembly into
/// both a dedicated server and a normal game.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("valheim.exe")]
[BepInProcess("valheim_server.exe")]
public class SkaldPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID names the Harmony instance that UnpatchSelf removes, and the BepInEx config file.
    /// Changing it leaves existing settings in a file nothing reads.
    /// </summary>
    public const string PluginGuid = "com.dranodor.skald";
    public const string PluginName = "Skald";
    public const string PluginVersion = "0.5.2";

    internal static BepInEx.Logging.ManualLogSource Log;
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        // Bind runs before the Enabled check because that check reads an entry Bind creates.
        SkaldConfig.Bind(Config);

        if (!SkaldConfig.Enabled.Value)
        {
            Log.LogInfo("Skald is disabled in config; not patching.");
            return;
        }

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        Log.LogInfo($"Skald {PluginVersion} (built {Built()}) loaded from {Info.Location}.");
        WarnAboutOtherCopies();
    }

    // A second copy of Skald.dll anywhere in the plugins folder is named in the log, rather than
    // leaving anyone guessing why behaviour doesn't match what they installed.
    private void WarnAboutOtherCopies()
    {
        try
        {
            string mine = System.IO.Path.GetFullPath(Info.Location);
            foreach (string dll in System.IO.Directory.GetFiles(BepInEx.Paths.PluginPath, "Skald.dll",
                                                                System.IO.SearchOption.AllDirectories))
            {
                // Only files named exactly Skald.dll are found. GetFullPath on both sides makes
                // different spellings of this same path compare equal, ignoring case.
                if (!string.Equals(System.IO.Path.GetFullPath(dll), mine, StringComparison.OrdinalIgnoreCase))
                    Log.LogWarning("ANOTHER COPY OF SKALD is in the plugins folder: " + dll
                                   + ". Only one runs (this one, " + mine + "). Delete the one you don't want, or updates to it will seem to do nothing.");
            }
        }
        catch (Exception) { /* never block load over a diagnostic */ }
    }

    // The "BuildTime" assembly metadata, if one was added at compile time.
    private string Built()
    {
        try
        {
            foreach (AssemblyMetadataAttribute att in typeof(SkaldPlugin).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                if (att.Key == "BuildTime") return att.Value;
            return "unknown";
        }
        catch (Exception) { return "unknown"; }
    }

    // A disabled Skald (Awake returned before patching) must not start its halves either.
    private void Update() { if (_harmony != null) SkaldRuntime.Tick(Time.deltaTime); }

    private void OnDestroy()
    {
        SkaldRuntime.Teardown();
        // _harmony is still null when Awake returned early.
        _harmony?.UnpatchSelf();
    }
}

/// <summary>
/// Wires up the halves once the game has started talking to a server. Kept out of
/// the plugin class so the behaviours it switches on can be refactored without
/// touching BepInEx lifecycle.
/// </summary>
internal static class SkaldRuntime
{
    private static bool _started;
    public static bool IsServer { get; private set; }
    public static bool IsDedicated { get; private set; }
    public static bool HasLocalPlayer { get; private set; }

    public static void Tick(float dt)
    {
        ZNet znet = ZNet.instance;
        if (znet == null)
        {
            // ZNet vanishing means the session ended. Tearing down here lets the next session run
            // Startup afresh.
            if (_started) Teardown();
            return;
        }

        if (!_started) Startup(znet);

        Skald.Net.Protocol.Register(IsServer, HasLocalPlayer);

        if (IsServer)
        {
            Skald.Server.ServerHub.Tick(dt);
            Skald.Server.Watchdog.Tick(dt);
        }
        if (HasLocalPlayer)
        {
            Skald.Client.ClientReporter.Tick(dt);
            Skald.Client.PanelClient.Tick(dt);
        }
    }

    private static void Startup(ZNet net)
    {
        // Set before the halves start, so a Start that throws is not retried every frame and
        // Teardown still calls Stop.
        _started = true;
        IsServer = net.IsServer();
        IsDedicated = net.IsDedicated();
        // A listen host is both server and local player, so it runs both halves. A dedicated
        // server runs only the server half, and a joining client only the client half.
        HasLocalPlayer = !IsDedicated;

        if (IsServer)
        {
            Skald.Server.ServerHub.Start();
            Skald.Server.Watchdog.Start();
        }
        if (HasLocalPlayer)
        {
            Skald.Client.ClientReporter.Start();
        }
        SkaldPlugin.Log.LogInfo($"Skald active (server={IsServer} dedicated={IsDedicated} localPlayer={HasLocalPlayer}).");
    }

    public static void Teardown()
    {
        if (!_started) return;
        _started = false;
        if (IsServer)
        {
            Skald.Server.ServerHub.Stop();
            Skald.Server.Watchdog.Stop();
        }
        if (HasLocalPlayer)
        {
            Skald.Client.ClientReporter.Stop();
            Skald.Client.PanelClient.Reset();
        }
        Skald.Net.Protocol.Reset();   // so a new session re-registers
        // Cleared last because the Stop calls above branch on these flags.
        IsServer = IsDedicated = HasLocalPlayer = false;
    }
}
