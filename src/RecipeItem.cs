using System.Collections;

// One ingredient of a recipe: `amount` items of ID `id`.
public class RecipeItem
{
    public string id;
    public int amount;

    public RecipeItem(Hashtable data)
    {
        this.id = (string)data["id"];
        this.amount = (int)(float)data["amount"];
    }
}
