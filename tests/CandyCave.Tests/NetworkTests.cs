using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MsgPack;
using UnityEngine;
using Xunit;

// Networking, each test run with a second instance (HostProcess) on this machine.
public class NetworkTests
{
    static CandyCaveNet Net { get { return CandyCaveNet.instance; } }
    static Multicaster Caster { get { return Net.GetComponent<Multicaster>(); } }

    // The other instance's network ID, once its presence has come.
    static int Peer()
    {
        // Yields 0 while no other player is known, which is why callers treat 0 as "not yet".
        return CandyCave.instance.players.Keys.FirstOrDefault(id => id != Net.networkID);
    }

    // A message from a stand-in peer, id 7, with the given fields.
    static void Send(string game, int version, int mid, string channel = "probe", Map fields = null)
    {
        // The caller's map is filled in place rather than copied.
        Map message = fields ?? new Map();
        message["g"] = game;
        message["!"] = version;
        message["c"] = channel;
        message["id"] = 7;
        message["mid"] = mid;
        // Encoded and handed straight to the multicaster, so the id and mid set here arrive as if
        // from another instance.
        Caster.Publish(Net.EncodeMessage(message), true);
    }

    [Fact]
    public void MessagesReachThePeerOnceAndTheSenderInLateUpdate()
    {
        // Kept for the restart at the end, which must read the saved message id from the same
        // directory.
        string dir = Game.NewDataDir();
        using (HostProcess host = new HostProcess(Game.NewDataDir()))
        {
            Game.StartCave(dir, true);
            // The host's presence comes through the group and, once it knows us, directly too: each message id once.
            List<int> mids = new List<int>();
            // Replaces the game's presence handler with this counter for the rest of the test.
            Net.Unsubscribe("presence");
            Net.Subscribe("presence", m => { if ((int)m["id"] != Net.networkID) mids.Add((int)m["mid"]); });
            // Four or more lets both the group path and the direct path deliver before duplicates
            // are checked.
            Assert.True(Game.Until(() => mids.Count >= 4, 4, true));
            // A mid seen twice would mean one message arrived by both paths.
            Assert.Equal(mids.Count, mids.Distinct().Count());
            // The group's datagrams go one hop, so the LAN's other machines get them too.
            UdpClient sender = (UdpClient)typeof(Multicaster).GetField("sendClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Caster);
            Assert.Equal(1, (int)sender.Client.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive));

            // Our own message reaches our subscriber in LateUpdate, once; another game's or version's is ignored.
            List<int> got = new List<int>();
            Net.Subscribe("probe", m => got.Add((int)m["mid"]));
            Map mine = new Map();
            // Publish fills in mine["mid"], which the comparison below relies on.
            Net.Publish("probe", mine, true);
            // Delivery to our own subscriber is deferred, so nothing has arrived at the moment of
            // publishing.
            Assert.Empty(got);
            // Only mid 3 matches both game and version; mids 1 and 2 must never reach the
            // subscriber.
            Send("xx", CandyCave.version, 1);
            Send("cc", CandyCave.version + 1, 2);
            Send("cc", CandyCave.version, 3);
            Assert.True(Game.Until(() => got.Contains(3), 2, true));
            // The extra 0.2 s lets any late or duplicate delivery show up before the exact
            // comparison.
            Game.Run(0.2f, true);
            Assert.Equal(new[] { (int)mine["mid"], 3 }.OrderBy(i => i), got.OrderBy(i => i));

            // Without a matchmaker there is no session, and JoinGroup keeps the LAN.
            Net.JoinGroup("g1", null);
            Assert.False(Caster.hasSession);
            Assert.True(Caster.inLocalGroup);

            // The message id is saved on quit and goes on from there after a restart.
            Application.Quit();
            Game.Start(1, dir);
            Map next = new Map();
            Net.Publish("probe", next);
            // Strictly greater: a restart must not reuse an id already sent.
            Assert.True((int)next["mid"] > (int)mine["mid"]);
        }
    }

