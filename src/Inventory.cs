/*
 * Keeps one stack per item ID. Adding merges into an existing stack or appends a new one below
 * CAPACITY; removing subtracts and drops a stack that reaches zero.
 */
using System.Collections.Generic;

// The items the player holds, one stack per item ID, at most CAPACITY stacks.
public class Inventory
{
    public static int CAPACITY = 20;

    public List<InventoryItem> items = new List<InventoryItem>();

    private InventoryItem Find(string id)
    {
        return items.Find(item => item.id == id);
    }

    public bool Contains(string id, int amount)
    {
        InventoryItem item = Find(id);
        return item != null && item.count >= amount;
    }

    public bool Add(InventoryItem item)
    {
        InventoryItem stack = Find(item.id);
        if (stack != null)
        {
            stack.count += item.count;
            return true;
        }
        // At 20 stacks, a new ID is refused with false.
        if (items.Count >= CAPACITY)
        {
            return false;
        }
        // The given object itself becomes the stack, not a copy.
        items.Add(item);
        return true;
    }

    public void RemoveOrDecrement(string id, int count)
    {
        InventoryItem item = Find(id);
        if (item == null)
        {
            // An unknown ID is ignored.
            return;
        }
        item.count -= count;
        // Removing more than is held drops the stack: a count of 3 less 5 removes it.
        if (item.count <= 0)
        {
            items.Remove(item);
        }
    }

    public void RemoveOrDecrement(InventoryItem item, int count)
    {
        if (item != null)
        {
            RemoveOrDecrement(item.id, count);
        }
    }
}
