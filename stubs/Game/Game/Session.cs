/*
 * Stand-in for the game's network session: ZNet (server or client, its peers), ZNetView (an
 * object's ZDO and per-object RPCs), ZNetScene (prefabs by name hash, the instance of each ZDO),
 * ZRpc (one end of a connection; both ends are in this process and a call arrives at once),
 * ZPackage (binary packets) and ZRoutedRpc (calls routed across peers).
 *
 * The host starts a session on an inactive object, so Awake sees the fields (ZNet, then ZNetScene):
 *     var go = new GameObject("_Network"); go.SetActive(false);
 *     var net = go.AddComponent<ZNet>();
 *     net.m_isServer = true;   // false: a client
 *     net.m_worldUid = 1234;   // GetWorldUID()
 *     net.m_sessionId = 1;     // ZNet.GetUID(), ZDO owner and ZDOID.UserID; 0 = random
 *     go.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
 *     go.SetActive(true);
 * Dedicated server: a server without a local Player (Engine.GraphicsDevice = Null); listen server:
 * a server with a local Player; client: not a server, its one peer the server, added with
 * net.Connect(serverUid, out ZRpc server). Connect(uid, out remote) adds a peer and returns the far
 * end of its link, which the host or a test holds to play that machine. Awake keeps a ZDOMan made
 * before it; destroying the ZNet clears ZDOMan.instance and ZRoutedRpc.instance. A ZNetView sets
 * up on first use of its RPCs too; its ZDO exists once it has woken (the game wakes views first).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;
    private Dictionary<string, Action<long, object[]>> m_functions;
    private int m_initFor;

    private void Awake() => Init();

    /// <summary>Makes this object's ZDO and registers it with the scene, once per live instance.</summary>
    private void Init()
    {
        if (m_initFor == GetInstanceID() || !gameObject.activeInHierarchy) return;
        m_initFor = GetInstanceID();
        m_functions = new Dictionary<string, Action<long, object[]>>();
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    /// <summary>The object's ZDO; none before the view has woken, as in the game.</summary>
    public ZDO GetZDO() => m_initFor == GetInstanceID() ? m_zdo : null;

    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => GetZDO() != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => Add(name, (sender, args) => f(sender));
    public void Register<T>(string name, Action<long, T> f) => Add(name, (sender, args) => f(sender, (T)args[0]));
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => Add(name, (sender, args) => f(sender, (T1)args[0], (T2)args[1]));

    private void Add(string name, Action<long, object[]> f)
    {
        Init();
        m_functions[name] = f;
    }

    /// <summary>Runs the handler registered under method here, with this session as sender.</summary>
    public void InvokeRPC(string method, params object[] args)
    {
        Init();
        if (m_functions.TryGetValue(method, out var f)) f(ZNet.GetUID(), args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances;

    private void Awake()
    {
        instance = this;
        m_instances = new Dictionary<ZDO, ZNetView>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddPrefab(GameObject prefab) => m_prefabs.Add(prefab);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id) => ZDOMan.instance?.GetZDO(id) is ZDO zdo ? FindInstance(zdo) : null;
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    /// <summary>Destroys the object, and its ZDO when this session owns it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public long m_worldUid;
    public long m_sessionId;
    private List<ZNetPeer> m_peers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_peers = new List<ZNetPeer>();
        if (ZDOMan.instance == null) new ZDOMan(m_sessionId != 0 ? m_sessionId : System.Random.Shared.NextInt64(1, long.MaxValue));
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(m_isServer);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
    public long GetWorldUID() => m_worldUid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];

    /// <summary>Host driver: connects a machine with session id uid; remote is its end of the link.</summary>
    public ZNetPeer Connect(long uid, out ZRpc remote)
    {
        (ZRpc local, ZRpc far) = ZRpc.CreatePair();
        remote = far;
        var peer = new ZNetPeer(local, uid);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        ZDOMan.instance.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc, long uid)
    {
        m_rpc = rpc;
        m_uid = uid;
    }
}

/// <summary>
/// One end of a connection. Invoke packs the method's hash and the parameters into a package and
/// the other end runs its handler for that method at once, passing itself as the ZRpc argument.
/// </summary>
public class ZRpc
{
    private ZRpc m_other;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public static (ZRpc, ZRpc) CreatePair()
    {
        var a = new ZRpc();
        var b = new ZRpc { m_other = a };
        a.m_other = b;
        return (a, b);
    }

    public void Register(string method, Action<ZRpc> f) => m_functions[method.GetStableHashCode()] = (rpc, package) => f(rpc);
    public void Register<T>(string method, Action<ZRpc, T> f) => m_functions[method.GetStableHashCode()] = (rpc, package) => f(rpc, (T)package.ReadObject(typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) package.WriteObject(parameter);
        m_other.Receive(new ZPackage(package.GetArray()));
    }

    private void Receive(ZPackage package)
    {
        if (m_functions.TryGetValue(package.ReadInt(), out var f)) f(this, package);
    }
}

public class ZPackage
{
    private static readonly Dictionary<Type, Func<ZPackage, object>> s_readers = new Dictionary<Type, Func<ZPackage, object>>
    {
        [typeof(ZPackage)] = p => p.ReadPackage(), [typeof(byte[])] = p => p.ReadByteArray(), [typeof(int)] = p => p.ReadInt(),
        [typeof(uint)] = p => p.ReadUInt(), [typeof(long)] = p => p.ReadLong(),
        [typeof(byte)] = p => p.ReadByte(), [typeof(bool)] = p => p.ReadBool(), [typeof(string)] = p => p.ReadString(),
        [typeof(double)] = p => p.ReadDouble(), [typeof(float)] = p => p.ReadSingle(), [typeof(Vector3)] = p => p.ReadVector3(),
        [typeof(Quaternion)] = p => p.ReadQuaternion(), [typeof(ZDOID)] = p => p.ReadZDOID(),
    };
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(ZPackage package) => Write(package.GetArray());
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(int value) => m_writer.Write(value);
    public void Write(uint value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(byte value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(double value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public byte ReadByte() => m_reader.ReadByte();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public double ReadDouble() => m_reader.ReadDouble();
    public float ReadSingle() => m_reader.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();

    /// <summary>Writes a value with the Write overload of its type (the RPC parameter types).</summary>
    internal void WriteObject(object value) => typeof(ZPackage).GetMethod(nameof(Write), new[] { value.GetType() }).Invoke(this, new[] { value });
    internal object ReadObject(Type type) => s_readers[type](this);
}

/// <summary>
/// Calls routed by target: 0 is everybody. A call is packed as sender, target, method hash and a
/// package of the parameters, and is sent to the peers as "RoutedRPC": a client sends its own calls
/// to its peer (the server), the server sends to every peer or to the target and relays what it
/// receives to the others. The local handler runs when the call is for everybody or this session.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, package) => Route(package, peer));
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name.GetStableHashCode()] =
        (sender, p) => f(sender, (T1)p.ReadObject(typeof(T1)), (T2)p.ReadObject(typeof(T2)), (T3)p.ReadObject(typeof(T3)));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object parameter in parameters) args.WriteObject(parameter);
        var package = new ZPackage();
        package.Write(ZNet.GetUID());
        package.Write(targetPeerID);
        package.Write(methodName.GetStableHashCode());
        package.Write(args);
        package.SetPos(0);
        Route(package, null);
    }

    private void Route(ZPackage package, ZNetPeer from)
    {
        long sender = package.ReadLong(), target = package.ReadLong(), self = ZNet.GetUID();
        int method = package.ReadInt();
        ZPackage args = package.ReadPackage();
        if ((from == null || m_server) && target != self)
            foreach (ZNetPeer peer in m_peers.ToArray())
                if (peer != from && (!m_server || target == 0 || target == peer.m_uid)) peer.m_rpc.Invoke("RoutedRPC", package);
        if ((target == 0 || target == self) && m_functions.TryGetValue(method, out var f)) f(sender, args);
    }
}