    [Fact]
    public void ClocksMeasureEachOtherAndGoOnAfterALevelLoad()
    {
        using (HostProcess host = new HostProcess(Game.NewDataDir()))
        {
            Game.StartCave(null, true);
            Clock clock = Net.clock;
            int peer = 0;
            // peer is assigned inside the condition, and a delay above 0 means at least one
            // measurement came back.
            Assert.True(Game.Until(() => (peer = Peer()) != 0 && clock.GetDelayForPeer(peer) > 0, 6, true));
            Assert.InRange(clock.GetDelayForPeer(peer), 0, 500);
            Assert.InRange(clock.GetAdjustedTimeForPeer(peer) - CandyCaveNet.GetMicroTime() / 1000, -0.5, 0.5);
            // The highest ID counts this instance too, hence the Max of both IDs.
            Assert.Equal(Math.Max(peer, Net.networkID), clock.GetHighestPeerID());

            // A peer whose clock runs 5 s ahead is seen 5 s ahead from its first answer on.
            double t = CandyCaveNet.GetMicroTime();
            Send("cc", CandyCave.version, 1, "clock", new Map { { "t", t } });
            // "o" is t + 5000, and the check below expects about 5, so the offset shows up divided
            // by 1000.
            Send("cc", CandyCave.version, 2, "ACKclock", new Map { { "@", Net.networkID }, { "t", t }, { "o", t + 5000 } });
            Game.Run(0.5f, true);
            Assert.InRange(clock.GetAdjustedTimeForPeer(7) - CandyCaveNet.GetMicroTime() / 1000, 4.9, 5.1);

            // A level load drops every subscription; the clock subscribes again and goes on measuring.
            Application.LoadLevel(1);
            // One frame lets the level load take effect before the next measurement is awaited.
            Engine.Step(1 / 60f);
            double ping = clock.GetDelayForPeer(peer);
            Assert.True(Game.Until(() => clock.GetDelayForPeer(peer) != ping, 5, true));
        }
    }

    // Steps in real time until the stand-in group member gets a datagram that passes the check.
    static Map Await(UdpClient member, Func<Map, bool> check, ref IPEndPoint from)
    {
        Map found = null;
        IPEndPoint ep = null;
        // Up to 3 s of stepping; each step drains every queued datagram, and ones failing the
        // check are discarded.
        Game.Until(delegate {
            while (found == null && member.Available > 0)
            {
                Map m = new BoxingPacker().Unpack(member.Receive(ref ep)) as Map;
                // The loop stops at the first match, so datagrams behind it stay queued for the
                // next Await.
                found = check(m) ? m : null;
            }
            return found != null;
        }, 3, true);
        // The sender of the last datagram read; the result is null if nothing matched in time.
        from = ep;
        return found;
    }

