/*
 * Stand-in for the game's networking: ZNet as a server or a client in one process (world load and
 * save kept in memory, peers, the peer-info exchange and its "Error" call), ZNetPeer, ZRpc (a pair
 * of ends whose Invoke delivers to the other end's handler, with ZNet.instance set to the receiving
 * side), ZNetView (Awake takes m_initZDO or makes a new ZDO) and ZNetScene (the prefab catalogue,
 * objects for ZDOs that have none, ownership of unowned ZDOs on the server).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What the world file holds; kept in memory per world UID.</summary>
public sealed class World
{
    internal static readonly Dictionary<long, World> Saved = new Dictionary<long, World>();
    internal readonly List<ZDO> m_zdos = new List<ZDO>();
    internal readonly List<(string Name, Vector3 Position, bool Placed)> m_locations = new List<(string, Vector3, bool)>();
    internal readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
}

public sealed class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion }
    public static ZNet instance;
    public static World World;
    public static bool m_loadError;
    public static ConnectionStatus m_externalError;
    public bool m_isServer = true;
    public long m_worldUid;
    public ConnectionStatus m_connectionStatus;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { if (instance == null) instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_isServer) World = null;
    }

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public static void SetExternalError(ConnectionStatus error) => m_externalError = error;

    /// <summary>Brings back the ZDOs, location instances and generated zones the world held when last saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        if (!World.Saved.TryGetValue(m_worldUid, out World world)) world = new World();
        foreach (ZDO zdo in world.m_zdos)
        {
            zdo.m_owner = 0L;
            ZDOMan.instance.m_objects[zdo.m_uid] = zdo;
        }
        ZoneSystem.instance.Load(world);
        World = world;
    }

    public void SaveWorld()
    {
        World world = new World();
        world.m_zdos.AddRange(ZDOMan.instance.All());
        world.m_locations.AddRange(ZoneSystem.instance.m_locationInstances.Values.Select(i => (i.m_location.m_prefabName, i.m_position, i.m_placed)));
        world.m_generatedZones.UnionWith(ZoneSystem.instance.GeneratedZones);
        World.Saved[m_worldUid] = world;
    }

    /// <summary>Stand-in only: opens a connection from this client to a server and sends this side's peer info.</summary>
    public ZNetPeer Connect(ZNet server)
    {
        ZRpc mine = new ZRpc(this), theirs = new ZRpc(server);
        mine.Join(theirs);
        server.AddPeer(theirs);
        ZNetPeer peer = AddPeer(mine);
        m_connectionStatus = ConnectionStatus.Connecting;
        SendPeerInfo(mine);
        return peer;
    }

    /// <summary>Stand-in only: a new connection arrived on this end.</summary>
    public ZNetPeer AddPeer(ZRpc rpc)
    {
        ZNetPeer peer = new ZNetPeer(rpc);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", (rpc, error) => m_connectionStatus = (ConnectionStatus)error);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPeerInfo(ZRpc rpc) => rpc.Invoke("PeerInfo", new ZPackage());

    /// <summary>Accepts the peer; the server answers with its own peer info.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage info)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_ready = true;
        if (m_isServer) SendPeerInfo(rpc);
        else m_connectionStatus = ConnectionStatus.Connected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    internal bool m_ready;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
    public bool IsReady() => m_ready;
}

public sealed class ZRpc
{
    private readonly ZNet m_owner;
    private ZRpc m_other;
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();
    /// <summary>Stand-in only: the calls this end has handled, in order.</summary>
    public readonly List<string> m_received = new List<string>();

    /// <summary>An end of a connection; owner is the ZNet that handles what arrives here, if any.</summary>
    public ZRpc(ZNet owner) { m_owner = owner; }

    public void Join(ZRpc other) { m_other = other; other.m_other = this; }
    public void Register<T>(string name, Action<ZRpc, T> handler) => m_handlers[name] = handler;

    /// <summary>Delivers to the other end's handler, if it registered one; packages arrive as copies read from the start.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        // In this stub the handler runs at once, inside this call, and any exception it throws
        // reaches the caller. In the game, calls travel over a socket and the other side handles
        // them later.
        ZRpc target = m_other;
        if (target == null || !target.m_handlers.TryGetValue(method, out Delegate handler)) return;
        target.m_received.Add(method);
        object[] arguments = new object[] { target }.Concat(parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p)).ToArray();
        ZNet previous = ZNet.instance;
        if (target.m_owner != null) ZNet.instance = target.m_owner;
        try { handler.DynamicInvoke(arguments); }
        catch (TargetInvocationException exception) { throw exception.InnerException; }
        finally { ZNet.instance = previous; }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public bool m_syncInitialScale;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetType(m_type);
            m_zdo.SetDistant(m_distant);
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo.m_uid, out ZNetView view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();
    private GameObject m_holder;

    internal static string PrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");

    private void Awake()
    {
        instance = this;
        m_holder = new GameObject("_Prefabs");
        m_holder.SetActive(false);
        m_holder.transform.SetParent(transform, false);
        // In this stub the catalogue is this fixed set of prefabs built in code. The game fills
        // its catalogue from its own assets.
        foreach (string piece in new[] { "wood_wall", "stone_floor" }) Add(Networked(piece, typeof(Piece), typeof(WearNTear)));
        Add(Networked("piece_chest_wood", typeof(Piece), typeof(WearNTear), typeof(Container)));
        Add(Networked("itemstand", typeof(Piece), typeof(WearNTear), typeof(ItemStand)));
        GameObject armorStand = Networked("ArmorStand", typeof(Piece), typeof(WearNTear), typeof(ArmorStand));
        armorStand.GetComponent<ArmorStand>().m_slots.AddRange(new[] { new ArmorStand.ArmorStandSlot(), new ArmorStand.ArmorStandSlot() });
        Add(armorStand);
        Add(Networked("smelter", typeof(Piece), typeof(WearNTear), typeof(Smelter)));
        Add(Networked("piece_cookingstation", typeof(Piece), typeof(WearNTear), typeof(CookingStation)));
        Add(Networked("fermenter", typeof(Piece), typeof(WearNTear), typeof(Fermenter)));
        Add(Networked("Bush", typeof(Destructible)));
        Add(Networked("Wood", typeof(ItemDrop)));
        Add(Networked("_LocationProxy"));
        Add(Networked("_TerrainCompiler", typeof(TerrainComp)));
        Add(Networked("raise_ground", typeof(TerrainOp)));
        Add(Networked("terrain_level", typeof(TerrainModifier)));
        Add(Prefab("stone_pillar", typeof(Piece), typeof(WearNTear)));
        GameObject nested = Prefab("lamp_nested");
        Prefab("lamp_light", typeof(ZNetView)).transform.SetParent(nested.transform, false);
        Add(nested);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private GameObject Prefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(m_holder.transform, false);
        foreach (Type component in components) prefab.AddComponent(component);
        return prefab;
    }

    private GameObject Networked(string name, params Type[] components)
    {
        GameObject prefab = Prefab(name, new[] { typeof(ZNetView) }.Concat(components).ToArray());
        prefab.GetComponent<ZNetView>().m_persistent = true;
        return prefab;
    }

    private void Add(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    internal IEnumerable<GameObject> Prefabs => m_namedPrefabs.Values;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;

    /// <summary>Creates the object of a ZDO that has none, its view taking that ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>Destroys the object and, when this peer owns it, its ZDO.</summary>
    public void Destroy(GameObject gameObject)
    {
        ZNetView view = gameObject.GetComponent<ZNetView>();
        if (view != null && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(gameObject);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        // In this stub each update makes an object for every ZDO that lacks one, with no distance
        // check. The game creates objects only for ZDOs in the zones near the local player.
        foreach (ZDO zdo in ZDOMan.instance.All())
        {
            if (!zdo.HasOwner() && ZNet.instance != null && ZNet.instance.IsServer()) zdo.SetOwner(ZDOMan.GetSessionID());
            if (!m_instances.ContainsKey(zdo.m_uid)) CreateObject(zdo);
        }
    }
}
