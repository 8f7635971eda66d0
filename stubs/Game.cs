// Stand-in for the game that hosts the plugin: a plain network and HUD with only the members the
// plugin, the start and the tests call. There is no real network: calls that leave this machine are
// written to the console, and the host hands arriving ones in.
using System;
using System.Collections.Generic;
using UnityEngine;

// One connection to another machine.
public class ZRpc
{
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
}

public class ZNet
{
    public static ZNet instance;
    private readonly bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool server)
    {
        m_isServer = server;
        instance = this;
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    // A player connects on rpc; the peer has no id or name until its info arrives.
    public void Connect(ZRpc rpc) => m_peers.Add(new ZNetPeer { m_rpc = rpc });

    // A connecting player's info arrived over rpc: the peer on that connection gets its id and name.
    public void RPC_PeerInfo(ZRpc rpc, long uid, string playerName)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = uid;
        peer.m_playerName = playerName;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly long m_id = Random.Shared.NextInt64(1, long.MaxValue); // this machine's peer id
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    // The server's peer id: its own on the server; a client here is connected to no server.
    public long GetServerPeerID() => m_server ? m_id : 0L;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    // Target 0 means everybody.
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        if (target != m_id) Console.WriteLine($"RPC {method} to {(target == 0L ? "everybody" : target.ToString())}: {string.Join(", ", args)}");
        if (target == 0L || target == m_id) ReceiveRoutedRPC(m_id, method, args);
    }

    // A routed call arriving from peer sender runs this machine's handler.
    public void ReceiveRoutedRPC(long sender, string method, params object[] args)
    {
        if (m_functions.TryGetValue(method, out Action<long, object[]> handler)) handler(sender, args);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }

    public static MessageHud instance;
    private const float DisplaySeconds = 4f; // how long the HUD keeps a message up on its own
    private float m_msgQueueTimer;
    private string m_centerText;

    public MessageHud()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount, object icon, bool option1, bool option2)
    {
        m_centerText = text;
        m_msgQueueTimer = DisplaySeconds;
        Console.WriteLine("HUD centre shows: " + text);
    }

    private void Update() => UpdateMessage(Time.deltaTime);

    private void UpdateMessage(float dt)
    {
        if (m_centerText == null) return;
        m_msgQueueTimer -= dt;
        if (m_msgQueueTimer > 0f) return;
        Console.WriteLine("HUD centre cleared: " + m_centerText);
        m_centerText = null;
    }
}
