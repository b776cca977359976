/*
 * Reads stats from a table through Convert, so numbers may be stored as any convertible type. A
 * missing key reads as null and gives 0 or false, and null data leaves every field at its default.
 */
using System;
using System.Collections;

public class Stats {
    public int id;
    public float health;
    public float speed;
    public float attack;
    public float range;
    public bool isHostile;
    public bool isBoss;
    public ItemCollections drops;

    public Stats(Hashtable data){
        if (data == null){ return; }
        this.id = Convert.ToInt32(data["id"]);
        this.health = Convert.ToSingle(data["health"]);
        this.speed = Convert.ToSingle(data["speed"]);
        this.attack = Convert.ToSingle(data["attack"]);
        this.range = Convert.ToSingle(data["range"]);
        this.isHostile = Convert.ToBoolean(data["isHostile"]);
        this.isBoss = Convert.ToBoolean(data["isBoss"]);
        if (data["drops"] != null){
            // An unknown name makes Enum.Parse throw.
            this.drops = (ItemCollections)Enum.Parse(typeof(ItemCollections), (string)data["drops"]);
        }
    }
}
