/*
 * Each test starts a fresh game with Game.StartCave or Engine.Reset and drives it through public
 * calls, taps and timed runs. Restarting with the directory StartCave returned reloads saved
 * state, which is how persistence is checked. Shown finds a GUI element by its text so on-screen
 * values can be asserted.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The forge, the chest drop lists, the recipe coverage check, settings and wallet.
public class CoreTests
{
    static GUIElement Shown(string text)
    {
        // Gives the first element showing exactly this text, or null.
        return Object.FindObjectsOfType<GUIElement>().FirstOrDefault(e => e.text == text);
    }

    [Fact]
    public void ForgeTakesIngredientsKeepsTasksAndTimesThem()
    {
        string dir = Game.StartCave();
        Forge forge = CandyCave.instance.forge;
        Inventory inventory = CandyCave.instance.inventory;
        // With an empty inventory, R2 gives null.
        Assert.Null(forge.ForgeItem("R2"));
        inventory.Add(new InventoryItem("CO2") { count = 2 });
        inventory.Add(new InventoryItem("SA1"));
        // R3 without an input item gives null even with its ingredients present.
        Assert.Null(forge.ForgeItem("R3"));
        ForgeTask task = forge.ForgeItem("R3", inventory.items.Find(i => i.id == "SA1"));
        Assert.Same(task, forge.itemsBeingForged[0]);
        // Both CO2 and the SA1 input are taken.
        Assert.Empty(inventory.items);

        // The task is kept in forge.hex; the inventory starts empty again.
        Game.StartCave(dir);
        forge = CandyCave.instance.forge;
        inventory = CandyCave.instance.inventory;
        ForgeTask restored = forge.itemsBeingForged[0];
        Assert.Equal(new[] { "R3", "SA1" }, new[] { restored.id, restored.inputItem.id });
        // The start time survives the restart, so timing carries over.
        Assert.Equal(task.startTime, restored.startTime);

        // All five slots taken: nothing is forged and nothing is taken.
        inventory.Add(new InventoryItem("CO1") { count = 15 });
        // With the restored task in one slot, four more fill all five.
        for (int i = 0; i < 4; i++)
        {
            Assert.NotNull(forge.ForgeItem("R1"));
        }
        Assert.Null(forge.ForgeItem("R1"));
        // 15 CO1 with 3 left over means each R1 used 3.
        Assert.Equal(3, inventory.items[0].count);

        // CandyCave's Update checks the timers: the due task is done, the others go on.
        restored.startTime -= restored.recipe.time;
        // Game.Output captures the log while 1.1 s of frames run, giving CandyCave's Update time
        // to check the timers.
        string log = Game.Output(() => Game.Run(1.1f));
        Assert.DoesNotContain("Error", log);
        Assert.Equal(0, restored.GetRemainingSeconds());
        // The new R1 tasks have 29 to 30 s left.
        Assert.InRange(forge.itemsBeingForged[1].GetRemainingSeconds(), 29, 30);
    }

    [Fact]
    public void ForgeNotifiesSpeedsUpWithAGemAndRewards()
    {
        Game.StartCave();
        Forge forge = CandyCave.instance.forge;
        Inventory inventory = CandyCave.instance.inventory;
        // The stub list is static and shared between tests, so it is emptied first.
        NotificationHelper.scheduled.Clear();
        inventory.Add(new InventoryItem("CO2") { count = 2 });
        ForgeTask task = forge.ForgeItem("R2");
        forge.NotifyMe(task);
        NotificationHelper.Notification n = Assert.Single(NotificationHelper.scheduled);
        Assert.Equal(new object[] { "Candy Cave Forge", "Your Hot Cocoa is ready!", 0, "forge" }, new object[] { n.title, n.message, n.id, n.type });
        // The notification is due when R2 finishes, 59 to 60 s away.
        Assert.InRange(n.seconds, 59, 60);

        Assert.False(forge.SpeedUp(task));
        Assert.True(task.GetRemainingSeconds() > 59);
        CandyCave.instance.identity.gems = 1;
        // Speeding up costs one gem, ends the timer and cancels the notification.
        Assert.True(forge.SpeedUp(task));
        Assert.Equal(0, CandyCave.instance.identity.gems);
        Assert.Equal(0, task.GetRemainingSeconds());
        Assert.Empty(NotificationHelper.scheduled);

        for (int i = 0; i < Inventory.CAPACITY; i++)
        {
            inventory.Add(new InventoryItem("X" + i));
        }
        // With the inventory full, completion fails, the task keeps its slot and the message
        // shows. Freeing one slot lets HP1 in and clears the slot.
        Assert.False(forge.CompleteTask(task));
        Assert.NotNull(Shown("Inventory full!"));
        Assert.Same(task, forge.itemsBeingForged[0]);
        inventory.RemoveOrDecrement("X0", 1);
        Assert.True(forge.CompleteTask(task));
        Assert.True(inventory.Contains("HP1", 1));
        Assert.Null(forge.itemsBeingForged[0]);
    }

    [Fact]
    public void DropListsComeFromChestDrops()
    {
        DropsList rare = DropsList.Lookup(ItemCollections.Rare);
        Assert.Equal("Rare", rare.listID);
        // Values are expected counts per drop; World.Drop turns 5.5 into 5 or 6 candy.
        Assert.Equal(new Dictionary<string, float> { { "candy", 5.5f }, { "CO1", 1f }, { "CO2", 0.5f } }, rare.items);
        // An enum value with no list gives null.
        Assert.Null(DropsList.Lookup((ItemCollections)9));
    }

    [Fact]
    public void RecipeCoverageCheckPassesAndNamesAMissingCollectable()
    {
        Engine.Reset();
        // Each call adds a new checker, steps the engine once so it runs, and returns the log.
        System.Func<string> check = () => Game.Output(() => {
            new GameObject("Check").AddComponent<CollectableIsInARecipeTest>();
            Engine.Step(0.02f);
        });
        Assert.Contains("CollectableIsInARecipe: test passed", check());
        // A collectable description that no recipe uses must be named by the check.
        InventoryItemDescription.descriptions.Add("CO9", new InventoryItemDescription("CO9", new Hashtable { { "name", "Taffy" } }));
        try
        {
            Assert.Contains("items not in recipes: CO9", check());
        }
        finally
        {
            // Removed in finally because the descriptions table is static and would leak into
            // other tests.
            InventoryItemDescription.descriptions.Remove("CO9");
        }
    }

    [Fact]
    public void SettingsAndWalletSurviveARestart()
    {
        string dir = Game.StartCave();
        GUIElement[] all = Object.FindObjectsOfType<GUIElement>();
        Game.Tap(all.First(e => e.image == "settings-button.png"));
        // The settings panel is opened and given 0.5 s before its sound and music buttons are
        // tapped.
        Game.Run(0.5f);
        Game.Tap(all.First(e => e.image == "sound-button.png"));
        Game.Tap(all.First(e => e.image == "music-button.png"));
        CandyCave.EarnCandy(37);
        CandyCave.instance.identity.gems = 40;
        // 40 gems less 1 gives the 39 shown beside 37 candy.
        Assert.True(CandyCave.SpendGems(1));
        Assert.NotNull(Shown("37"));
        Assert.NotNull(Shown("39"));

        Game.StartCave(dir);
        Game.Run(0.1f);
        Assert.False(CandyCave.GetSFXSetting());
        Assert.False(CandyCave.GetMusicSetting());
        Assert.NotNull(Shown("37"));
        Assert.NotNull(Shown("39"));
        // Playing audio in the stubs prints "audio:", so no such output shows that sound stays
        // off.
        Assert.DoesNotContain("audio:", Game.Output(() => CandyCave.PlayAudio("starSound")));
    }
}
