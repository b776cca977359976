using UnityEngine;
using System.Collections.Generic;

public class CollectableIsInARecipeTest : MonoBehaviour {
	// Use this for initialization
	void Start () {
		RunTest ();
	}

	void RunTest() {
		Recipe.LoadRecipeLookup();
		bool success = true;
		List<string> notFound = new List<string> ();
		Dictionary<string, bool> dict = IsCollectableInARecipe ();
		foreach (string id in dict.Keys) {
			if (dict[id] == false) {
				notFound.Add (id);
				success = false;
			}
		}
		
		if (!success) {
			Debug.Log ("CollectableIsInARecipe: test failed: Some collectables are not found in any recipes");
			string ingredientsString = "CollectableIsInARecipe: items not in recipes: ";
			foreach (string collectable in notFound) {
				ingredientsString = ingredientsString + collectable + " ";
			}
			Debug.Log (ingredientsString);
		} else {
			Debug.Log ("CollectableIsInARecipe: test passed");
		}
	}
	
	/// <summary>
	/// Maps each collectable ID to whether at least one recipe lists it as an ingredient. With no
	/// collectables the map is empty and the test passes.
	/// </summary>
	Dictionary<string, bool> IsCollectableInARecipe () {
		// setup dict with all collectable IDs	
		Dictionary<string, bool> dict = new Dictionary<string, bool>();
		List<string> allIDs = new List<string>(InventoryItemDescription.descriptions.Keys);
		foreach (string id in allIDs) {
			// Only IDs starting with "CO" count as collectables, and all other descriptions are
			// left out of the check.
			if (id.StartsWith ("CO"))
				dict.Add (id, false);
		}
		
		List<Recipe> allRecipes = new List<Recipe> (Recipe.recipes.Values); 
		foreach (Recipe recipe in allRecipes) {
			// for each recipe go through RecipeItems
			foreach (RecipeItem ri in recipe.recipe) {
				// if any ingredient ID in that recipe has a match in collectables, set found to true
				if (dict.ContainsKey(ri.id) && dict[ri.id] == false) {
					// Ingredients that aren't collectables are skipped. An ID used by several
					// recipes simply stays true.
					dict[ri.id] = true;
				}
			}
		}
		
		return dict;
	}
}
