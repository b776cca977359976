/*
 * Tests multiplayer sessions: a second instance joining a running host process, level-up and
 * portal jumps, and leaving with the run stats posted. Record uses reflection to reach
 * CandyCaveNet's private listener table. For one channel it wraps the game's handler so that each
 * incoming message is appended to a list and then passed on unchanged. It reads the handler the
 * game already registered, so it only works after the cave has started and subscribed to that
 * channel. The returned list is live and grows as later frames run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

// The session of two instances, level up and portal, leaving.
public class SessionTests
{
    static Dictionary<object, SubscriptionListener> Listeners()
    {
        // If the private field were renamed, GetField would return null and the GetValue call
        // would throw.
        FieldInfo field = typeof(CandyCaveNet).GetField("subscriptionListeners", BindingFlags.NonPublic | BindingFlags.Instance);
        return (Dictionary<object, SubscriptionListener>)field.GetValue(CandyCaveNet.instance);
    }

    // Records what arrives on a channel the game already listens to, then lets the game handle it.
    static List<Dictionary<string, object>> Record(string channel)
    {
        List<Dictionary<string, object>> got = new List<Dictionary<string, object>>();
        Dictionary<object, SubscriptionListener> listeners = Listeners();
        // The indexer throws KeyNotFoundException if the game has not yet subscribed to this
        // channel.
        SubscriptionListener game = listeners[channel];
        // The wrapper keeps the game's own handler as its last step, so recording does not change
        // how the game reacts to the message.
        listeners[channel] = m => { got.Add(m); game(m); };
        return got;
    }

    [Fact]
    public void LaterInstanceJoinsTheFirstKeepsItsActorsAndTakesOverWhenItQuits()
    {
        using (HostProcess host = new HostProcess(Game.NewDataDir()))
        {
            // Waits up to 30 seconds for the host to print its authority; the host log is the
            // failure message, so a timeout shows what the host did.
            Assert.True(SpinWait.SpinUntil(() => host.Printed("Highest local authority:"), 30000), host.Log);
            // The seed may be negative, hence the optional minus sign; the id pattern has none.
            int hostSeed = int.Parse(Regex.Match(host.Log, @"My seed:(-?\d+)").Groups[1].Value);
            int hostId = int.Parse(Regex.Match(host.Log, @"Highest local authority:(\d+)").Groups[1].Value);

            // This instance's own checkpoint is level 3, but it joins the host's level.
            string dir = Game.NewDataDir();
            CandyCave.persistentDataPath = dir;
            Identity identity = new Identity();
            identity.checkpoint = 3;
            identity.Save();
            Game.StartCave(dir, true);
            List<Dictionary<string, object>> worlds = Record("world");
            Garden garden = Garden.instance;
            World world = garden.GetWorld();
            // Although the saved checkpoint is 3, the joined garden takes the host's seed and sits
            // at level 1.
            Assert.Equal(hostSeed, garden.seed);
            Assert.Equal(1, world.level);
            Assert.False(garden.isAuthority);
            Assert.False(garden.isLocalAuthority);
            // Polls for up to 5 seconds until the host's player is known here and at least one
            // world message has been recorded.
            Assert.True(Game.Until(() => CandyCave.HasPlayer(hostId) && worlds.Count > 0, 5, true), host.Log);

            // The host's world updates build its actors here and keep the same ones.
            Assert.NotEmpty(world.GetActors());
            // Both key lists are sorted before the comparison, so the order of actors in the
            // message and in the world does not matter.
            Assert.Equal(((Dictionary<string, object>)worlds.Last()["actors"]).Keys.OrderBy(k => k), world.GetActors().Keys.OrderBy(k => k));
            string key = world.GetActors().Keys.First();
            MonoBehaviour actor = world.GetActor<MonoBehaviour>(key);
            // The count is saved so that the next assertion proves a fresh world message arrived
            // during the extra second.
            int seen = worlds.Count;
            Game.Run(1, true);
            Assert.True(worlds.Count > seen);
            Assert.Equal(((Dictionary<string, object>)worlds.Last()["actors"]).Keys.OrderBy(k => k), world.GetActors().Keys.OrderBy(k => k));
            // Assert.Same checks reference identity: the later update reused the existing actor
            // object rather than rebuilding it.
            Assert.Same(actor, world.GetActor<MonoBehaviour>(key));
            Assert.True(CandyCave.HasPlayer(hostId));

            // The host quits: it leaves the player list and this instance takes over.
            host.Send("quit");
            Assert.True(host.Exited(10000), host.Log);
            // After the host exits, this instance must within 6 seconds drop the host's player and
            // hold both authority flags; only its own player should remain.
            Assert.True(Game.Until(() => !CandyCave.HasPlayer(hostId) && garden.isAuthority && garden.isLocalAuthority, 6, true), host.Log);
            Assert.Single(CandyCave.instance.players);
        }
    }

    [Fact]
    public void LevelUpGeneratesTheNextLevelAndPortalGoesToTheHighestHeldLevel()
    {
        Game.StartCave();
        Garden garden = Garden.instance;
        World world = garden.GetWorld();
        // Recorded before LevelUp so that the level-up message sent by this instance is captured.
        List<Dictionary<string, object>> levelups = Record("levelup");
        List<string> old = world.GetActors().Keys.ToList();
        // The first child of the garden is kept as the current level's ground, so its destruction
        // can be checked after the level-up.
        Transform ground = garden.transform.GetChild(0);

        garden.LevelUp();
        Game.Run(0.1f);
        // The recorded message carries the level being left (1), not the new level.
        Assert.Equal(1, (int)levelups.Single()["level"]);
        // Compared with == rather than Assert.Null, because Unity's overloaded equality reports a
        // destroyed object as null.
        Assert.True(ground == null);
        Assert.Equal(2, world.level);
        Assert.Equal(2, CandyCave.GetCheckpoint());
        Assert.True(garden.isLocalAuthority);
        Assert.NotEmpty(world.GetActors());
        // No actor id from level 1 survives, so the level-2 actors were all generated anew.
        Assert.Empty(world.GetActors().Keys.Intersect(old));

        // No peer holds a higher level: no portal.
        Assert.False(garden.CanPortal());
        garden.PortalUp();
        Assert.Equal(2, world.level);

        // Peers hold levels 3 and 5: the portal goes to 5.
        foreach (int level in new int[] { 3, 5 })
        {
            // Fakes presence messages from two peers, ids 1003 and 1005, that share this garden's
            // authority and seed but hold levels 3 and 5.
            CandyCaveNet.instance.QueueCall("presence", new Dictionary<string, object> {
                { "id", 1000 + level }, { "authority", garden.authority }, { "localAuthority", 1000 + level },
                { "seed", garden.seed }, { "level", level }, { "x", 0f }, { "y", 0f }, { "z", 0f } });
        }
        Game.Run(0.1f);
        Assert.True(garden.CanPortal());
        garden.PortalUp();
        Assert.Equal(5, world.level);
        Assert.Equal(5, CandyCave.GetCheckpoint());
    }

    [Fact]
    public void LeavingPostsTheRunStatsAndDisconnects()
    {
        Game.StartCave();
        // Records on the disconnect channel, so the message sent by LeaveGame is captured.
        List<Dictionary<string, object>> sent = Record("disconnect");
        CandyCave.EarnCandy(3);

        // Game.Output returns the log written while the delegate ran; the analytics lines are
        // asserted on that text.
        string log = Game.Output(delegate {
            Garden.instance.LeaveGame();
            Game.Run(0.1f);
        });
        Assert.Contains("analytics: CandyEarnedInRun 3", log);
        Assert.Contains("analytics: LevelReachedInRun 1", log);
        Assert.Contains("analytics: RunLengthInSeconds", log);
        Assert.Contains("analytics: PeakPlayersInRun 1", log);
        // The disconnect message must carry authority 0.
        Assert.Equal(0, (int)sent.Single()["authority"]);
        Assert.False(CandyCave.connected);
    }
}
