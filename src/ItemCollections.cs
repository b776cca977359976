// The drop lists of chestDrops.json; each name is a key there.
public enum ItemCollections
{
    Common,
    Rare,
    Boss
}
