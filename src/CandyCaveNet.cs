/*
 * Runs one persistent LAN messaging hub that sends and receives dictionaries tagged by channel,
 * keeping at most one listener per channel. Publish stamps each message with game ID, version,
 * channel, network ID and a running message ID. On LAN it packs the message with MsgPack and hands
 * it to the Multicaster, and it always queues a local delivery that LateUpdate runs. Incoming
 * packets reach ListenForMessagesCallback, which keeps game messages for subscribed channels,
 * drops self-echoes and repeats, and passes the rest to matchmaker or peer handling. Awake must
 * run first, since it builds the Multicaster, the listener table and the queues, then starts
 * listening and the two-second connection check.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using MsgPack;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.IO;

/// <summary>
/// Receives the full message dictionary, including the routing keys that Publish adds.
/// </summary>
public delegate void SubscriptionListener(Dictionary<string, object> message);
public class CandyCaveNet : MonoBehaviour
{

    /// <summary>
    /// Set by the first Awake; any later copy destroys its own GameObject, so static callers such
    /// as GetNetworkID rely on this.
    /// </summary>
    public static CandyCaveNet instance;

    /// <summary>
    /// Stays -1 until ResetNetworkID runs in Awake; it is stamped as "id" on every published
    /// message.
    /// </summary>
    public int networkID = -1;
    /// <summary>
    /// Sent as "g" (or "mp"/"mm" in matchmaking packets) and compared on receipt, so packets from
    /// other games are ignored.
    /// </summary>
    private string GameID = "cc";
    private int version = CandyCave.version;

    /// <summary>
    /// Persisted to disk on pause and quit, so numbering continues across launches instead of
    /// restarting at 1.
    /// </summary>
    private int messageID = 0;

    private bool hasHomeAddress = false;
    private string ipAddress = String.Empty;


    /// <summary>
    /// A Dictionary, so Subscribe on an already-subscribed channel throws instead of adding a
    /// second listener.
    /// </summary>
    private Dictionary<object, SubscriptionListener> subscriptionListeners;
    /// <summary>
    /// Filled by Publish through QueueCall and drained once per frame in LateUpdate.
    /// </summary>
    private List<Call> CallsToMake;

    private int MAX_INT = int.MaxValue;

    /// <summary>
    /// Gates network sending in Publish; refreshed by CheckConnectionType every two seconds.
    /// </summary>
    private bool LAN = false;

    private string MESSAGE_ID_CACHE_PATH;

    /// <summary>
    /// Holds combined (sender, message ID) keys; it works as a ring buffer once
    /// RECENT_MESSAGE_BUFFER_SIZE entries exist.
    /// </summary>
    private List<long> recentMessages;
    private int recentMessagesCount = 0;
    private int RECENT_MESSAGE_BUFFER_SIZE = 5000;
    /// <summary>
    /// Next slot to overwrite after the buffer is full.
    /// </summary>
    private int curMessage;
    /// <summary>
    /// Remembered so reconnects in OnResume and SetLocalIP resume listening only if it was active.
    /// </summary>
    private bool shouldListen = false;
    private bool networkDidGoDown = false;

    private Multicaster multicaster;

    [NonSerialized]
    public Clock clock;

    /// <summary>
    /// Pairs a listener with its message so the call can run later in LateUpdate.
    /// </summary>
    private class Call
    {
        public SubscriptionListener cb;
        public Dictionary<string, object> msg;

        public Call(SubscriptionListener cb, Dictionary<string, object> msg)
        {
            this.cb = cb;
            this.msg = msg;
        }

        public void make()
        {
            cb(msg);
        }
    }

    /// <summary>
    /// Seconds elapsed since a fixed UTC reference point.
    /// </summary>
    public static double GetTime()
    {
        return (DateTime.UtcNow - new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    /// <summary>
    /// Same reference point in milliseconds; Clock uses it for its round-trip timestamps.
    /// </summary>
    public static double GetMicroTime()
    {
        return (DateTime.UtcNow - new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    public string GetIPAddress()
    {
        return ipAddress;
    }

    public static int GetNetworkID()
    {
        return instance.networkID;
    }

    int GetMessageID()
    {
        // The modulo wraps the counter, e.g. 2147483646 + 1 = 2147483647, % 2147483647 = 0, so IDs
        // run up to int.MaxValue - 1 and then restart at 0.
        messageID = (messageID + 1) % MAX_INT;
        return messageID;
    }

    public bool IsNewMessage(int id, int mid)
    {
        // Sender ID in the low 32 bits, message ID in the high 32, e.g. id 5 and mid 3 give 3·2^32
        // + 5 = 12884901893.
        long tid = id + (((long)mid) << 32);
        // Linear scan of up to 5000 entries on every received message.
        if (recentMessages.Contains(tid))
        {
            return false;
        }
        else
        {
            // Fills to 5000 entries, then overwrites the oldest slot, so repeats are caught only
            // among the last 5000 distinct messages.
            if (recentMessagesCount < RECENT_MESSAGE_BUFFER_SIZE)
            {
                recentMessages.Add(tid);
                recentMessagesCount++;
            }
            else
            {
                recentMessages[curMessage] = tid;
                curMessage = (curMessage + 1) % RECENT_MESSAGE_BUFFER_SIZE;
            }
            return true;
        }

    }
    /// <summary>
    /// Throws if the channel already has a listener; Unsubscribe first to replace it.
    /// </summary>
    public void Subscribe(object channel, SubscriptionListener listener)
    {
        subscriptionListeners.Add(channel, listener);
    }

    public void Unsubscribe(object channel)
    {
        if (subscriptionListeners.ContainsKey(channel))
        {
            subscriptionListeners.Remove(channel);
        }
    }

    public void StartListeningForMessages()
    {
        shouldListen = true;
        // The Multicaster gets two callbacks: one for raw packets and one for the matchmaker
        // session response.
        multicaster.Listen(new MessageListener(ListenForMessagesCallback), OnMatchMakerSessionResponse);
    }

    public void StopListeningForMessages()
    {
        shouldListen = false;
        multicaster.StopListening();
    }

    public void RemovePeer(int id)
    {
        multicaster.RemovePeer(id);
    }

    public void LeaveGroup()
    {
        multicaster.LeaveMatchMakerGroup();
    }

    public void JoinGroup(string groupID, System.Action<Map> callback)
    {
        // Without a session the request is silently ignored and the callback is never invoked.
        if (multicaster.hasSession)
        {
            multicaster.JoinMatchMakerGroup(groupID, callback);
        }
    }

    //////
    //MonoBehaviour Methods
    /////

    void Awake()
    {
        if (instance == null)
        {
            instance = this;

            MESSAGE_ID_CACHE_PATH = CandyCave.persistentDataPath + "/messageID.txt";
            // ResetNetworkID parses this address, so it must be set first.
            this.ipAddress = Network.player.ipAddress;
            ResetNetworkID();
            multicaster = gameObject.AddComponent<Multicaster>();
            multicaster.Init(this);
            multicaster.Connect();

            subscriptionListeners = new Dictionary<object, SubscriptionListener>();
            // The coroutine's first step runs right away, so CheckConnectionType already runs
            // here.
            StartCoroutine(MonitorConnectionType());

            CallsToMake = new List<Call>();
            recentMessages = new List<long>();
            curMessage = 0;

            string textString = CandyCaveFile.LoadText(MESSAGE_ID_CACHE_PATH);
            // A missing file parses "0"; unparsable text also leaves messageID at 0 because
            // TryParse fails.
            Int32.TryParse((textString != null) ? textString : "0", out messageID);


            StartListeningForMessages();

            // Keeps the hub, its Multicaster and its listeners across scene loads.
            DontDestroyOnLoad(gameObject);
        }
        else Destroy(gameObject);
    }

    private void OnMatchMakerSessionResponse(Map message)
    {
        CandyCave.Log("OnMatchMakerSessionResponse");
        if (multicaster.hasSession)
        {
            // Once a session exists, joins a group with a null group ID, and the reply comes back
            // to OnMatchMakerJoinGroupResponse.
            multicaster.JoinMatchMakerGroup(null, OnMatchMakerJoinGroupResponse);
        }
    }

    private void OnMatchMakerJoinGroupResponse(Map message)
    {
        // When not in the local group, listeners on "disconnect" get an authority of 0 and the
        // peer list is rebuilt from the response below.
        if (!multicaster.inLocalGroup)
        {
            Publish("disconnect", new Map { { "authority", 0 } });
            multicaster.ResetPeerList();
        }
        // "g" holds peer maps with address "g", port "p", "lp" and session "id"; the casts throw
        // if the shapes differ.
        List<object> groupMembers = (List<object>)message["g"];
        foreach (object obj in groupMembers)
        {
            Dictionary<string, object> peer = (Dictionary<string, object>)obj;
            string address = (string)peer["g"];
            int port = (int)peer["p"];
            int lport = (int)peer["lp"];
            int id = (int)peer["id"];
            CandyCave.Log("Group Peer: " + address + ":" + port + "," + lport + "," + id);
            // Skips itself and already known peers, so each new peer gets one handshake per
            // response.
            if (id != multicaster.sessionID && !multicaster.HasPeer(id))
            {
                // Handshake packet; the receiver handles it in the else branch of
                // ListenForMessagesCallback and adds the sender as a remote peer.
                Dictionary<string, object> packet = new Map();
                packet["mp"] = GameID;
                packet["!"] = version;
                packet["id"] = multicaster.sessionID;
                packet["remote"] = true;
                //define the endpoint you are sending to
                IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(address), port);
                multicaster.PublishTo(EncodeUncompressedMessage(packet), ipep);
            }

        }
    }

    void OnLevelWasLoaded(int level)
    {
        //We have just loaded a new scene
        if (instance != null && instance == this)
        {
            // Listeners are dropped on every scene load, so components must subscribe again (Clock
            // offers SubscribeToClockEvents); queued calls are kept.
            subscriptionListeners.Clear();
        }
    }

    public void OnQuit()
    {
        CandyCave.Log("Quitting");

        // Saves the counter so the next launch continues the same ID sequence.
        CandyCaveFile.Save(MESSAGE_ID_CACHE_PATH, messageID + string.Empty);

        multicaster.Disconnect();
    }

    public void OnPause()
    {
        // Matches OnQuit; OnResume reconnects.
        CandyCaveFile.Save(MESSAGE_ID_CACHE_PATH, messageID + string.Empty);
        multicaster.Disconnect();
    }

    public void OnResume()
    {
        // Refresh the LAN flag first; this can also reconnect through SetLocalIP.
        CheckConnectionType();
        if (LAN)
        {
            multicaster.Connect();
            if (shouldListen)
            {
                StartListeningForMessages();
            }
        }
        else
        {
            CandyCave.RemoveAllOtherPlayers();
        }
    }

    public void CheckConnectionType()
    {

        // Anything other than carrier data, including NotReachable, counts as LAN.
        LAN = Application.internetReachability != NetworkReachability.ReachableViaCarrierDataNetwork;

        if (LAN)
        {
            SetLocalIP(Network.player.ipAddress);
        }
    }

    private void ResetNetworkID()
    {
        // Throws if ipAddress cannot be parsed as an IP address.
        byte[] addrBytes = System.Net.IPAddress.Parse(ipAddress).GetAddressBytes();
        // Layout: bits 0–7 last IP byte, 8–15 third IP byte, 16–23 last GUID byte, 24–31
        // second-to-last GUID byte.
        networkID = addrBytes[3]; // lower 8 bits of their ip address.
        networkID += addrBytes[2] << 8; // go back one more byte in their ip address
        if (CandyCave.instance != null && CandyCave.instance.identity != null)
        {
            Byte[] guidBytes = CandyCave.instance.identity.GetGUIDBytes();
            networkID += guidBytes[guidBytes.Length - 1] << 16; //[0,255] shifted left 16 bits  
            networkID += guidBytes[guidBytes.Length - 2] << 24; //[0,255] shifted left 24 bits
        }
        else
        {
            CandyCave.Log("CandyCave instance or identity was null in ResetNetworkID");
        }
        // Clears bit 31 so the ID is non-negative, e.g. 0xABCD0114 becomes 0x2BCD0114.
        networkID = networkID & int.MaxValue; //set last bit of network ID to zero, to avoid overflow issue
    }

    private void SetLocalIP(string newAddress)
    {
        // Acts only on an address change, or on any valid address after an outage.
        if (!ipAddress.Equals(newAddress) || networkDidGoDown)
        {
            CandyCave.Log("Local IP Address changed, assuming wifi network changed: " + newAddress);
            CandyCave.RemoveAllOtherPlayers();
            multicaster.Disconnect();

            // An unusable address keeps the old ipAddress and marks the outage, so the next valid
            // check reconnects.
            if (!newAddress.Equals("0.0.0.0") && !newAddress.Equals("127.0.0.1"))
            {
                ipAddress = newAddress;
                multicaster.Connect();
                if (shouldListen)
                {
                    StartListeningForMessages();
                    CandyCave.Log("Did start relistening.");
                }
                else
                {
                    CandyCave.Log("Whoops! not relistening to messages!");
                }
                networkDidGoDown = false;
            }
            else
            {
                networkDidGoDown = true;
            }
        }
    }

    public IEnumerator MonitorConnectionType()
    {
        // Runs for the lifetime of the object and polls every two seconds.
        while (true)
        {
            CheckConnectionType();
            yield return new WaitForSeconds(2);
        }
    }

    public void Publish(object channel, Dictionary<string, object> message, bool broadcast = false)
    {
        int mid = GetMessageID();

        // Writes the routing keys into the caller's own dictionary, overwriting any keys with
        // those names.
        message["g"] = GameID;
        message["!"] = version;
        message["c"] = channel;
        message["id"] = networkID;
        message["mid"] = mid;

        if (LAN)
        {
            byte[] data = EncodeMessage(message);
            multicaster.Publish(data, broadcast);
        }

        // Queued even when sent, so the sender's own listener on this channel also gets it in
        // LateUpdate; incoming copies of it are dropped by the networkID check.
        QueueCall(channel, message);
    }

    public void QueueCall(object channel, Dictionary<string, object> message)
    {
        // No listener means no local delivery.
        if (subscriptionListeners.ContainsKey(channel))
        {
            SubscriptionListener listener = subscriptionListeners[channel];
            CallsToMake.Add(new Call(listener, message));
        }
    }

    public byte[] Compress(byte[] message)
    {
        MemoryStream ms = null;

        GZipOutputStream outZStream = null;

        byte[] outBuf;

        try
        {
            ms = new MemoryStream();

            //Write the magic number so we can discern it from 
            //uncompresses messages
            short magicNumber = 9001;

            //Write the original length so we can preserialize the
            //decompressed stream
            int originalLength = message.Length;

            // Output layout: a two-byte 9001 marker, the four-byte original length, then the gzip
            // stream.
            using (BinaryWriter writer = new BinaryWriter(ms, Encoding.ASCII))
            {
                writer.Write(magicNumber);
                writer.Write(originalLength);
                //Serialize and compress the object into the memory stream
                outZStream = new GZipOutputStream(ms);
                outZStream.Write(message, 0, message.Length);
                // Closing finishes the gzip trailer before the bytes are read;
                // MemoryStream.ToArray still works after the stream is closed.
                outZStream.Close();

                //Return the byte array of the zipped memory stream
                outBuf = ms.ToArray();

                ms.Close();
                writer.Close();
            }

        }
        finally
        {
            if (outZStream != null)
                outZStream.Dispose();

            if (ms != null)
                ms.Dispose();
        }
        return outBuf;
    }

    public byte[] Decompress(byte[] message)
    {
        //Decompress the specified message and return the original, uncompressed
        //byte array.  NOTE:  Compressed data must first be decompressed
        //before it is passed to the decoder.

        byte[] returnMessage;

        MemoryStream ms = null;
        GZipInputStream inZStream = null;

        try
        {

            ms = new MemoryStream(message);

            using (BinaryReader reader = new BinaryReader(ms, Encoding.ASCII))
            {
                // Fewer than two bytes throws EndOfStreamException; any other first value returns
                // the input unchanged.
                short magicNumber = reader.ReadInt16();
                if (magicNumber != 9001)
                {
                    //There is no magic number, so the message is not
                    //compressed
                    return message;
                }

                int originalLength = reader.ReadInt32();

                inZStream = new GZipInputStream(ms);

                // Allocated from the stored length, so the header must match the compressed
                // payload.
                returnMessage = new byte[originalLength];

                inZStream.Read(returnMessage, 0, returnMessage.Length);

                inZStream.Close();

                ms.Close();
                reader.Close();
            }

        }
        finally
        {
            if (inZStream != null)
                inZStream.Dispose();

            if (ms != null)
                ms.Dispose();
        }
        return returnMessage;
    }

    public byte[] EncodeMessage(IDictionary<string, object> message)
    {
        //Dictionary keys and values will be converted to UTF8 - need to make sure
        // any strings are UTF8 compatible
        BoxingPacker packer = new BoxingPacker();
        return packer.Pack(message);
    }

    public IDictionary<string, object> DecodeMessage(byte[] message)
    {
        //This assumes that the message has already been decompressed
        BoxingPacker packer = new BoxingPacker();
        try
        {
            // A failed unpack or a result that is not a dictionary is logged and becomes an empty
            // dictionary, which fails every key check in the receive path.
            return (IDictionary<string, object>)packer.Unpack(message);
        }
        catch (Exception ex)
        {
            CandyCave.Log(ex.ToString());
            return new Dictionary<string, object>();
        }

    }

    public byte[] EncodeUncompressedMessage(IDictionary<string, object> message)
    {
        BoxingPacker packer = new BoxingPacker();
        return packer.Pack(message);
    }

    void ListenForMessagesCallback(byte[] pdata, IPEndPoint remoteEndPoint)
    {
        //Decode the message into a hash

        var message = (Dictionary<string, object>)DecodeMessage(pdata);
        //Make sure that we can identify the required fileds needed to determine:
        //  (a) This is a candy cave message
        //  (b) It is sent within the same version of candy cave
        if (message.ContainsKey("g") &&
        message.ContainsKey("c") &&
        message.ContainsKey("!"))
        {

            // Only matching game and version on a subscribed channel pass; the "id" and "mid"
            // casts then assume int values.
            if (message["g"].Equals(GameID) &&
            (int)message["!"] == version &&
            subscriptionListeners.ContainsKey(message["c"]))
            {
                //We are sometimes sending messages to 0.0.0.0 and receiving a message back from ourselves, ignore these.
                
                int peerID = (int)message["id"];
                // Drops our own echoes and repeated (sender, message ID) pairs; a new sender is
                // recorded as a peer before its listener runs.
                if (peerID != networkID && IsNewMessage(peerID, (int)message["mid"]))
                {
                    multicaster.AddPeer(remoteEndPoint, peerID);
                    //invoke the subscription callback method that will
                    //respond to the message respectively
                    subscriptionListeners[message["c"]](message);
                }
            }
        }
        else
        {
            // Non-game packets are logged as raw ASCII.
            CandyCave.Log(Encoding.ASCII.GetString(pdata));
            if (message.ContainsKey("mm") && message["mm"].Equals(GameID) && message.ContainsKey("c"))
            {
                // Matchmaker replies are marked by the game ID under "mm" and must carry "c".
                multicaster.OnMatchMakerResponse(message);
            }
            if (message.ContainsKey("mp") && message["mp"].Equals(GameID) && (int)message["!"] == version)
            {
                // Handshake from OnMatchMakerJoinGroupResponse; "remote" tells the Multicaster the
                // peer came through the matchmaker.
                multicaster.AddPeer(remoteEndPoint, (int)message["id"], (bool)message["remote"]);
            }
        }
    }

    void LateUpdate()
    {
        if (CallsToMake.Count > 0)
        {
            //Copy out of the CallsToMake list to avoid a situation
            //where the calls made by the listeners would modify
            //the CallsToMake list while you are iterating it.
            List<Call> calls = new List<Call>(CallsToMake);
            // Calls queued by listeners during this loop run on the next frame.
            CallsToMake.Clear();
            foreach (Call call in calls)
            {
                call.make();
                //Subscriptions are not currently removed after
                //they are handled, but we could remove them 
                //here if we wanted to only respond once.
            }
        }
    }
}
