/*
 * A forge job held as a start time plus a recipe. The remaining time is derived from startTime,
 * recipe.time and the network clock, and Finish completes the job by moving the start back. It
 * encodes to id, t, n and an optional i, and the dictionary constructor rebuilds it from that.
 */
using System;
using System.Collections.Generic;

// A recipe being forged in a forge slot since startTime (CandyCaveNet.GetTime() seconds).
public class ForgeTask
{
    public string id;
    public InventoryItem inputItem;
    public double startTime;
    public Recipe recipe;
    public bool notificationSet = false;

    public ForgeTask(string recipeID, double startTime, InventoryItem inputItem)
    {
        this.id = recipeID;
        this.startTime = startTime;
        this.recipe = Recipe.Lookup(recipeID);
        if (inputItem != null)
        {
            // A one-item copy, so the stack the caller holds is not changed.
            this.inputItem = new InventoryItem(inputItem);
            this.inputItem.count = 1;
        }
    }

    public ForgeTask(Dictionary<string, object> savedEntry)
        : this((string)savedEntry["id"], Convert.ToDouble(savedEntry["t"]), null)
    {
        this.notificationSet = (bool)savedEntry["n"];
        if (savedEntry.ContainsKey("i"))
        {
            Dictionary<string, object> item = (Dictionary<string, object>)savedEntry["i"];
            // Rebuilt from its ID for the name, then Decode restores the saved count.
            this.inputItem = new InventoryItem((string)item["id"]);
            this.inputItem.Decode(item);
        }
    }

    public Dictionary<string, object> Encode()
    {
        Map entry = new Map {
            {"id", id},
            {"t", startTime},
            {"n", notificationSet}
        };
        if (inputItem != null)
        {
            entry.Add("i", inputItem.Encode());
        }
        return entry;
    }

    public void Finish()
    {
        // With recipe.time 60 and the clock at 1000, the start becomes at most 940, so no time
        // remains; a start that is already earlier is kept.
        startTime = Math.Min(startTime, CandyCaveNet.GetTime() - recipe.time);
    }

    public double GetRemainingSeconds()
    {
        // Clamped at 0 once the job is done.
        return Math.Max(0, startTime + recipe.time - CandyCaveNet.GetTime());
    }
}
