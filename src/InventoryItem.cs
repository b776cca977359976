/*
 * A stack whose name comes from the item descriptions, falling back to the ID, and whose data
 * carry the ID and the count.
 */
using System.Collections.Generic;

// An item the player holds: a stack of `count` items of one ID.
public class InventoryItem
{
    public string id;
    public string name;
    public int count = 1;

    public InventoryItem(string id)
    {
        this.id = id;
        InventoryItemDescription description = InventoryItemDescription.Lookup(id);
        this.name = (description != null) ? description.name : id;
    }

    public InventoryItem(InventoryItem other)
    {
        // Copies without a description lookup.
        this.id = other.id;
        this.name = other.name;
        this.count = other.count;
    }

    public Dictionary<string, object> Encode()
    {
        return new Map {
            {"id", id},
            {"n", count}
        };
    }

    public void Decode(Dictionary<string, object> data)
    {
        // Null data, or data without "n", keeps the current count.
        if (data != null && data.ContainsKey("n"))
        {
            this.count = (int)data["n"];
        }
    }
}
