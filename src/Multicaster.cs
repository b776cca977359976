/*
 * A UDP transport for local and matchmaker play. Init reads an optional matchmaker "host:port"
 * from the environment. Connect opens two sockets once: a listener on the multicast group port and
 * a sender on an OS-chosen local port. Async loops on the thread pool queue every datagram from
 * both sockets under a lock. Update drains that queue on the main thread and hands each datagram
 * to the listener. Publish sends to the multicast group and to every known peer. Matchmaker
 * requests are MsgPack maps tagged "mm":"cc", and replies come back through OnMatchMakerResponse.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MsgPack;

public class Multicaster : MonoBehaviour
{
    private static readonly IPEndPoint GROUP = new IPEndPoint(IPAddress.Parse("239.255.42.99"), 45454);

    public bool hasSession = false;
    public int sessionID;
    public bool inLocalGroup = true;

    private CandyCaveNet net;
    private IPAddress localAddress;
    private IPEndPoint matchMaker;
    private UdpClient listenClient;
    private UdpClient sendClient;
    private bool inMulticastGroup = false;

    private Queue<UdpReceiveResult> received = new Queue<UdpReceiveResult>();
    private MessageListener listener;
    private Action<Map> onSessionResponse;
    private Action<Map> onGroupResponse;
    private Action<Map> onLocalGroupResponse;

    /// <summary>
    /// Peers by network ID. remotePeers marks the IDs learned through a named group, which
    /// LeaveMatchMakerGroup drops while keeping the others.
    /// </summary>
    private Dictionary<int, IPEndPoint> peers = new Dictionary<int, IPEndPoint>();
    private HashSet<int> remotePeers = new HashSet<int>();

    public void Init(CandyCaveNet net)
    {
        this.net = net;
        // The split is at the last colon; a host that is not an IP literal resolves to its first
        // IPv4 address. When the variable is unset, matchMaker stays null and every matchmaker
        // request is skipped.
        string setting = Environment.GetEnvironmentVariable("CANDYCAVE_MATCHMAKER");
        if (!String.IsNullOrEmpty(setting))
        {
            int colon = setting.LastIndexOf(':');
            string host = setting.Substring(0, colon);
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                address = Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            matchMaker = new IPEndPoint(address, int.Parse(setting.Substring(colon + 1)));
        }
    }

    public void Connect()
    {
        // Sockets are created only once; later calls just ask for a session again if none is held.
        if (sendClient == null)
        {
            localAddress = IPAddress.Parse(net.GetIPAddress());

            listenClient = new UdpClient(AddressFamily.InterNetwork);
            listenClient.ExclusiveAddressUse = false;
            // Address reuse lets several game processes on one host bind the same group port.
            listenClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listenClient.Client.Bind(new IPEndPoint(IPAddress.Any, GROUP.Port));
            inMulticastGroup = false;
            if (inLocalGroup)
            {
                JoinMulticastGroup();
            }

            // Port 0 lets the OS pick the port. JoinMatchMakerGroup reports that port to the
            // matchmaker.
            sendClient = new UdpClient(new IPEndPoint(localAddress, 0));
            sendClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
            // A TTL of 1 keeps multicast on the local subnet. Loopback lets other instances on
            // this host receive it too.
            sendClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
            sendClient.MulticastLoopback = true;

            // Both tasks are discarded on purpose; each ends once its client is closed or no
            // longer held in a field.
            _ = ReceiveLoop(listenClient);
            _ = ReceiveLoop(sendClient);
        }
        if (!hasSession)
        {
            SendToMatchMaker(new Map { { "mm", "cc" }, { "c", "session" } });
        }
    }

    public void Disconnect()
    {
        if (sendClient == null)
        {
            return;
        }
        // The leave message goes out before the sockets close, since sending needs sendClient.
        if (hasSession)
        {
            SendToMatchMaker(new Map { { "mm", "cc" }, { "c", "leave" }, { "id", sessionID } });
        }
        hasSession = false;
        // The fields are cleared before closing so both receive loops fail their check and stop.
        // Datagrams still queued are then thrown away.
        UdpClient l = listenClient, s = sendClient;
        listenClient = null;
        sendClient = null;
        l.Close();
        s.Close();
        lock (received)
        {
            received.Clear();
        }
    }

    void OnDestroy()
    {
        Disconnect();
    }

    private async Task ReceiveLoop(UdpClient client)
    {
        while (client == listenClient || client == sendClient)
        {
            try
            {
                // ConfigureAwait(false) resumes on a pool thread, which is why the queue is only
                // touched under the lock.
                UdpReceiveResult result = await client.ReceiveAsync().ConfigureAwait(false);
                lock (received)
                {
                    received.Enqueue(result);
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                //closed, or an error reported for an earlier send: the check above decides
            }
        }
    }

    public void Listen(MessageListener listener, Action<Map> onSessionResponse)
    {
        this.listener = listener;
        this.onSessionResponse = onSessionResponse;
    }

    public void StopListening()
    {
        listener = null;
    }

    void Update()
    {
        List<UdpReceiveResult> datagrams;
        lock (received)
        {
            // Copied and cleared under the lock so the listener runs outside it, on the main
            // thread.
            datagrams = new List<UdpReceiveResult>(received);
            received.Clear();
        }
        foreach (UdpReceiveResult datagram in datagrams)
        {
            // If a callback clears the listener mid-batch, the rest of the batch is lost; it was
            // already taken from the queue.
            if (listener == null)
            {
                return;
            }
            listener(datagram.Buffer, datagram.RemoteEndPoint);
        }
    }

    public void Publish(byte[] data, bool broadcast)
    {
        if (broadcast && inLocalGroup)
        {
            PublishTo(data, GROUP);
        }
        // The set removes repeated endpoints, so a peer stored under two IDs gets one copy;
        // IPEndPoint compares by address and port.
        foreach (IPEndPoint ep in new HashSet<IPEndPoint>(peers.Values))
        {
            PublishTo(data, ep);
        }
    }

    public void PublishTo(byte[] data, IPEndPoint ep)
    {
        if (sendClient == null)
        {
            return;
        }
        try
        {
            // A failed send is logged, not thrown, so one bad peer does not stop Publish from
            // reaching the rest.
            sendClient.Send(data, data.Length, ep);
        }
        catch (SocketException e)
        {
            CandyCave.Log("Send to " + ep + " failed: " + e.Message);
        }
    }

    public void AddPeer(IPEndPoint ep, int id, bool remote = false)
    {
        peers[id] = ep;
        if (remote)
        {
            remotePeers.Add(id);
        }
    }

    public bool HasPeer(int id)
    {
        return peers.ContainsKey(id);
    }

    public void RemovePeer(int id)
    {
        peers.Remove(id);
        remotePeers.Remove(id);
    }

    public void ResetPeerList()
    {
        peers.Clear();
        remotePeers.Clear();
    }

    public void OnMatchMakerResponse(Dictionary<string, object> message)
    {
        // Only "session" and "group" replies are handled; any other "c" is ignored. The casts to
        // Map rely on the packer unpacking maps as Map.
        string c = (string)message["c"];
        if (c == "session")
        {
            hasSession = true;
            sessionID = (int)message["id"];
            if (onSessionResponse != null)
            {
                onSessionResponse((Map)message);
            }
        }
        else if (c == "group" && onGroupResponse != null)
        {
            onGroupResponse((Map)message);
        }
    }

    public void JoinMatchMakerGroup(string groupID, Action<Map> callback)
    {
        // A null group ID means the local multicast group. Any other ID leaves the multicast group
        // so local broadcasts stop arriving.
        inLocalGroup = groupID == null;
        if (inLocalGroup)
        {
            onLocalGroupResponse = callback;
            JoinMulticastGroup();
        }
        else if (inMulticastGroup)
        {
            listenClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(GROUP.Address, localAddress));
            inMulticastGroup = false;
        }
        //the local join's callback (the session's) greets the members of a named group too
        onGroupResponse = inLocalGroup ? callback : onLocalGroupResponse + callback;
        // Needs Connect first. The sender's port goes out as both "p" and "lp", and replies to it
        // come in through the sender's receive loop.
        int port = ((IPEndPoint)sendClient.Client.LocalEndPoint).Port;
        SendToMatchMaker(new Map { { "mm", "cc" }, { "c", "join" }, { "id", sessionID }, { "group", groupID }, { "p", port }, { "lp", port } });
    }

    public void LeaveMatchMakerGroup()
    {
        if (hasSession)
        {
            SendToMatchMaker(new Map { { "mm", "cc" }, { "c", "leave" }, { "id", sessionID } });
        }
        // Only peers from the named group are removed; local peers stay.
        foreach (int id in remotePeers)
        {
            peers.Remove(id);
        }
        remotePeers.Clear();
        inLocalGroup = true;
        JoinMulticastGroup();
    }

    private void JoinMulticastGroup()
    {
        // Guarded so the group is never joined twice and nothing happens before Connect.
        if (listenClient != null && !inMulticastGroup)
        {
            listenClient.JoinMulticastGroup(GROUP.Address, localAddress);
            inMulticastGroup = true;
        }
    }

    private void SendToMatchMaker(Map message)
    {
        if (matchMaker != null)
        {
            PublishTo(new BoxingPacker().Pack(message), matchMaker);
        }
    }
}
