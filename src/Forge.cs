/*
 * Holds up to MAX_FORGE crafting tasks in fixed slots, saves them to a file under the persistent
 * data path, and runs each task from start to reward. ForgeItem checks a recipe against the
 * inventory, takes the ingredients and any input item, and puts a new task in the first empty
 * slot. CheckForgeTimers or SpeedUp then finish tasks, and CompleteTask hands out the reward and
 * frees the slot. A task's slot index is saved with it and also identifies its scheduled
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;


public class Forge
{
    /// <summary>
    /// Slot array in which null means an empty slot; LoadItemsBeingForged sizes it to MAX_FORGE.
    /// </summary>
    public ForgeTask[] itemsBeingForged;

    /// <summary>
    /// Set in the constructor, so CandyCave.persistentDataPath must already be assigned before a
    /// Forge is created.
    /// </summary>
    private static string FILE_PATH;

    /// <summary>
    /// The array is sized from this at load time and every loop runs to it, so the two must stay
    /// equal.
    /// </summary>
    public static int MAX_FORGE = 5;

	public Forge()
	{
        FILE_PATH = CandyCave.persistentDataPath + "/forge.hex";
        LoadItemsBeingForged();
	}

    public void AddToItemsBeingForged(ForgeTask recipe)
    {
        // Loads the array first if it has not been created yet, so the slot search below has
        // something to scan.
        GetItemsBeingForged();
        // Searching for null gives the first empty slot; when every slot is taken the result is -1
        // and the recipe is not stored.
        int slot = GetTaskForgeSlot(null);
        if (slot > -1)
        {
            itemsBeingForged[slot] = recipe;
        }
    }

    public void RemoveFromItemsBeingForged(ForgeTask item)
    {
        int slot = GetTaskForgeSlot(item);
        if (slot > -1)
        {
            itemsBeingForged[slot] = null;
        }
    }

    public ForgeTask[] GetItemsBeingForged()
    {
        if (itemsBeingForged == null)
        {
            LoadItemsBeingForged();
        }
        return itemsBeingForged;
    }

    public void LoadItemsBeingForged()
    {
        itemsBeingForged = new ForgeTask[MAX_FORGE];
        List<Dictionary<string, object>> entries = CandyCaveFile.Load(FILE_PATH);
        if (entries != null)
        {
            foreach (Dictionary<string, object> entry in entries)
            {
                if (entry.ContainsKey("slot"))
                {
                    // Puts the task back at the index it was saved with; entries with no "slot"
                    // key are skipped.
                    itemsBeingForged[(int)entry["slot"]] = new ForgeTask(entry);
                }
            }
        }
    }

    public void SaveItemsBeingForged()
    {
        if (itemsBeingForged != null)
        {
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
            for (int i = 0; i < MAX_FORGE; i++)
            {
                if (itemsBeingForged[i] != null)
                {
                    Dictionary<string, object> entry = itemsBeingForged[i].Encode();
                    // The index is stored alongside the task's own fields so a later load restores
                    // each task to the same slot.
                    entry.Add("slot", i);
                    entries.Add(entry);
                }
            }
            CandyCaveFile.Save(FILE_PATH, entries);
        }
    }

    /// <summary>
    /// Returns null when the recipe can be made; otherwise returns the id of the first missing
    /// ingredient, or the recipe's inputID when an input item is required and is absent or does not
    /// match.
    /// </summary>
    public string RecipeCheck(string recipeID, InventoryItem inputItem = null, bool checkInput = true)
    {
        Recipe recipe = Recipe.Lookup(recipeID);
        foreach (RecipeItem ingredient in recipe.recipe)
        {
            if (!CandyCave.instance.inventory.Contains(ingredient.id, ingredient.amount))
            {
                return ingredient.id;
            }
        }

        if (recipe.inputID != null && checkInput)
        {
            if (inputItem != null)
            {
                // A prefix match, so any item id that begins with inputID is accepted.
                if (!inputItem.id.StartsWith(recipe.inputID))
                {
                    return recipe.inputID;
                }
            }
            else
            {
                return recipe.inputID;
            }
        }
        return null;
    }

    public int GetEmptyForgeSlotIndex()
    {
        return GetTaskForgeSlot(null);
    }

    public int GetTaskForgeSlot(ForgeTask task)
    {
        for (int i = 0; i < MAX_FORGE; i++)
        {
            if (itemsBeingForged[i] == task)
            {
                return i;
            }
        }
        return -1;
    }

    public int GetNumItemsBeingForged()
    {
        int count = 0;
        for (int i = 0; i < MAX_FORGE; i++)
        {
            if (itemsBeingForged[i] != null)
            {
                count++;
            }
        }
        return count;
    }

    public ForgeTask ForgeItem(string recipeID, InventoryItem inputItem = null)
    {
        // Needs both a free slot and a passing recipe check before anything is taken from the
        // inventory.
        if (GetEmptyForgeSlotIndex() > -1 && RecipeCheck(recipeID, inputItem, true) == null)
        {
            Recipe recipe = Recipe.Lookup(recipeID);
            double startTime = CandyCaveNet.GetTime();

            foreach (RecipeItem ingredient in recipe.recipe)
            {
                // Removes one unit per pass, so an amount of 3 makes three removal calls.
                for (int i = 0; i < ingredient.amount; i++)
                {
                    InventoryUI.instance.RemoveOrDecrement(ingredient.id, 1);
                }
            }

            ForgeTask task;
            if (recipe.inputID != null)
            {
                if (inputItem != null)
                {
                    InventoryUI.instance.RemoveOrDecrement(inputItem, 1);
                }
                // The input item is kept on the task because the reward is later built from it
                // through GetReward.
                task = new ForgeTask(recipeID, startTime, inputItem);
            }
            else
            {
                task = new ForgeTask(recipeID, startTime, null);
            }

            CandyCave.instance.recipeBook.UseRecipe(recipeID);
            AddToItemsBeingForged(task);
            SaveItemsBeingForged();
            GameAnalytics.DesignEvent("Forge:" + recipeID, 1f, null);
            return task;
        }
        return null;
    }

    public bool CompleteTask(ForgeTask task)
    {
        // If the reward cannot be picked up, nothing changes and the task stays in its slot.
        if (ReceiveItem(task.id, task.inputItem))
        {
            // Must run before the removal, because CancelNotifyMe finds the task's slot and the
            // notification is keyed by that slot.
            CancelNotifyMe(task);
            RemoveFromItemsBeingForged(task);
            SaveItemsBeingForged();
            return true;
        }
        return false;
    }

    public void CheckForgeTimers()
    {
        double now = CandyCaveNet.GetTime();
        for (int i = 0; i < MAX_FORGE; i++)
        {
            if (itemsBeingForged[i] != null)
            {
                double elapsed = now - itemsBeingForged[i].startTime;
                // With a startTime of 100, a recipe time of 30 and now at 135, elapsed is 35, so
                // the task is finished.
                if (elapsed >= itemsBeingForged[i].recipe.time)
                {
                    itemsBeingForged[i].Finish();
                }
            }
        }
    }

    public bool ReceiveItem(string recipeID, InventoryItem inputItem = null)
    {
        Recipe recipe = Recipe.Lookup(recipeID);
        InventoryItem reward = recipe.GetReward(inputItem);
        // A full inventory shows a popup and returns false, which makes CompleteTask keep the
        // task.
        if (!CandyCave.PickupItem(new InventoryItem(reward)))
        {
            CandyCave.Log("Buy failed: Inventory full");
            CandyCave.popUp.InventoryFull(2f, 0.2f, -100f, null);
            return false;
        }
        return true;
    }

    public bool SpeedUp(ForgeTask task)
    {
        // Costs one gem no matter how much time is left.
        if (CandyCave.SpendGems(1))
        {
            task.Finish();
            CancelNotifyMe(task);
            SaveItemsBeingForged();
            return true;
        }
        return false;
    }

    private List<string> GetNotificationText(ForgeTask task)
    {
        Recipe recipe = Recipe.Lookup(task.id);
        InventoryItem reward = recipe.GetReward(task.inputItem);
        string itemName = reward.name;
        string title = (string)GUI.LocalStringData("CANDYCAVE_FORGE")["text"];
        // The message is the localized prefix, then the reward's name, then the localized suffix.
        string message = (string)GUI.LocalStringData("FORGENOTIFY1")["text"] + itemName + (string)GUI.LocalStringData("FORGENOTIFY2")["text"];
        List<string> text = new List<string>();
        text.Add(title);
        text.Add(message);
        return text;
    }

    public void CancelNotifyMe(ForgeTask task)
    {
        if (task.notificationSet)
        {
            int slot = GetTaskForgeSlot(task);
            List<string> text = GetNotificationText(task);
            // Passes the same title, message, slot and "forge" tag that NotifyMe scheduled with.
            NotificationHelper.CancelNotification(text[0], text[1], slot, "forge");
            CandyCave.Log(text[0] + ": " + text[1] + " Cancelled");
            task.notificationSet = false;
            SaveItemsBeingForged();
        }
    }

    public void NotifyMe(ForgeTask task)
    {
        // The flag stops the same task from being scheduled twice.
        if (!task.notificationSet)
        {
            int slot = GetTaskForgeSlot(task);
            List<string> text = GetNotificationText(task);
            CandyCave.RequestNotificationPermission();
            // Remaining seconds are cut down to a whole number for the schedule.
            NotificationHelper.ScheduleNotification(text[0], text[1], (int)task.GetRemainingSeconds(), slot, "forge");
            CandyCave.Log(text[0] + ": " + text[1] + " in " + task.GetRemainingSeconds() + " seconds");
            task.notificationSet = true;
            SaveItemsBeingForged();
        }
    }
}
