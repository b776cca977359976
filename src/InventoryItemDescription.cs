/*
 * Item stats from the items resource table, loaded once on first use into a static dictionary
 * keyed by item ID.
 */
using System.Collections;
using System.Collections.Generic;

// What an item is and does, from items.json.
public class InventoryItemDescription
{
    private static Dictionary<string, InventoryItemDescription> loaded = null;

    public string id;
    public string name;
    public float range;
    public float attack;
    public float duration;
    public float health;
    public string projectileName;
    public string soundName;
    public string effectName;

    public InventoryItemDescription(string id, Hashtable data)
    {
        this.id = id;
        // Using "as" gives null for a missing or non-string value.
        this.name = data["name"] as string;
        this.range = Number(data["range"]);
        this.attack = Number(data["attack"]);
        this.duration = Number(data["duration"]);
        this.health = Number(data["health"]);
        this.projectileName = data["projectileName"] as string;
        this.soundName = data["soundName"] as string;
        this.effectName = data["effectName"] as string;
    }

    private static float Number(object value)
    {
        // A present value is unboxed as a float; a missing one reads as 0.
        return (value != null) ? (float)value : 0;
    }

    public static Dictionary<string, InventoryItemDescription> descriptions
    {
        get
        {
            if (loaded == null)
            {
                // Assigned before loading, so if the table is missing the empty dictionary stays
                // and no reload is tried.
                loaded = new Dictionary<string, InventoryItemDescription>();
                Hashtable table = CandyCave.LoadResourceTable("items");
                if (table != null)
                {
                    foreach (DictionaryEntry item in table)
                    {
                        loaded.Add((string)item.Key, new InventoryItemDescription((string)item.Key, (Hashtable)item.Value));
                    }
                }
            }
            return loaded;
        }
    }

    public static InventoryItemDescription Lookup(string id)
    {
        InventoryItemDescription description;
        // An unknown ID leaves the description null, which callers such as InventoryItem fall back
        // from.
        descriptions.TryGetValue(id, out description);
        return description;
    }
}
