// The host's part of a game session, on the plain stand-in for the game (stubs/Game): it sets up
// the world, loads the plugin as the mod loader does, runs the frames, plays the game's events
// and shows what the players would see. The host program and the tests both run through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkaldHost
{
    public enum Mode { ListenHost, Dedicated, Client }

    /// <summary>
    /// Owns one game world: the constructor sets the game's static singletons and hooks static
    /// events, and Dispose clears them all, so two sessions alive at the same time would share and
    /// overwrite the same globals.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// 0.04 seconds a frame is 25 frames per second of game time.
        /// </summary>
        public const float FrameSeconds = 0.04f;
        /// <summary>
        /// The server's uid, used for the server peer and as the target of every routed message in
        /// From; remote peers start at 2, so they never collide with it.
        /// </summary>
        private const long ServerUid = 1;

        /// <summary>
        /// Every object the session made, all destroyed in Dispose.
        /// </summary>
        private readonly List<GameObject> _objects = new List<GameObject>();
        /// <summary>
        /// Remote players by name, in any case: "Astrid" and "astrid" are the same entry.
        /// </summary>
        private readonly Dictionary<string, ZNetPeer> _remote = new Dictionary<string, ZNetPeer>(StringComparer.OrdinalIgnoreCase);
        private BaseUnityPlugin _plugin;
        private GameObject _canvas;
        /// <summary>
        /// The last centre-screen text already reported, so Frame shows each change once.
        /// </summary>
        private string _centre = "";
        private long _nextUid = 2;
        /// <summary>
        /// Time of the last /die, from which Frame counts five seconds before standing the player
        /// up again.
        /// </summary>
        private float _diedAt;
        // Remote players whose Skald is still waiting for the server's answer, and when it asks again.
        private readonly Dictionary<ZNetPeer, (int Tries, float Next)> _knocking = new Dictionary<ZNetPeer, (int, float)>();

        /// <summary>Everything a player or admin would see, a line at a time: chat, banners, what remote players are sent, the log.</summary>
        public event Action<string> Output;
        /// <summary>
        /// Every line ever said, so the host can print what happened during loading; Say adds to it
        /// under a lock on the list itself.
        /// </summary>
        public readonly List<string> Lines = new List<string>();

        public Mode Mode { get; }
        public string GameDir { get; }
        public string World { get; }
        public Player LocalPlayer { get; private set; }
        public ZNetPeer ServerPeer { get; private set; }

        /// <summary>
        /// The order matters: the folders before loading, the event hooks before anything can log
        /// so the plugin's Awake output lands in Lines, the world before the player because the
        /// player's body is spawned from a registered prefab, and the plugin last so its Awake
        /// finds everything in place.
        /// </summary>
        public Session(string gameDir, string world = "Midgard", Mode mode = Mode.ListenHost, string playerName = "Bjorn", string pluginPath = null, string pluginsDir = null)
        {
            Mode = mode;
            GameDir = Path.GetFullPath(gameDir);
            World = world;
            // Without a path the plugin is Skald.dll next to the host's own binaries, and the
            // plugin folder defaults to that file's folder.
            pluginPath = Path.GetFullPath(pluginPath ?? Path.Combine(AppContext.BaseDirectory, "Skald.dll"));

            // The loader's folders and the game's save folder.
            Paths.ConfigPath = Path.Combine(GameDir, "BepInEx", "config");
            Paths.PluginPath = pluginsDir ?? Path.GetDirectoryName(pluginPath);
            Utils.SaveDataPath = Path.Combine(GameDir, "save");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Path.Combine(Utils.SaveDataPath, "worlds_local"));

            ManualLogSource.Written += OnLog;
            global::Chat.LineAdded += OnChat;
            MessageHud.Shown += OnBanner;

            BuildWorld();
            if (mode != Mode.Dedicated) BuildLocalPlayer(playerName);
            LoadPlugin(pluginPath);
        }

        // ---- Setting up ----------------------------------------------------------------------

        private void BuildWorld()
        {
            // A client runs with its own uid 7, anything else as the server with uid 1.
            long ownUid = Mode == Mode.Client ? 7 : ServerUid;
            // The world's clock starts on its first morning.
            ZNet.Start(Mode != Mode.Client, Mode == Mode.Dedicated, World, ownUid, 1800 * 1.3);
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZDOMan.instance = new ZDOMan();
            ZNetScene.instance = new ZNetScene();
            ZoneSystem.instance = new ZoneSystem();
            EnvMan.instance = new EnvMan();
            WorldGenerator.instance = new WorldGenerator();
            RandEventSystem.instance = new RandEventSystem();
            Localization.instance = new Localization();

            // Each creature prefab gets a "$enemy_" token as its name, which Localization maps to
            // the name shown: Goblin becomes "$enemy_goblin" and reads "Fuling".
            foreach (var c in Creatures)
            {
                var prefab = Prefab(c.Prefab, typeof(Character), typeof(ZNetView), typeof(BaseAI));
                var character = prefab.GetComponent<Character>();
                character.m_name = "$enemy_" + c.Token;
                character.m_boss = c.Boss;
                Localization.instance.AddWord("enemy_" + c.Token, c.Shown);
            }
            Prefab("Player", typeof(Player), typeof(ZNetView));
            Prefab("Player_tombstone", typeof(TombStone));
            Prefab("Wood", typeof(ItemDrop));
            Prefab("piece_chest_wood", typeof(Piece), typeof(Container));
            Prefab("wood_wall", typeof(Piece));
            Prefab("goblin_woodwall", typeof(Piece), typeof(Destructible));
            Prefab("Pickable_Mushroom", typeof(Pickable));
            Prefab("Beech1", typeof(TreeBase));
            Prefab("rock4_copper", typeof(MineRock5));
            Prefab("Rock_destructible", typeof(Destructible));

            // The server peer is what Deliver labels "[to server]".
            if (Mode == Mode.Client)
            {
                // A client's one peer is the server it joined.
                ServerPeer = new ZNetPeer { m_uid = ServerUid, m_playerName = "Server", m_socket = new ZSocket("server") };
                ZNet.instance.AddPeer(ServerPeer);
            }
        }

        private sealed class CreatureKind
        {
            public string Prefab, Token, Shown;
            public bool Boss;
        }

        /// <summary>
        /// The creatures the session knows; Boss marks the ones flagged as bosses on their
        /// Character.
        /// </summary>
        private static readonly CreatureKind[] Creatures =
        {
            new CreatureKind { Prefab = "Boar", Token = "boar", Shown = "Boar" },
            new CreatureKind { Prefab = "Neck", Token = "neck", Shown = "Neck" },
            new CreatureKind { Prefab = "Greydwarf", Token = "greydwarf", Shown = "Greydwarf" },
            new CreatureKind { Prefab = "Troll", Token = "troll", Shown = "Troll" },
            new CreatureKind { Prefab = "Skeleton", Token = "skeleton", Shown = "Skeleton" },
            new CreatureKind { Prefab = "Draugr", Token = "draugr", Shown = "Draugr" },
            new CreatureKind { Prefab = "Leech", Token = "leech", Shown = "Leech" },
            new CreatureKind { Prefab = "Wolf", Token = "wolf", Shown = "Wolf" },
            new CreatureKind { Prefab = "Deathsquito", Token = "deathsquito", Shown = "Deathsquito" },
            new CreatureKind { Prefab = "Goblin", Token = "goblin", Shown = "Fuling" },
            new CreatureKind { Prefab = "Serpent", Token = "serpent", Shown = "Sea Serpent" },
            new CreatureKind { Prefab = "Seeker", Token = "seeker", Shown = "Seeker" },
            new CreatureKind { Prefab = "Eikthyr", Token = "eikthyr", Shown = "Eikthyr", Boss = true },
            new CreatureKind { Prefab = "gd_king", Token = "gdking", Shown = "The Elder", Boss = true },
            new CreatureKind { Prefab = "Bonemass", Token = "bonemass", Shown = "Bonemass", Boss = true },
            new CreatureKind { Prefab = "Dragon", Token = "dragon", Shown = "Moder", Boss = true },
            new CreatureKind { Prefab = "GoblinKing", Token = "goblinking", Shown = "Yagluth", Boss = true },
            new CreatureKind { Prefab = "SeekerQueen", Token = "seekerqueen", Shown = "The Queen", Boss = true },
            new CreatureKind { Prefab = "Fader", Token = "fader", Shown = "Fader", Boss = true },
        };

        /// <summary>
        /// Registers the object as a prefab in ZNetScene, so Spawn and GetPrefab can find it by
        /// name.
        /// </summary>
        private GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            ZNetScene.instance.m_prefabs.Add(go);
            _objects.Add(go);
            return go;
        }

        /// <summary>
        /// Unlike Prefab, the object is not registered in ZNetScene; callers take the component T
        /// from it.
        /// </summary>
        private GameObject Thing<T>(string name) where T : Component
        {
            var go = new GameObject(name, typeof(T));
            _objects.Add(go);
            return go;
        }

        private void BuildLocalPlayer(string name)
        {
            // Computed the same way as for remote players, so a name always maps to the same
            // player id.
            long id = PlayerId(name);
            var game = Thing<Game>("Game").GetComponent<Game>();
            game.m_profile = new PlayerProfile(id, name);
            Game.instance = game;

            // The screen: a canvas holding the inventory, which is where Skald puts its window.
            _canvas = Thing<Canvas>("Canvas");
            // The Skald window is looked for among the canvas's direct children in WindowRoot.
            var inventory = new GameObject("Inventory", typeof(RectTransform), typeof(InventoryGui));
            inventory.transform.SetParent(_canvas.transform, false);
            InventoryGui.instance = inventory.GetComponent<InventoryGui>();
            var hudText = new GameObject("CenterText", typeof(RectTransform), typeof(TextMeshProUGUI));
            hudText.transform.SetParent(_canvas.transform, false);
            hudText.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Norse" };
            MessageHud.instance = Thing<MessageHud>("Hud").GetComponent<MessageHud>();
            MessageHud.instance.m_messageCenterText = hudText.GetComponent<TextMeshProUGUI>();
            global::Chat.instance = Thing<global::Chat>("Chat").GetComponent<global::Chat>();
            Menu.instance = Thing<Menu>("Menu").GetComponent<Menu>();
            Minimap.instance = Thing<Minimap>("Minimap").GetComponent<Minimap>();
            Minimap.instance.Init();
            GameCamera.instance = Thing<GameCamera>("Camera").GetComponent<GameCamera>();
            PlayerController.instance = Thing<PlayerController>("Controller").GetComponent<PlayerController>();
            TextInput.instance = Thing<TextInput>("TextInput").GetComponent<TextInput>();

            // Needs BuildWorld to have registered the "Player" prefab first, or Spawn throws.
            var body = Spawn("Player", new Vector3(20, 0, 20));
            LocalPlayer = body.GetComponent<Player>();
            LocalPlayer.m_playerID = id;
            LocalPlayer.m_playerName = name;
            // The id goes on the networked object too, where the plugin can read it from the ZDO.
            LocalPlayer.GetComponent<ZNetView>().m_zdo.Set(ZDOVars.s_playerID, id);
            Player.m_localPlayer = LocalPlayer;
        }

        /// <summary>What the mod loader does: load the assembly, make the plugin's component, fill it in, wake it.</summary>
        private void LoadPlugin(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            // First throws when the assembly has no class that derives from BaseUnityPlugin and
            // carries BepInPlugin.
            var type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var host = Thing<Transform>("BepInEx_Manager");
            _plugin = (BaseUnityPlugin)host.AddComponent(type);
            _plugin.Attach(path);
            Call("Awake");
        }

        /// <summary>
        /// Looks up a public or non-public instance method by name and does nothing when the plugin
        /// has none; a plugin exception is rethrown unwrapped, so callers, and Main's message line,
        /// see the plugin's own error rather than TargetInvocationException.
        /// </summary>
        private void Call(string method)
        {
            try { _plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(_plugin, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        /// <summary>
        /// Lower-casing makes "Bjorn" and "bjorn" the same id; the unsigned cast keeps every id
        /// between 100000 and 100000 plus uint.MaxValue, so none is negative.
        /// </summary>
        public static long PlayerId(string name) => 100000 + (uint)name.ToLowerInvariant().GetStableHashCode();

        // ---- Frames ------------------------------------------------------------------------

        /// <summary>One frame: the clocks move, the plugin and the game update, and what changed is shown.</summary>
        public void Frame(float dt = FrameSeconds)
        {
            // Both clocks move before the plugin's Update so it sees this frame's time;
            // Input.EndFrame comes after every reader of the keys, Deliver after all updates so
            // messages sent this frame show now, and Knock after Deliver so an ack delivered this
            // frame stops further hellos.
            Time.Advance(dt);
            ZNet.instance?.SetTimeSeconds(ZNet.instance.GetTimeSeconds() + dt);
            Call("Update");
            if (LocalPlayer != null)
            {
                Menu.instance.Update();
                InventoryGui.instance.Update();
                Minimap.instance.Update();
                GameCamera.instance.UpdateMouseCapture();
                GameCamera.instance.UpdateCamera();
            }
            Input.EndFrame();
            ZInput.MouseScroll = 0f;
            Deliver();
            Knock();
            // The dead stand up again once the game has shown them the death screen.
            if (LocalPlayer != null && LocalPlayer.IsDead() && Time.time - _diedAt > 5f) LocalPlayer.Respawn();
            var centre = MessageHud.instance?.m_messageCenterText;
            // OnBanner keeps _centre up to date, so a banner announced through MessageHud.Shown is
            // not reported a second time here; text cleared to empty is recorded but not printed.
            if (centre != null && centre.text != _centre)
            {
                _centre = centre.text;
                if (_centre.Length > 0) Say("[banner] " + Plain(_centre));
            }
        }

        public void Wait(double seconds)
        {
            // Wait(1) runs 25 frames; the small tolerance stops a 26th frame, because 0.04f
            // widened to double is slightly below 0.04 and 25 steps sum to just under 1.
            for (double t = 0; t < seconds - 1e-6; t += FrameSeconds) Frame();
        }

        // ---- What players see ----------------------------------------------------------------

        private void Say(string line)
        {
            // The lock guards the list; the event is raised outside it.
            lock (Lines) Lines.Add(line);
            Output?.Invoke(line);
        }

        private void OnLog(string line) => Say("[log] " + line);
        private void OnChat(string line) => Say("[chat] " + Plain(line));

        private void OnBanner(MessageHud.MessageType type, string text)
        {
            // Records the text now on screen so Frame's comparison will not report this banner
            // again.
            _centre = MessageHud.instance?.m_messageCenterText?.text ?? "";
            Say("[banner] " + Plain(text));
        }

        /// <summary>Rich text as it reads on screen: the tags don't show.</summary>
        public static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        /// <summary>
        /// Iterates over a copy because entries change during the loop; an entry is dropped after
        /// six hellos, or when that name has left or now belongs to a newer peer, and is sent only
        /// once its time has come.
        /// </summary>
        private void Knock()
        {
            foreach (var pair in _knocking.ToList())
            {
                var peer = pair.Key;
                if (pair.Value.Tries >= 6 || Remote(peer.m_playerName) != peer) { _knocking.Remove(peer); continue; }
                if (Time.time < pair.Value.Next) continue;
                // Each hello schedules the next five seconds later: with the first due at once,
                // hellos go out at 0, 5, 10, 15, 20 and 25 seconds, and at Tries 6 the entry is
                // removed.
                _knocking[peer] = (pair.Value.Tries + 1, Time.time + 5f);
                var hello = new ZPackage();
                // The leading 3 is the same number Deliver checks for before reading a Skald_Show
                // package.
                hello.Write(3);
                hello.Write("0.5.2");
                hello.Write(PlayerId(peer.m_playerName));
                hello.Write(peer.m_playerName);
                From(peer, "Skald_Hello", hello);
            }
        }

        /// <summary>What this process sent to remote players, as their games would show it.</summary>
        private void Deliver()
        {
            // Shows every message queued to each peer and then clears the queue, so each message
            // is shown once.
            var net = ZNet.instance;
            if (net == null) return;
            foreach (var peer in net.GetPeers())
            {
                foreach (var (method, sender, pkg) in peer.m_inbox.ToList())
                {
                    // Rewinds the package so reading starts at the beginning whatever read it
                    // before.
                    pkg.SetPos(0);
                    string to = peer == ServerPeer ? "[to server] " : "[to " + peer.m_playerName + "] ";
                    // The leading number is read only for Skald_Show; a Skald_Show with a
                    // different number is shown by its method name, like every other message.
                    if (method == "Skald_Show" && pkg.ReadInt() == 3)
                    {
                        int style = pkg.ReadInt();
                        string label = pkg.ReadString(), primary = pkg.ReadString(), secondary = pkg.ReadString();
                        // Style 1 reads "banner ", style 2 "private ", any other nothing, giving
                        // for example "[to NAME] banner LABEL: text - more".
                        string kind = style == 1 ? "banner " : style == 2 ? "private " : "";
                        Say(to + kind + label + ": " + Plain(primary) + (secondary.Length > 0 ? " - " + Plain(secondary) : ""));
                    }
                    else Say(to + method);
                    // The server's acknowledgement ends that peer's hellos.
                    if (method == "Skald_Ack") _knocking.Remove(peer);
                }
                peer.m_inbox.Clear();
            }
        }

        // ---- The game's events -----------------------------------------------------------

        /// <summary>The local player types a line into chat.</summary>
        public void Chat(string text) => global::Chat.instance.SendText(text);

        /// <summary>A remote player connects; with Skald, their game says hello as Skald's client would.</summary>
        public ZNetPeer Join(string name, bool withSkald = true, Vector3? at = null)
        {
            // The body stands at (30, 0, 30) unless a place is given.
            long id = PlayerId(name);
            var body = Spawn("Player", at ?? new Vector3(30, 0, 30));
            var player = body.GetComponent<Player>();
            player.m_playerID = id;
            player.m_playerName = name;
            var zdo = body.GetComponent<ZNetView>().m_zdo;
            zdo.Set(ZDOVars.s_playerID, id);
            // The body belongs to the remote player, not to this process.
            body.GetComponent<ZNetView>().m_owner = false;
            var peer = new ZNetPeer
            {
                m_uid = _nextUid++, m_playerName = name, m_refPos = at ?? new Vector3(30, 0, 30), m_characterID = zdo.m_uid,
                m_socket = new ZSocket("Steam_7656119" + (id % 10000000000L).ToString("D10")),
            };
            ZNet.instance.AddPeer(peer);
            _remote[name] = peer;
            // Their Skald says hello now, and again every five seconds until answered, six times at most.
            if (withSkald) _knocking[peer] = (0, Time.time);
            return peer;
        }

        public ZNetPeer Remote(string name) => _remote.TryGetValue(name, out var p) ? p : null;

        public void Leave(string name)
        {
            var peer = Remote(name);
            // An unknown name does nothing.
            if (peer == null) return;
            // Once removed from _remote, Knock drops any pending hellos for this peer as well.
            ZNet.instance.RemovePeer(peer);
            _remote.Remove(name);
            // Their character goes with them.
            var body = ZNetScene.instance.FindInstance(peer.m_characterID);
            ZNetScene.instance.RemoveInstance(peer.m_characterID);
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
            if (body != null) UnityEngine.Object.Destroy(body);
        }

        /// <summary>A routed message from a remote player's connection, claiming to come from <paramref name="claimedSender"/>.</summary>
        public void From(ZNetPeer peer, string method, ZPackage parameters, long? claimedSender = null)
        {
            // The message arrives on the peer's own connection, addressed to the server, with the
            // sender set to claimedSender when given, otherwise the peer's own uid; /spoof uses
            // this to claim another player's uid.
            ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, ZRoutedRpc.instance.Wire(claimedSender ?? peer.m_uid, ServerUid, method, parameters));
        }

        /// <summary>A remote player types a line: Skald's commands go to the server, the rest is public chat.</summary>
        public void RemoteChat(string name, string text, long? claimedSender = null)
        {
            var peer = Remote(name);
            if (peer == null) { Say("[host] Nobody called " + name + " is connected."); return; }
            // Their game's Skald sends its own commands to the server, and everything else to chat.
            if (Regex.IsMatch(text, @"^\s*!(skald|deaths|top|recap|world|announce|announcements)\b", RegexOptions.IgnoreCase))
            {
                var pkg = new ZPackage();
                pkg.Write(3);
                pkg.Write(text);
                // The whole typed text goes to the server behind the leading 3.
                From(peer, "Skald_Command", pkg, claimedSender);
                return;
            }
            // Plain chat from a remote player is only shown here; nothing is sent over the network
            // for it.
            OnChat(name + ": " + text);
        }

        public void Move(string name, float x, float z)
        {
            var pos = new Vector3(x, 0, z);
            var peer = Remote(name);
            // A connected remote player only moves their reference position; otherwise the name
            // must be the local player's, compared in any case.
            if (peer != null) peer.m_refPos = pos;
            else if (LocalPlayer != null && string.Equals(name, LocalPlayer.GetPlayerName(), StringComparison.OrdinalIgnoreCase)) LocalPlayer.transform.position = pos;
            else { Say("[host] Nobody called " + name + " is here."); return; }
            // Also moves the networked position of the body whose player name is exactly this
            // name.
            ZNetScene.instance.Instances().FirstOrDefault(g => g.GetComponent<Player>()?.GetPlayerName() == name)?.GetComponent<ZNetView>().m_zdo.SetPosition(pos);
        }

        /// <summary>A creature or object of a prefab stands in the world, with its networked object.</summary>
        public GameObject Spawn(string prefabName, Vector3 at)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) throw new ArgumentException("No prefab called " + prefabName);
            // Skip(1) leaves out the Transform every GameObject already has, so the copy gets each
            // of the prefab's other component types.
            var types = prefab.GetComponents<Component>().Skip(1).Select(c => c.GetType()).ToArray();
            var go = new GameObject(prefab.name, types);
            go.transform.position = at;
            var character = go.GetComponent<Character>();
            var from = prefab.GetComponent<Character>();
            // New components start empty, so the creature's name token and boss flag are copied
            // from the prefab.
            if (character != null && from != null) { character.m_name = from.m_name; character.m_boss = from.m_boss; }
            var zdo = ZDOMan.instance.CreateNewZDO(at, prefab.name.GetStableHashCode());
            var view = go.GetComponent<ZNetView>();
            if (view != null) view.m_zdo = zdo;
            var ai = go.GetComponent<BaseAI>();
            // The spawn time comes from the world clock, not from Time.
            if (ai != null) ai.m_spawnTime = ZNet.instance.GetTimeSeconds();
            // Registered so ZNetScene's Instances, used by Kill, Die and Move, can find it.
            ZNetScene.instance.AddInstance(zdo, go);
            _objects.Add(go);
            return go;
        }

        /// <summary>Objects of a prefab placed around a point, built by a player or (with no builder) by the world.</summary>
        public void Place(string prefabName, int count, float x, float z, string builder = null)
        {
            // Only networked objects are made, without GameObjects, and the prefab is checked by
            // its name's hash.
            int hash = prefabName.GetStableHashCode();
            if (ZNetScene.instance.GetPrefab(hash) == null) throw new ArgumentException("No prefab called " + prefabName);
            for (int i = 0; i < count; i++)
            {
                // A grid of 40 by 40 from (x, z): object 45 stands at x+5, z+1, and from the
                // 1601st onward positions repeat.
                var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x + i % 40, 0, z + i / 40 % 40), hash);
                // The builder is recorded by player id, the same one PlayerId gives that player's
                // name.
                if (builder != null) zdo.Set(ZDOVars.s_creator, PlayerId(builder));
            }
        }

        /// <summary>The local player kills a creature of that kind: one already standing, or a new one.</summary>
        public void Kill(string prefabName)
        {
            // Prefers a creature of that prefab already standing, matched in any case and never a
            // player; otherwise one appears 5 units along X from the local player, using the
            // prefab's own spelling of the name, and an unknown name makes Spawn throw.
            var target = ZNetScene.instance.Instances().FirstOrDefault(g => g.name.Equals(prefabName, StringComparison.OrdinalIgnoreCase) && g.GetComponent<Character>() != null && !(g.GetComponent<Character>() is Player))
                ?? Spawn(ZNetScene.instance.GetPrefab(prefabName)?.name ?? prefabName, LocalPlayer.transform.position + new Vector3(5, 0, 0));
            target.GetComponent<Character>().Damage(new HitData { m_hitType = HitData.HitType.PlayerHit, m_attacker = LocalPlayer.GetZDOID() });
        }

        /// <summary>The local player dies from a cause; a creature's prefab or a player's name says who did it.</summary>
        public void Die(HitData.HitType cause, string killer = null)
        {
            var hit = new HitData { m_hitType = cause };
            if (!string.IsNullOrEmpty(killer))
            {
                // The killer is looked up first as a player by exact name, then as a standing
                // creature of that prefab, and otherwise spawned 3 units along X.
                var by = ZNetScene.instance.Instances().FirstOrDefault(g => g.GetComponent<Player>()?.GetPlayerName() == killer)
                    ?? ZNetScene.instance.Instances().FirstOrDefault(g => g.name.Equals(killer, StringComparison.OrdinalIgnoreCase) && g.GetComponent<Character>() != null)
                    ?? Spawn(ZNetScene.instance.GetPrefab(killer)?.name ?? killer, LocalPlayer.transform.position + new Vector3(3, 0, 0));
                hit.m_attacker = by.GetComponent<ZNetView>().m_zdo.m_uid;
            }
            // Whoever died last time has stood up again by now.
            if (LocalPlayer.IsDead()) LocalPlayer.Respawn();
            // Set before the damage so Frame's five-second respawn counts from this death.
            _diedAt = Time.time;
            LocalPlayer.Damage(hit);
        }

        /// <summary>A remote player dies; their game reports it as Skald's client does.</summary>
        public void RemoteDie(string name, HitData.HitType cause, string killer = null)
        {
            var peer = Remote(name);
            if (peer == null) { Say("[host] Nobody called " + name + " is connected."); return; }
            // The key and the shown name both stay empty when there is no killer.
            string key = "";
            if (!string.IsNullOrEmpty(killer))
            {
                var prefab = ZNetScene.instance.GetPrefab(killer);
                // A connected player gives "player:NAME"; a creature gives its token, so "gd_king"
                // gives "$enemy_gdking" and, localized below, "The Elder"; any other text is used
                // as it was typed.
                key = Remote(killer) != null ? "player:" + Remote(killer).m_playerName : prefab?.GetComponent<Character>()?.m_name ?? killer;
                killer = Remote(killer)?.m_playerName ?? Localization.instance.Localize(key);
            }
            var pkg = new ZPackage();
            // Sent as 3, the cause as an integer, the shown killer name, then the key.
            pkg.Write(3);
            pkg.Write((int)cause);
            pkg.Write(killer ?? "");
            pkg.Write(key);
            From(peer, "Skald_Death", pkg);
        }

        public void GlobalKey(string key) => ZoneSystem.instance.GlobalKeyAdd(key);

        /// <summary>
        /// A null name passes no event, which is how "/raid end" stops one.
        /// </summary>
        public void Raid(string name, Vector3 at) => RandEventSystem.instance.SetRandomEvent(name == null ? null : new RandomEvent { m_name = name }, at);

        public void Stat(PlayerStatType stat, float value) => Game.instance.GetPlayerProfile().SetStat(stat, value);

        /// <summary>The map shows this share of the world explored, as a disc around the middle.</summary>
        public void Explore(float percent)
        {
            var map = Minimap.instance;
            map.Init();
            // The radius grows with the square root, so the explored area follows the percentage:
            // 25 gives sqrt(0.25) × 10000 = 5000, a quarter of the area at 100.
            map.Explore(Vector3.zero, (float)Math.Sqrt(percent / 100.0) * 10000f);
        }

        public void Press(KeyCode key)
        {
            // The frame right after the press is where the key is seen; Input.EndFrame in that
            // frame then lets it go.
            Input.Press(key);
            Frame();
        }

        public void Save() => ZNet.instance.Save();

        // ---- The window, as a player sees it -------------------------------------------------

        private IEnumerable<GameObject> Shown(Transform t)
        {
            // Depth first, parent before children; an inactive object is skipped together with
            // everything under it, whatever the children's own flags.
            if (!t.gameObject.activeSelf) yield break;
            yield return t.gameObject;
            for (int i = 0; i < t.childCount; i++)
                foreach (var g in Shown(t.GetChild(i))) yield return g;
        }

        private GameObject WindowRoot()
        {
            // No canvas exists without a local player, so a dedicated server never has a window.
            if (_canvas == null) return null;
            for (int i = 0; i < _canvas.transform.childCount; i++)
            {
                var child = _canvas.transform.GetChild(i).gameObject;
                // Only an active direct child of the canvas called SkaldWindow counts, and the
                // first one found wins.
                if (child.name == "SkaldWindow" && child.activeSelf) return child;
            }
            return null;
        }

        /// <summary>The open window's words and buttons, top to bottom; empty when it is closed.</summary>
        public List<string> Window()
        {
            var lines = new List<string>();
            var root = WindowRoot();
            if (root == null) return lines;
            foreach (var go in Shown(root.transform))
            {
                if (go.GetComponent<Button>() != null)
                    lines.Add("[" + Plain(go.GetComponentInChildren<TMP_Text>()?.text ?? "") + "]");
                else if (go.name == "Fill")
                    lines.Add("(bar " + Math.Round(((RectTransform)go.transform).anchorMax.x * 100) + "%)");
                else if (go.GetComponent<TMP_Text>() is TMP_Text text && go.transform.parent?.GetComponent<Button>() == null)
                    lines.Add(Plain(text.text));
            }
            return lines;
        }

        /// <summary>Clicks the nth button (from 1) whose words are these.</summary>
        public bool Click(string label, int nth = 1)
        {
            var root = WindowRoot();
            if (root == null) return false;
            // Buttons are counted in the same top-to-bottom order Window lists them, and labels
            // match after tags are stripped and both sides trimmed, in any case.
            var button = Shown(root.transform).Select(g => g.GetComponent<Button>())
                .Where(b => b != null && string.Equals(Plain(b.GetComponentInChildren<TMP_Text>()?.text ?? "").Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase))
                .Skip(nth - 1).FirstOrDefault();
            if (button == null) return false;
            button.onClick.Invoke();
            // A frame runs after the click so its effects show before returning.
            Frame();
            return true;
        }

        /// <summary>Types into the game's text box, when something has asked for a line.</summary>
        public bool Type(string text)
        {
            // Returns false, typing nothing, when no text box is open.
            if (!TextInput.IsVisible()) return false;
            TextInput.instance.Submit(text);
            Frame();
            return true;
        }

        // ---- The end -------------------------------------------------------------------------

        public void Dispose()
        {
            if (_plugin != null)
            {
                // OnDestroy runs first, while the plugin's objects and the game's singletons still
                // exist.
                Call("OnDestroy");
                _plugin = null;
            }
            foreach (var go in _objects) UnityEngine.Object.Destroy(go);
            ZNet.Shutdown();
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
            ZNetScene.instance = null;
            ZoneSystem.instance = null;
            EnvMan.instance = null;
            WorldGenerator.instance = null;
            RandEventSystem.instance = null;
            Game.instance = null;
            Player.m_localPlayer = null;
            InventoryGui.instance = null;
            MessageHud.instance = null;
            global::Chat.instance = null;
            Menu.instance = null;
            Minimap.instance = null;
            GameCamera.instance = null;
            PlayerController.instance = null;
            TextInput.instance = null;
            // Unhooking the static events keeps a later session from receiving this one's
            // callbacks.
            ManualLogSource.Written -= OnLog;
            global::Chat.LineAdded -= OnChat;
            MessageHud.Shown -= OnBanner;
        }
    }
}
