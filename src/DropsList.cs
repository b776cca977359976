/*
 * Loads the chestDrops JSON resource into a static dictionary of drop lists, each mapping item
 * names to float values. Lookup loads everything on first use and finds a list by the enum value's
 * ToString name, returning null when absent.
 */
using System.Collections;
using System.Collections.Generic;
using JSONEncoderDecoder;
using UnityEngine;

public class DropsList
{
    // Static Members

    public static bool loaded = false;

    // Instance Members

    public string listID;
    public Dictionary<string, float> items;

    public DropsList(string key, Hashtable stats)
    {
        // A null entry leaves listID and items null.
        if (stats == null)
        {
            return;
        }

        this.listID = key;

        // Create list
        Dictionary<string, float> items = new Dictionary<string, float>();
        foreach (DictionaryEntry item in stats)
        {
            // The unboxing cast requires each value to already be a boxed float, or it throws.
            items.Add((string)item.Key, (float)item.Value);
        }

        this.items = items;
    }

    // Static Members

    public static Dictionary<string, DropsList> dropLists = null;

    public static void LoadDropLists()
    {
        DropsList.dropLists = new Dictionary<string, DropsList>();

        // If the decoded data is not a Hashtable, the empty dictionary created above stays in
        // place and loaded is still set.
        DropsList.LoadDropLists(JSON.JsonDecode((Resources.Load("chestDrops") as TextAsset).text) as Hashtable);

        DropsList.loaded = true;
    }

    private static bool LoadDropLists(Hashtable data)
    {
        if (data != null)
        {
            // Create lists
            Dictionary<string, DropsList> dropLists = new Dictionary<string, DropsList>();
            foreach (DictionaryEntry item in data)
            {
                dropLists.Add((string)item.Key, new DropsList((string)item.Key, (Hashtable)item.Value));
            }

            DropsList.dropLists = dropLists;
            return true;
        }

        return false;
    }

    public static DropsList Lookup(ItemCollections id)
    {
        if (!DropsList.loaded)
        {
            DropsList.LoadDropLists();
        }

        // Lookup after a failed load therefore returns null rather than retrying.
        if (DropsList.dropLists.ContainsKey(id.ToString()))
        {
            return DropsList.dropLists[id.ToString()];
        }

        return null;
    }
}
