// Plain stand-in for the game's networking and object store: the session (ZNet) with its peers
// and world clock, routed RPCs, the package format, networked objects (ZDO) and the scene's
// prefabs and instances. One process holds one side of a session; a remote peer is an object here
// whose messages the host hands in and reads out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource { Local }
}

public static class Utils
{
    /// <summary>Where worlds, adminlist.txt and the rest of the game's save data live; set by the host.</summary>
    public static string SaveDataPath = "";

    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A connection's socket, which knows the platform ID the player connected with.</summary>
public sealed class ZSocket : ISocket
{
    private readonly string _hostName;
    public ZSocket(string hostName) { _hostName = hostName; }
    public string GetHostName() => _hostName;
}

public sealed class ZRpc { }

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;
    public ISocket m_socket;
    public ZRpc m_rpc = new ZRpc();
    public bool m_ready = true;

    /// <summary>Routed messages this process sent to the peer: method, sender and parameters.</summary>
    public readonly List<(string Method, long Sender, ZPackage Parameters)> m_inbox = new List<(string, long, ZPackage)>();

    public bool IsReady() => m_ready;
}

public class ZNet
{
    public static ZNet instance;
    public static event Action WorldSaveFinished;

    private static long _uid;
    private readonly bool _server;
    private readonly bool _dedicated;
    private readonly string _world;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private double _time;
    // Read by name by the plugin, as the platform a bare ID is taken to belong to.
    private Splatform.Platform m_steamPlatform = new Splatform.Platform("Steam");

    private ZNet(bool server, bool dedicated, string world, double startTime)
    {
        _server = server;
        _dedicated = dedicated;
        _world = world;
        _time = startTime;
    }

    /// <summary>Starts a session; its uid is this process's for as long as it runs.</summary>
    public static ZNet Start(bool server, bool dedicated, string world, long uid, double startTime)
    {
        _uid = uid;
        instance = new ZNet(server, dedicated, world, startTime);
        return instance;
    }

    public static void Shutdown() => instance = null;

    public static long GetUID() => _uid;

    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public string GetWorldName() => _world;
    public double GetTimeSeconds() => _time;
    public void SetTimeSeconds(double time) => _time = time;

    public void AddPeer(ZNetPeer peer) => _peers.Add(peer);
    public void RemovePeer(ZNetPeer peer) => _peers.Remove(peer);
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(_peers);
    public List<ZNetPeer> GetConnectedPeers() => _peers.Where(p => p.IsReady()).ToList();
    public int GetPeerConnections() => GetConnectedPeers().Count;
    public ZNetPeer GetPeer(long uid) => _peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>On a client, the one peer it is connected to is the server.</summary>
    public ZNetPeer GetServerPeer() => _server ? null : _peers.FirstOrDefault();

    /// <summary>adminlist.txt in the save folder, read afresh each time, as the game does on a change.</summary>
    public List<string> GetAdminList()
    {
        string path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "adminlist.txt");
        return File.Exists(path) ? File.ReadAllLines(path).Where(l => !l.StartsWith("//")).ToList() : new List<string>();
    }

    /// <summary>An ID matches a line that holds its canonical platform form exactly.</summary>
    public bool IsAdmin(string hostName)
    {
        if (!Splatform.PlatformUserID.TryParse(hostName, out var id)) id = new Splatform.PlatformUserID(m_steamPlatform, hostName);
        return GetAdminList().Any(l => l.Trim() == id.ToString());
    }

    /// <summary>The world is written; anything listening hears that it has been.</summary>
    public void Save() => WorldSaveFinished?.Invoke();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The game's binary message: values written one after another and read back in order.</summary>
public class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(double data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); _writer.Write(data.Length); _writer.Write(data); }

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(_reader.ReadBytes(_reader.ReadInt32()));

    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
    public byte[] GetArray() => _stream.ToArray();
}

/// <summary>
/// Messages by name between the processes of a session. A message for this process goes to its
/// handler with the sender's uid; one for a remote peer waits in that peer's inbox; one from a
/// remote peer comes in through RPC_RoutedRPC as msgid, sender, target, ZDOID, method, parameters.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly Dictionary<int, (string Name, Action<long, ZPackage> Handler)> _functions =
        new Dictionary<int, (string, Action<long, ZPackage>)>();
    private long _nextMsgId = 1;

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        _functions[name.GetStableHashCode()] = (name, (sender, pkg) => f(sender, (T)pkg));
    }

    /// <summary>To the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        var net = ZNet.instance;
        InvokeRoutedRPC(net.IsServer() ? ZNet.GetUID() : net.GetServerPeer()?.m_uid ?? -1, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var body = Pack(parameters);
        if (targetPeerID == ZNet.GetUID())
        {
            Handle(ZNet.GetUID(), methodName.GetStableHashCode(), body);
            return;
        }
        ZNet.instance?.GetPeer(targetPeerID)?.m_inbox.Add((methodName, ZNet.GetUID(), body));
    }

    /// <summary>A message arriving from a peer's connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        pkg.ReadZDOID();
        int method = pkg.ReadInt();
        ZPackage parameters = pkg.ReadPackage();
        if (target == ZNet.GetUID() || target == Everybody) Handle(sender, method, parameters);
    }

    /// <summary>What a peer's game puts on the wire for a routed message.</summary>
    public ZPackage Wire(long sender, long target, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(_nextMsgId++);
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(ZDOID.None);
        pkg.Write(methodName.GetStableHashCode());
        pkg.Write(Pack(parameters));
        pkg.SetPos(0);
        return pkg;
    }

    private void Handle(long sender, int method, ZPackage parameters)
    {
        if (_functions.TryGetValue(method, out var f))
        {
            parameters.SetPos(0);
            f.Handler(sender, parameters);
        }
    }

    private static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var p in parameters)
        {
            switch (p)
            {
                case ZPackage inner: pkg.Write(inner); break;
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case float f: pkg.Write(f); break;
                case double d: pkg.Write(d); break;
                case bool b: pkg.Write(b); break;
                case string s: pkg.Write(s); break;
                default: throw new ArgumentException("Can't send a " + p?.GetType().Name);
            }
        }
        // A lone package parameter is what the handler reads, so it is handed over as itself.
        return parameters.Length == 1 && parameters[0] is ZPackage only ? new ZPackage(only.GetArray()) : new ZPackage(pkg.GetArray());
    }
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private int _prefab;
    private Vector3 _position;

    public ZDO(ZDOID uid, int prefab, Vector3 position)
    {
        m_uid = uid;
        _prefab = prefab;
        _position = position;
    }

    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos) => _position = pos;
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, long value) => _longs[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    // Read by name by the plugin's census.
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), _nextId++), prefabHash, position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    public int NrOfObjects() => m_objectsByID.Count;
}

/// <summary>A networked object's view: this process owns the instances it spawned.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner = true;

    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

/// <summary>The game's prefabs by name, and the instances spawned from them by their object id.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, GameObject> _instances = new Dictionary<ZDOID, GameObject>();

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id) => _instances.TryGetValue(id, out var go) && go != null ? go : null;

    /// <summary>Registers an object standing in the world under its networked object.</summary>
    public void AddInstance(ZDO zdo, GameObject go) => _instances[zdo.m_uid] = go;
    public void RemoveInstance(ZDOID id) => _instances.Remove(id);
    public IEnumerable<GameObject> Instances() => _instances.Values.Where(g => g != null);
}
