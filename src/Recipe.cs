/*
 * Turns the "recipes" resource table into a static dictionary from ID to Recipe. It is built on
 * the first Lookup and kept after that, so a missing table leaves it empty for good and every
 * lookup then gives null.
 */
using System.Collections;
using System.Collections.Generic;

// A forge recipe from recipes.json: ingredients, an optional input item (matched by ID prefix), a reward, a time.
public class Recipe
{
    public static Dictionary<string, Recipe> recipes = null;

    public string id;
    public List<RecipeItem> recipe;
    public string inputID;
    public string reward;
    public float time;

    public Recipe(string id, Hashtable data)
    {
        this.id = id;
        this.recipe = new List<RecipeItem>();
        foreach (Hashtable ingredient in (ArrayList)data["recipe"])
        {
            this.recipe.Add(new RecipeItem(ingredient));
        }
        // Optional: a missing or non-string value leaves inputID null.
        this.inputID = data["inputID"] as string;
        this.reward = (string)data["reward"];
        // Unboxing needs the stored value to be exactly a float; any other numeric type throws
        // InvalidCastException.
        this.time = (float)data["time"];
    }

    public static void LoadRecipeLookup()
    {
        recipes = new Dictionary<string, Recipe>();
        Hashtable table = CandyCave.LoadResourceTable("recipes");
        if (table != null)
        {
            foreach (DictionaryEntry item in table)
            {
                recipes.Add((string)item.Key, new Recipe((string)item.Key, (Hashtable)item.Value));
            }
        }
    }

    public static Recipe Lookup(string recipeID)
    {
        if (recipes == null)
        {
            LoadRecipeLookup();
        }
        Recipe found;
        recipes.TryGetValue(recipeID, out found);
        return found;
    }

    public InventoryItem GetReward(InventoryItem inputItem)
    {
        // Built from the reward ID alone, as a new item on every call.
        return new InventoryItem(reward);
    }
}