    [Fact]
    public void MatchmakerGroupsGreetTheirMembersAndLeaveTheLan()
    {
        int port;
        // Binding to port 0 finds a free port; the socket is closed at once so the matchmaker can
        // bind it.
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
        IPEndPoint matchmaker = new IPEndPoint(IPAddress.Loopback, port);
        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Matchmaker.dll") + " " + port);
        info.RedirectStandardOutput = true;
        string setting = "127.0.0.1:" + port;
        using (Process mm = Process.Start(info))
        using (UdpClient member = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            try
            {
                // The first line of output is waited for as the sign the matchmaker is listening;
                // its text is ignored.
                mm.StandardOutput.ReadLine();
                // Set for this process and passed to the host too; cleared in finally so later
                // tests start without it.
                Environment.SetEnvironmentVariable("CANDYCAVE_MATCHMAKER", setting);
                using (HostProcess host = new HostProcess(Game.NewDataDir(), new Dictionary<string, string> { { "CANDYCAVE_MATCHMAKER", setting } }))
                {
                    Game.StartCave(null, true);
                    Multicaster caster = Caster;
                    // The session answer joins the local group, whose members greet each other and become remote peers.
                    Assert.True(Game.Until(() => caster.hasSession && caster.HasPeer(3 - caster.sessionID) && host.Printed("remote"), 5, true));

                    // A named group (a stand-in member waits in it): we say "disconnect", reset the peers and greet it.
                    int disconnects = 0;
                    Map answer = null;
                    IPEndPoint from = null;
                    // Replaces the game's disconnect handler with a counter.
                    Net.Unsubscribe("disconnect");
                    Net.Subscribe("disconnect", m => disconnects++);
                    BoxingPacker packer = new BoxingPacker();
                    byte[] join = packer.Pack(new Map { { "mm", "cc" }, { "c", "join" }, { "id", 99 }, { "group", "g1" } });
                    member.Send(join, join.Length, matchmaker);
                    Game.Run(0.1f, true);
                    Net.JoinGroup("g1", m => answer = m);
                    // Our greeting is the datagram carrying "mp"; its "id" is our session id.
                    Map hello = Await(member, m => m.ContainsKey("mp"), ref from);
                    Assert.Equal(caster.sessionID, hello["id"]);
                    Assert.NotNull(answer);
                    Assert.Equal(1, disconnects);
                    Assert.False(caster.inLocalGroup);
                    Assert.False(caster.HasPeer(3 - caster.sessionID));

                    // Greeted back, the member is a peer and our messages reach it directly.
                    byte[] back = packer.Pack(new Map { { "mp", "cc" }, { "!", CandyCave.version }, { "id", 99 }, { "remote", true } });
                    // Sent back to the endpoint our greeting came from.
                    member.Send(back, back.Length, from);
                    Assert.NotNull(Await(member, m => "presence".Equals(m.GetValueOrDefault("c")), ref from));
                    Assert.True(caster.HasPeer(99));

                    // LeaveGroup drops the group's peers, leaves the group and returns to the LAN.
                    Net.LeaveGroup();
                    Assert.False(caster.HasPeer(99));
                    Assert.True(caster.inLocalGroup);
                    // A second join makes the matchmaker answer with its "group" list.
                    member.Send(join, join.Length, matchmaker);
                    Map list = Await(member, m => "group".Equals(m.GetValueOrDefault("c")), ref from);
                    Assert.Single((List<object>)list["g"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("CANDYCAVE_MATCHMAKER", null);
                // Runs even when an assertion fails, so the matchmaker process does not outlive
                // the test.
                mm.Kill();
            }
        }
    }

    [Fact]
    public void CompressRoundTripsAndPassesUncompressedThrough()
    {
        Game.StartCave();
        byte[] data = Net.EncodeMessage(new Map { { "actors", CandyCave.world.GetActors() }, { "level", 1 } });
        byte[] packed = Net.Compress(data);
        // A differing result shows compression was actually applied.
        Assert.NotEqual(data, packed);
        Assert.Equal(data, Net.Decompress(packed));
        // Same instance, not a copy: input that isn't compressed is returned as is.
        Assert.Same(data, Net.Decompress(data));
    }

    [Fact]
    public void PauseSaysDisconnectAndResumeListensAgain()
    {
        string hostDir = Game.NewDataDir();
        using (HostProcess host = new HostProcess(hostDir))
        {
            Game.StartCave(null, true);
            Clock clock = Net.clock;
            int peer = 0, said = 0;
            Net.Unsubscribe("disconnect");
            // Keeps the mid of the latest disconnect, compared below with the host's saved id.
            Net.Subscribe("disconnect", m => said = (int)m["mid"]);
            Assert.True(Game.Until(() => (peer = Peer()) != 0 && clock.GetDelayForPeer(peer) > 0, 6, true));

            // A tap that is not numbers is passed over; pausing says "disconnect", saves the message id and stops
            // listening: our clock goes unanswered.
            host.Send("tap left up");
            host.Send("pause");
            string saved = Path.Combine(hostDir, "messageID.txt");
            // Waits until the host's saved message id matches the disconnect's mid.
            Assert.True(Game.Until(() => said > 0 && said.ToString() == CandyCaveFile.LoadText(saved), 2, true));
            double ping = clock.GetDelayForPeer(peer);
            // 2.2 s with an unchanged delay means no clock answer came back.
            Game.Run(2.2f, true);
            Assert.Equal(ping, clock.GetDelayForPeer(peer));

            // Resuming connects again: the host answers our clock again.
            host.Send("resume");
            Assert.True(Game.Until(() => clock.GetDelayForPeer(peer) != ping, 5, true));
        }
    }
}
