using System.Collections.Generic;

// The recipes the player can forge (recipes.json), and how often each was used.
public class RecipeBook
{
    public Dictionary<string, int> timesUsed = new Dictionary<string, int>();

    public void UseRecipe(string recipeID)
    {
        int used;
        timesUsed.TryGetValue(recipeID, out used);
        timesUsed[recipeID] = used + 1;
    }
}
