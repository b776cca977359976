/*
 * Tests a level's actors on the local authority: the enemy state machine, drops and chests, candy
 * collection, gates, buttons and switches, and Garden's handlers for the combat and object
 * channels. Actors<T> scans every actor id and keeps those that GetActor<T> resolves to type T.
 * Spawn finds its new enemy by exact position, so each test spawns at distinct points. Health
 * reads the "h" entry of an enemy's encoding. Wire passes the actor table through the network
 * encoder and decoder, as a peer would receive it. Send stamps the current level on a message,
 * publishes it and runs 0.05 seconds so the handler has acted before the assertions.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Msg = System.Collections.Generic.Dictionary<string, object>;

// The level's actors (enemies, candy, gates) and Garden's handlers, on the local authority.
public class WorldTests
{
    static List<T> Actors<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (string id in CandyCave.world.GetActors().Keys)
        {
            // Actors for which GetActor<T> gives null are skipped.
            T actor = CandyCave.world.GetActor<T>(id);
            if (actor != null) found.Add(actor);
        }
        return found;
    }

    static Enemy Spawn(string name, float x, float z)
    {
        CandyCave.world.SpawnEnemy(new Vector3(x, 0, z), name, null, true, 0);
        // Find returns the first enemy at exactly this point, or null if none is there.
        return Actors<Enemy>().Find(e => e.GetPosition() == new Vector3(x, 0, z));
    }

    static float Health(Enemy e)
    {
        // The cast throws if the encoding stores health as any type other than a boxed float.
        return (float)e.Encode()["h"];
    }

    // The world's actors as a peer receives them, through the network's encoding.
    static Msg Wire()
    {
        CandyCaveNet net = CandyCaveNet.instance;
        // Only the dictionary types survive the encode and decode, which UpdateActors must accept.
        return (Msg)net.DecodeMessage(net.EncodeMessage(new Msg { { "actors", CandyCave.world.GetActors() } }));
    }

    static void Send(string channel, Msg message)
    {
        // Overwrites any level already in the message with the world's current level.
        message["level"] = CandyCave.world.level;
        CandyCaveNet.instance.Publish(channel, message);
        Game.Run(0.05f);
    }

    [Fact]
    public void EnemyWandersChasesAttacksRecoversAndDiesDropping()
    {
        Game.StartCave();
        Player player = CandyCave.mainPlayer;
        // Far from players, an enemy of the level idles and wanders off.
        Enemy wanderer = Actors<Enemy>().Find(e => e.EnemyID == "GummyBear");
        Vector3 home = wanderer.GetPosition();
        Assert.True(Game.Until(() => Vector3.Distance(wanderer.GetPosition(), home) > 1, 10));

        // One in the player's stench is startled, chases, attacks, recovers and attacks again.
        Enemy bear = Spawn("GummyBear", 0, -3);
        HashSet<Enemy.State> seen = new HashSet<Enemy.State>();
        // Each poll adds the bear's current state to the set, so the set holds every state passed
        // through on the way to s.
        System.Func<Enemy.State, bool> reaches = s => Game.Until(() => { seen.Add(bear.state); return bear.state == s; }, 10);
        Assert.True(reaches(Enemy.State.recover));
        // With the seen set as the superset, this checks that all four listed states occurred
        // before recover.
        Assert.Subset(seen, new HashSet<Enemy.State> { Enemy.State.idle, Enemy.State.startle, Enemy.State.alert, Enemy.State.attack });
        Assert.Equal(9, player.health);
        Assert.True(reaches(Enemy.State.attack));

        // Hit, stunned, then killed: it drops its candy and leaves the world.
        bear.TakeDamage(1, player);
        Assert.Equal(Enemy.State.hit, bear.state);
        // Worked example: a fresh GummyBear has 3 health, so one point of damage leaves 2.
        Assert.Equal(2, Health(bear));
        bear.Stun(1, player);
        // A 1-second stun still holds after 0.9 seconds and must end within the next 0.2 seconds.
        Game.Run(0.9f);
        Assert.Equal(Enemy.State.stun, bear.state);
        Assert.True(Game.Until(() => bear.state != Enemy.State.stun, 0.2f));
        bear.TakeDamage(5, player);
        Assert.Equal(Enemy.State.dying, bear.state);
        // The dying bear drops three candies; no other collectables are in the world at this
        // point.
        Assert.Equal(3, Actors<Collectable>().Count);
        string id = bear.GetEncodedNetworkID();
        Assert.True(Game.Until(() => CandyCave.world.GetEnemy(id) == null, 3));

        // A boss drops a chest instead, which a player opens by walking into it.
        int candies = Actors<Collectable>().Count;
        // The CandyKing drops a single chest of the Boss collection instead of loose candy;
        // walking into the chest turns it into ten candies.
        Spawn("CandyKing", 10, -10).TakeDamage(20);
        Chest chest = Actors<Chest>()[0];
        Assert.Equal((int)ItemCollections.Boss, chest.Encode()["d"]);
        Assert.Equal(candies, Actors<Collectable>().Count);
        player.JumpTo(chest.transform.position);
        Assert.True(Game.Until(() => Actors<Chest>().Count == 0, 1));
        Assert.Equal(candies + 10, Actors<Collectable>().Count);
    }

    [Fact]
    public void CupcakeBlastAndGargoyleShotHurtAndEnemyStateSyncs()
    {
        Game.StartCave();
        Player player = CandyCave.mainPlayer;
        // A dying cupcake hurts the enemies and players around it, and knocks players back.
        Enemy cupcake = Spawn("ExplosiveCupcake", 1.5f, 0);
        Enemy bear = Spawn("GummyBear", 2.5f, 0);
        cupcake.TakeDamage(5);
        Game.Run(0.3f);
        Assert.Equal(8, player.health);
        Assert.Equal(1, Health(bear));
        Assert.True(player.GetPosition().x < -0.5f);
        bear.TakeDamage(5);

        // A gargoyle shoots at a player in its stench range.
        Enemy gargoyle = Spawn("Gargoyle", 0, -4);
        gargoyle.TakeDamage(1);
        Assert.True(Game.Until(() => player.health < 8, 5));
        Assert.True(Game.Until(() => gargoyle.state == Enemy.State.recover, 5));

        // A peer missing it builds it from its encoded state.
        Msg before = gargoyle.Encode();
        Msg wire = Wire();
        CandyCave.world.DestroyActor(gargoyle);
        CandyCave.world.UpdateActors(wire);
        Enemy copy = CandyCave.world.GetEnemy(gargoyle.GetEncodedNetworkID());
        Assert.Equal("Gargoyle", copy.EnemyID);
        foreach (string key in new[] { "id", "s", "h", "x", "z", "t" })
        {
            Assert.Equal(before[key], copy.Encode()[key]);
        }
        // The target field "t" holds the network id of the player the gargoyle shot at.
        Assert.Equal(player.networkID, copy.Encode()["t"]);
    }

    [Fact]
    public void CandyLandsBeforeItIsCollectedAndTimesOut()
    {
        World world = null;
        Player player = null;
        int candy = 0;
        string log = Game.Output(delegate {
            Game.StartCave();
            world = CandyCave.world;
            player = CandyCave.mainPlayer;
            candy = CandyCave.instance.identity.candy;
            Spawn("GummyBear", 0, -6).TakeDamage(5);
            player.JumpTo(new Vector3(0, 0, -6));
            List<Collectable> drops = Actors<Collectable>();
            // After 0.7 seconds none of the drops carries an "o" entry in its encoding.
            Game.Run(0.7f);
            Assert.All(drops, c => Assert.False(c.Encode().ContainsKey("o")));
            foreach (Collectable c in drops)
            {
                // The player jumps onto the candy on every poll until Unity reports the candy
                // destroyed.
                Assert.True(Game.Until(() => { player.JumpTo(c.transform.position); return c == null; }, 3));
            }
            // Updates the expected total by the three candies in the same statement that checks
            // it.
            Assert.Equal(candy += 3, CandyCave.instance.identity.candy);
        });
        Assert.Contains("audio: collect_0", log);

        // Candy falling off the ground can't be collected; candy left lying goes after six seconds.
        world.Drop(new Vector3(40, 0, 0), ItemCollections.Common);
        Collectable fallen = Actors<Collectable>()[0];
        world.Drop(new Vector3(10, 0, -10), ItemCollections.Common);
        // The condition always returns false, so this runs the full 2 seconds with the player
        // standing on the fallen candy.
        Game.Until(() => { player.JumpTo(fallen.transform.position); return false; }, 2);
        Assert.False((bool)fallen.Encode()["c"]);
        Assert.Equal(candy, CandyCave.instance.identity.candy);
        Game.Run(3.5f);
        // Timing: 2 seconds of waiting plus 3.5 seconds gives 5.5, under the six-second limit, so
        // the six candies from the two drops remain. One more second passes six seconds and all
        // are gone.
        Assert.Equal(6, Actors<Collectable>().Count);
        Game.Run(1);
        Assert.Empty(Actors<Collectable>());
    }

    [Fact]
    public void ButtonGateOpensOnAllButtonsAndForGoodBySwitch()
    {
        Game.StartCave();
        ButtonGate gate = Actors<ButtonGate>()[0];
        List<Button> buttons = Actors<Button>();
        // Open means the encoded "o" is true and the gate's unwalkable collider is off; waits up
        // to 1 second for both to match.
        System.Func<bool, bool> becomes = open => Game.Until(() => (bool)gate.Encode()["o"] == open && gate.unwalkableArea.collider.enabled != open, 1);
        // A second player is instantiated at the origin, so the two buttons can be pressed at
        // once.
        GameObject other = (GameObject)Object.Instantiate(Garden.instance.PlayerPrefab, Vector3.zero, Quaternion.identity);
        CandyCave.mainPlayer.JumpTo(buttons[0].transform.position);
        Game.Run(1);
        Assert.True(becomes(false));
        string log = Game.Output(delegate {
            other.GetComponent<Player>().JumpTo(buttons[1].transform.position);
            Assert.True(becomes(true));
        });
        Assert.Contains("audio: gateOpenSound", log);
        // Snapshot taken while the gate is open, then replayed after it has closed.
        Msg open = Wire();
        CandyCave.mainPlayer.JumpTo(Vector3.zero);
        Assert.True(becomes(false));

        // A world message with the open state opens it, as on a peer.
        CandyCave.world.UpdateActors(open);
        Assert.True((bool)gate.Encode()["o"]);
        Assert.False(gate.unwalkableArea.collider.enabled);
        // The replayed open state is immediate, but with no button held the gate closes again
        // within a second.
        Assert.True(becomes(false));

        // Once its switch is engaged it stays open.
        Actors<Switch>()[0].Engage();
        Assert.True(becomes(true));
        other.GetComponent<Player>().JumpTo(Vector3.zero);
        Game.Run(1);
        // The "s" entry records the engaged switch, which keeps the gate open after both buttons
        // are released.
        Assert.True((bool)gate.Encode()["s"]);
        Assert.True(becomes(true));
    }

    [Fact]
    public void CombatChannelsHurtStunExplodeHealCountKillsAndSteal()
    {
        string log = Game.Output(delegate {
            Game.StartCave();
            Player player = CandyCave.mainPlayer;
            int me = player.networkID;
            player.health = 5;
            Send("AOE", new Msg { { "item", "HP1" }, { "x", 0f }, { "y", 0f }, { "z", 1f }, { "type", (int)AOEType.Heal } });
            // Worked example: a heal at (0,0,1) raises health from 5 to 8.
            Assert.Equal(8, player.health);

            Enemy target = Spawn("GummyBear", 0, 2), aside = Spawn("GummyBear", 2, 0);
            System.Action<float, Msg> attack = (amount, m) => {
                m["eid"] = target.GetEncodedNetworkID();
                m["attacker"] = me;
                m["amount"] = amount;
                Send("attack", m);
            };
            attack(0.5f, new Msg());
            // Worked example: 3 health less 0.5 gives 2.5.
            Assert.Equal(2.5f, Health(target));
            // The staff hits enemies in the cone before the player, the frost stuns them.
            attack(0.5f, new Msg { { "type", (int)WeaponType.Staff }, { "range", 3f }, { "element", (int)ElementType.Frost }, { "chance", 1f }, { "duration", 2f } });
            // The staff cone of range 3 reaches the target at (0,2) but not the enemy at (2,0),
            // which stays at 3. The frost with chance 1 always stuns.
            Assert.Equal(2, Health(target));
            Assert.Equal(Enemy.State.stun, target.state);
            Assert.Equal(3, Health(aside));
            attack(0.5f, new Msg { { "type", (int)WeaponType.Sword }, { "element", (int)ElementType.None } });
            Assert.Equal(1.5f, Health(target));
            Assert.Equal(Enemy.State.hit, target.state);
            attack(0.5f, new Msg { { "type", (int)WeaponType.Wand }, { "element", (int)ElementType.Frost }, { "chance", 1f }, { "duration", 2f } });
            Assert.Equal(1, Health(target));
            Assert.Equal(Enemy.State.stun, target.state);

            // Only hostile enemies are stunned.
            Enemy cupcake = Spawn("ExplosiveCupcake", 10, -10);
            Send("stun", new Msg { { "eid", aside.GetEncodedNetworkID() }, { "attacker", me }, { "duration", 2f } });
            Send("stun", new Msg { { "eid", cupcake.GetEncodedNetworkID() }, { "attacker", me }, { "duration", 2f } });
            Assert.Equal(Enemy.State.stun, aside.state);
            // The stun handler stuns the GummyBear but leaves the cupcake in its previous state.
            Assert.NotEqual(Enemy.State.stun, cupcake.state);

            // A player's kill counts for the enemies-defeated stat.
            int defeated = CandyCave.enemiesDefeatedThisRun;
            attack(5f, new Msg());
            Assert.True(target.IsDead());
            Assert.Equal(defeated + 1, CandyCave.enemiesDefeatedThisRun);

            // A bomb hurts the enemies in its range; the burst's projectiles hurt those in their way.
            Send("explosion", new Msg { { "item", "SA1" }, { "x", 2f }, { "y", 0f }, { "z", 1f }, { "type", (int)AOEType.Explosion } });
            // The bomb at (2,0,1) kills the enemy at (2,0), which still had its full 3 health.
            Assert.True(aside.IsDead());
            Enemy gargoyle = Spawn("Gargoyle", -3, 0);
            Send("explosion", new Msg { { "item", "SA4" }, { "x", -3f }, { "y", 0f }, { "z", -3f }, { "type", (int)AOEType.Projectile } });
            // The burst's projectiles leave the gargoyle at (-3,-3) with 2 health.
            Assert.True(Game.Until(() => Health(gargoyle) == 2, 1));

            // A ghost alive keeps what it stole; a dead one lets it drop.
            Enemy ghost = Spawn("Ghost", -10, 10);
            Msg steal = new Msg { { "item", "CO2" }, { "x", -10f }, { "y", 0f }, { "z", 10f }, { "d", new Msg() }, { "pid", me } };
            steal["eid"] = ghost.GetEncodedNetworkID();
            Send("stealresponse", steal);
            Assert.True(((Ghost)ghost).HasStolenItem());
            // While the ghost lives, the stolen CO2 is not lying on the ground.
            Assert.Empty(Actors<InventoryItemObject>().FindAll(i => i.itemID == "CO2"));
            ghost.TakeDamage(10);
            // Killing the ghost leaves no item owned by this player lying around; the second steal
            // response, for the dead ghost, puts CO2 on the ground.
            Assert.Empty(Actors<InventoryItemObject>().FindAll(i => i.ownerNetworkID == me));
            Send("stealresponse", steal);
            Assert.Single(Actors<InventoryItemObject>().FindAll(i => i.ownerNetworkID == me && i.itemID == "CO2"));

            // An unknown ghost: the item lies on the ground too, and a message of the same frame is still handled.
            steal["eid"] = "unknown";
            int dropped = Actors<InventoryItemObject>().Count;
            // Published without running a frame, so it is handled in the same frame as the drop
            // that Send runs.
            CandyCaveNet.instance.Publish("stealresponse", steal);
            Send("drop", new Msg { { "item", "CO1" }, { "x", 2f }, { "y", 0f }, { "z", 2f }, { "d", new Msg() } });
            // The count now includes the CO2 from the unknown-ghost steal, and the total rises by
            // it plus the dropped CO1.
            Assert.Equal(2, Actors<InventoryItemObject>().FindAll(i => i.ownerNetworkID == me && i.itemID == "CO2").Count);
            Assert.Equal(dropped + 2, Actors<InventoryItemObject>().Count);
        });
        foreach (string sound in new[] { "healSound", "freezeSound", "explosionSound", "burstSound", "GhostStealSound" })
        {
            Assert.Contains("audio: " + sound, log);
        }
        // The whole log must be free of the word Error.
        Assert.DoesNotContain("Error", log);
    }

    [Fact]
    public void ObjectChannelsDropToggleSpawnPushOpenAndPickUp()
    {
        Game.StartCave();
        int me = CandyCave.mainPlayer.networkID;
        Block block = Actors<Block>()[0];
        Vector3 b = block.transform.position;
        LockedGate lockedGate = Actors<LockedGate>()[0];
        Switch gateSwitch = Actors<Switch>()[0];
        // The five messages are each handled in their own 0.05-second frame before any assertion.
        Send("drop", new Msg { { "item", "CO1" }, { "x", 2f }, { "y", 0f }, { "z", 2f }, { "d", new Msg() } });
        Send("toggle", new Msg { { "sid", gateSwitch.GetEncodedNetworkID() } });
        Send("push", new Msg { { "x", b.x - 1 }, { "y", b.y }, { "z", b.z }, { "bid", block.GetEncodedNetworkID() } });
        Send("openlock", new Msg { { "gid", lockedGate.GetEncodedNetworkID() } });
        Send("spawn", new Msg { { "name", "Gargoyle" }, { "x", -2f }, { "y", 0f }, { "z", -20f }, { "r", 0f } });

        InventoryItemObject item = Actors<InventoryItemObject>()[0];
        // The dropped item is owned by the local player, even though the drop message names no
        // player.
        Assert.Equal(new object[] { "CO1", 2f, 2f, me }, new[] { item.Encode()["i"], item.Encode()["x"], item.Encode()["z"], item.Encode()["o"] });
        Assert.True(gateSwitch.IsEngaged());
        // A push from one unit on the negative x side moves the block one unit toward positive x.
        Assert.Equal(b + Vector3.right, block.transform.position);
        Assert.False(lockedGate.collider.enabled);
        Assert.Single(Actors<Enemy>().FindAll(e => e.EnemyID == "Gargoyle" && e.GetPosition() == new Vector3(-2, 0, -20)));

        Send("pickup", new Msg { { "iid", item.GetEncodedNetworkID() }, { "player", me } });
        Assert.True(CandyCave.instance.inventory.Contains("CO1", 1));
        // The pickup moves CO1 into the inventory and removes its world object, leaving no items
        // on the ground.
        Assert.Empty(Actors<InventoryItemObject>());
    }
}
