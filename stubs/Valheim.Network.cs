// Stand-in for the game's (Valheim's) networking: ZDOs with an owner, network views, routed calls
// between peers and the byte package they travel in. Every peer runs in this one process: a routed
// call is queued and delivered on a later frame, with the sender's peer id, while the receiving peer
// is the local one. Not the game's server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs every peer in one process: ZNetView keeps handlers by name, and InvokeRPC queues a call on
/// ZRoutedRpc. ZRoutedRpc.Deliver runs before each frame, finds the view through ZNetScene and sets
/// m_id and Player.m_localPlayer to the target peer and its character. It then calls the handler,
/// writes any exception to standard error and restores both values. ZNetScene.CreateObject passes a
/// saved ZDO to the new view's Awake through a static field that is cleared after Instantiate.
/// ZPackage reads and writes with BinaryReader and BinaryWriter over a single MemoryStream.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId;

    private readonly long m_owner;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>(StringComparer.Ordinal);

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID(owner, ++s_nextId);
    }

    public ZDOID m_uid;

    public long GetOwner() => m_owner;

    public bool GetInt(string name, out int value) => m_ints.TryGetValue(name, out value);

    public void Set(string name, int value) => m_ints[name] = value;

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>(StringComparer.Ordinal);

    private void Awake()
    {
        m_zdo = ZNetScene.TakePendingZDO() ?? new ZDO(ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0L);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && ZRoutedRpc.instance != null && m_zdo.GetOwner() == ZRoutedRpc.instance.m_id;

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name] = f;

    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) => m_functions[name] = f;

    public void Register<T1, T2, T3, T4, T5, T6>(string name, Action<long, T1, T2, T3, T4, T5, T6> f) => m_functions[name] = f;

    public void Unregister(string name) => m_functions.Remove(name);

    /// <summary>Sends the call to the ZDO's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance?.Send(targetPeerID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method, out Delegate function))
        {
            function.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = string.Empty;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>The peer that this process acts for now; the host switches it, and a delivery sets it to the receiver.</summary>
    public long m_id;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Queue<(long Sender, long Target, ZDOID View, string Method, object[] Parameters)> m_queue =
        new Queue<(long, long, ZDOID, string, object[])>();

    public ZRoutedRpc()
    {
        instance = this;
        EngineLoop.BeforeFrame += Deliver;
    }

    /// <summary>Calls queued and not yet delivered.</summary>
    public int PendingCount => m_queue.Count;

    private ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);

    internal void Send(long target, ZDOID view, string method, object[] parameters) =>
        m_queue.Enqueue((m_id, target, view, method, parameters));

    /// <summary>Delivers the calls queued before this frame; calls they send wait for the next one.</summary>
    private void Deliver()
    {
        if (instance != this) return;
        for (int count = m_queue.Count; count > 0; count--)
        {
            var call = m_queue.Dequeue();
            ZNetView view = ZNetScene.instance?.FindView(call.View);
            if (view == null) continue;
            long previousPeer = m_id;
            Player previousPlayer = Player.m_localPlayer;
            m_id = call.Target;
            ZNetPeer peer = GetPeer(call.Target);
            GameObject character = peer != null ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
            if (character != null) Player.m_localPlayer = character.GetComponent<Player>();
            try
            {
                view.HandleRPC(call.Sender, call.Method, call.Parameters);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("RPC " + call.Method + " failed: " + error.GetBaseException());
            }
            finally
            {
                m_id = previousPeer;
                Player.m_localPlayer = previousPlayer;
            }
        }
    }
}

public class ZNetScene
{
    public static ZNetScene instance;

    private static ZDO s_pendingZDO;
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    public ZNetScene()
    {
        instance = this;
    }

    public GameObject FindInstance(ZDOID id) => FindView(id)?.gameObject;

    internal ZNetView FindView(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view != null ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);

    internal static ZDO TakePendingZDO()
    {
        ZDO zdo = s_pendingZDO;
        s_pendingZDO = null;
        return zdo;
    }

    /// <summary>Creates a networked object: a new one owned by the local peer, or one loaded from its saved ZDO.</summary>
    public GameObject CreateObject(GameObject prefab, Vector3 position, ZDO saved = null)
    {
        s_pendingZDO = saved;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }
        finally
        {
            s_pendingZDO = null;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public float ReadSingle() => m_reader.ReadSingle();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
