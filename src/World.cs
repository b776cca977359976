/*
 * Builds the level's objects in code and keeps them matched between peers. Generate lays the
 * ground, gate area and effect from a seed on every peer. On the local authority only, it then
 * places enemies and fixtures. Each object is made inactive by Create, given components by a Build
 * method and entered into the actor table by Register under its encoded network id. GetActors
 * encodes that table for sending, and UpdateActors applies a received table, building, decoding or
 * destroying actors so every peer holds the same ids.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class World : MonoBehaviour {
	/// <summary>
	/// Ground sits on layer 8 and blocking objects on layer 9. The raycast and enemy masks are
	/// built from these as 1 &lt;&lt; 8 = 256 and 1 &lt;&lt; 9 = 512.
	/// </summary>
	const int walkable = 8;
	const int unwalkable = 9;

	public int level = 0;

	// encoded network id -> Enemy (a missing id gives null)
	public Hashtable enemyLookup = new Hashtable();

	/// <summary>
	/// Every registered actor, keyed by encoded network id. GetActors sends exactly this table, so
	/// objects built without Register, such as projectiles, never travel.
	/// </summary>
	Dictionary<string, ITransmittable> actors = new Dictionary<string, ITransmittable>();
	/// <summary>
	/// Kept from Generate so that gates built later share this one unwalkable area. That includes
	/// gates rebuilt from a world message on a peer that is not the authority.
	/// </summary>
	GameObject gateArea;
	GameObject effect;

	// Builds the level: the same ground on every peer from seed and level, the actors where this is the local authority.
	public void Generate(int seed, int level) {
		// -1 asks for the next level, e.g. 4 after level 3.
		if (level == -1) {
			level = this.level + 1;
		}
		this.level = level;
		// Unity's Destroy takes effect at the end of the frame, so old children linger briefly.
		// The tables are cleared at once so their ids stop resolving.
		foreach (Transform t in this.transform) {
			Destroy(t.gameObject);
		}
		this.actors.Clear();
		this.enemyLookup.Clear();

		// Seeding with seed and level gives every peer the same draws, e.g. seed 5 at level 2
		// seeds 157. The gate position depends on this, and the authority's enemy draws continue
		// the same sequence.
		System.Random random = new System.Random(seed * 31 + level);
		this.Create("Ground", new Vector3(0, -1, 0), walkable, new Vector3(60, 1, 60), false).SetActive(true);
		// Next excludes its upper bound, so the gate lands at x from -10 to 10 and z from 10 to
		// 15.
		Vector3 gatePosition = new Vector3(random.Next(-10, 11), 0, random.Next(10, 16));
		this.gateArea = this.Create("GateArea", gatePosition, unwalkable, new Vector3(4, 2, 1), false);
		this.gateArea.SetActive(true);
		// Size zero means no collider. This inactive object carries SelfDestruct and is handed to
		// enemies and candy as their effect.
		this.effect = this.Create("Effect", Vector3.zero, 0, Vector3.zero, false);
		this.effect.AddComponent<SelfDestruct>();

		if (!CandyCave.IsAuthority()) {
			return;
		}

		Enemy.InitStats();
		List<string> kinds = new List<string>();
		string boss = null;
		foreach (DictionaryEntry entry in Enemy.GetEnemyStats()) {
			// Convert.ToBoolean turns a missing flag (null) into false.
			if (System.Convert.ToBoolean(((Hashtable)entry.Value)["isBoss"])) {
				boss = (string)entry.Key;
			} else {
				kinds.Add((string)entry.Key);
			}
		}
		// Hashtable order is not fixed, so sorting makes the pick below depend only on the names.
		kinds.Sort();
		// 3 + level enemies, capped at 8: level 2 gives 5, and level 5 and up give 8.
		int count = Mathf.Min(3 + level, 8);
		for (int i = 0; i < count; i++) {
			// On levels 0, 3, 6 and so on, the first enemy is the boss. The rest rotate through
			// the sorted kinds: with 4 kinds at level 1, enemies 0 to 3 get kinds 1, 2, 3, 0.
			string kind = (i == 0 && boss != null && level % 3 == 0) ? boss : kinds[(i + level) % kinds.Count];
			// A random angle and a distance of 12 to 24 units put each enemy on a ring around the
			// origin.
			Vector3 position = this.Direction((float)(random.NextDouble() * 2 * System.Math.PI)) * (12 + (float)random.NextDouble() * 12);
			this.Register(this.BuildEnemy(position, kind), null);
		}

		// Two buttons stand 3 units either side of the gate and 4 units nearer, and the switch
		// stands 6 to the right. The ids they get on registration are handed to the gate.
		List<string> buttons = new List<string> {
			this.BuildFixture(12, gatePosition + new Vector3(-3, 0, -4), null).GetEncodedNetworkID(),
			this.BuildFixture(12, gatePosition + new Vector3(3, 0, -4), null).GetEncodedNetworkID()
		};
		string gateSwitch = this.BuildFixture(11, gatePosition + new Vector3(6, 0, -2), null).GetEncodedNetworkID();
		this.BuildGate(gatePosition, null, buttons, gateSwitch);
		this.BuildFixture(13, new Vector3(-6, 0, 4), null);
		this.BuildFixture(14, new Vector3(8, 0, -8), null);
	}

	public RaycastHit GetInfoAtPoint(Vector3 point) {
		RaycastHit hit;
		// Casts from 5 units above the point straight down for 20 units, hitting only the walkable
		// layer. With nothing below, the result is the default struct, whose collider is null.
		Physics.Raycast(point + Vector3.up * 5.0F, -Vector3.up, out hit, 20.0F, 1 << walkable);
		return hit;
	}

	public T GetActor<T>(string encodedNetworkID) where T : class {
		ITransmittable actor;
		// A null id, an unknown id, or an actor of another type (through the as cast) all give
		// null.
		if (encodedNetworkID != null && this.actors.TryGetValue(encodedNetworkID, out actor)) {
			return actor as T;
		}
		return null;
	}

	public Enemy GetEnemy(string encodedNetworkID) {
		return this.GetActor<Enemy>(encodedNetworkID);
	}

	public Dictionary<string, object> GetActors() {
		Dictionary<string, object> encoded = new Dictionary<string, object>();
		foreach (KeyValuePair<string, ITransmittable> pair in this.actors) {
			// Unity's equality treats a destroyed component as null, so destroyed actors still in
			// the table are left out.
			if ((pair.Value as MonoBehaviour) != null) {
				encoded.Add(pair.Key, pair.Value.Encode());
			}
		}
		return encoded;
	}

	// Applies the local authority's "world" message: decodes known actors, builds missing ones, removes unlisted ones.
	public void UpdateActors(Dictionary<string, object> worldMessage) {
		// The same data builds a missing actor and is then decoded into it, so a new actor gets
		// its full state at once.
		Dictionary<string, object> listed = (Dictionary<string, object>)worldMessage["actors"];
		foreach (KeyValuePair<string, object> pair in listed) {
			Dictionary<string, object> data = (Dictionary<string, object>)pair.Value;
			ITransmittable actor;
			if (!this.actors.TryGetValue(pair.Key, out actor)) {
				actor = this.Build(pair.Key, data);
			}
			// Build gives null for an unknown enemy or type. Such an entry stays unregistered and
			// is tried again with the next message.
			if (actor != null) {
				actor.Decode(data);
			}
		}
		// The keys are copied because DestroyActor removes entries from the dictionary, and
		// changing it while enumerating it would throw.
		foreach (string id in new List<string>(this.actors.Keys)) {
			if (!listed.ContainsKey(id)) {
				this.DestroyActor(this.actors[id]);
			}
		}
	}

	public void DestroyActor(ITransmittable actor) {
		this.Unregister(actor.GetEncodedNetworkID());
		actor.RemoveSelf();
	}

	/// <summary>
	/// Drops the enemy from both tables only; the object itself is not removed here.
	/// </summary>
	public void RemoveEnemy(Enemy enemy) {
		this.Unregister(enemy.GetEncodedNetworkID());
	}

	// Rolls the drop list: candy flies out as Collectables, other items become item objects.
	public void Drop(Vector3 position, ItemCollections drops) {
		// Only the authority rolls drops. The candy and items it makes reach other peers through
		// the world message.
		if (!CandyCave.IsAuthority()) {
			return;
		}
		DropsList list = DropsList.Lookup(drops);
		if (list == null) {
			return;
		}
		foreach (KeyValuePair<string, float> item in list.items) {
			// The fractional part is the chance of one more: 5.5 gives 5 or, half the time, 6, and
			// 0.5 gives 0 or 1.
			int count = (int)item.Value;
			if (Random.value < item.Value - count) {
				count++;
			}
			for (int i = 0; i < count; i++) {
				// Each drop goes 1 to 2.5 units in a random direction. Candy is built at the
				// position and flies there, while other items appear at the end point with owner
				// 0.
				Vector3 direction = this.Direction(Random.Range(0, 2 * Mathf.PI));
				float distance = Random.Range(1.0F, 2.5F);
				if (item.Key == "candy") {
					this.BuildCollectable(position, null).SetDestination(direction, distance);
				} else {
					this.SpawnItem(position + direction * distance, item.Key, new Dictionary<string, object>(), 0);
				}
			}
		}
	}

	public Transform SpawnChest(Vector3 position, Quaternion rotation, string prefabName) {
		Transform chest = ((Chest)this.BuildFixture(4, position, null)).transform;
		chest.rotation = rotation;
		return chest;
	}

	public void SpawnItem(Vector3 position, string itemID, Dictionary<string, object> data, int ownerNetworkID) {
		InventoryItemObject item = (InventoryItemObject)this.BuildFixture(3, position, null);
		item.itemID = itemID;
		item.data = data;
		item.ownerNetworkID = ownerNetworkID;
	}

	public void SpawnEnemy(Vector3 position, string enemyName, Object spawner, bool generateId, float range) {
		// The offset lies within range units on the ground plane; the circle's y is used as z.
		Vector2 offset = Random.insideUnitCircle * range;
		Enemy enemy = this.BuildEnemy(position + new Vector3(offset.x, 0, offset.y), enemyName);
		// Without generateId the enemy is only activated and never enters the tables, so it is not
		// sent to other peers.
		if (enemy != null && generateId) {
			this.Register(enemy, null);
		} else if (enemy != null) {
			enemy.gameObject.SetActive(true);
		}
	}

	// A named (item) projectile hurts enemies, an unnamed (enemy) one hurts players.
	public void SpawnProjectile(Vector3 from, Vector3 to, float arc, float attack, Object owner = null, string projectileName = null) {
		// Never registered, so each peer sees only the projectiles it spawns. Its only collider is
		// the 0.3 radius trigger sphere.
		Projectile projectile = this.Prepare<Projectile>(projectileName ?? "Projectile", from, 0, Vector3.zero, false);
		this.AddTrigger(projectile.gameObject, 0.3F);
		projectile.Launch(from, to, arc, attack, projectileName != null);
		projectile.gameObject.SetActive(true);
	}

	void Unregister(string encodedNetworkID) {
		// Null is skipped because both Dictionary.Remove and Hashtable.Remove throw on a null key.
		if (encodedNetworkID != null) {
			this.actors.Remove(encodedNetworkID);
			this.enemyLookup.Remove(encodedNetworkID);
		}
	}

	// Activates a built actor, gives it its network id (a new one when id is null) and registers it.
	T Register<T>(T actor, string id) where T : MonoBehaviour, ITransmittable {
		// Activation comes first, so the component's Awake and OnEnable run before any network id
		// is set.
		actor.gameObject.SetActive(true);
		if (id == null) {
			actor.GenerateNetworkID();
		} else {
			actor.SetEncodedNetworkID(id);
		}
		// Assigning through the indexer lets a repeated id replace the earlier actor instead of
		// throwing as Add would.
		this.actors[actor.GetEncodedNetworkID()] = actor;
		if (actor is Enemy) {
			this.enemyLookup[actor.GetEncodedNetworkID()] = actor;
		}
		return actor;
	}

	// Builds a missing actor from its "@" type and data.
	ITransmittable Build(string id, Dictionary<string, object> data) {
		// Unboxing needs exactly boxed floats for x, y and z and boxed ints for "@" and "id"; any
		// other numeric type throws.
		Vector3 position = new Vector3((float)data["x"], (float)data["y"], (float)data["z"]);
		// Codes 1 (enemy), 2 (candy) and 10 (button gate) are built here. Everything else goes to
		// BuildFixture, which gives null for unknown codes.
		switch ((int)data["@"]) {
		case 1:
			Enemy enemy = this.BuildEnemy(position, this.EnemyName((int)data["id"]));
			return enemy == null ? null : this.Register(enemy, id);
		case 2:
			Collectable candy = this.BuildCollectable(position, id);
			// "a" is an angle in radians; candy carrying it flies 1.75 units that way.
			if (data.ContainsKey("a")) {
				candy.SetDestination(this.Direction((float)data["a"]), 1.75F);
			}
			return candy;
		case 10:
			List<string> buttons = new List<string>();
			// "t" holds the button ids and "m" the switch id, the same ids Generate handed to the
			// gate.
			foreach (object button in (IEnumerable)data["t"]) {
				buttons.Add((string)button);
			}
			return this.BuildGate(position, id, buttons, (string)data["m"]);
		}
		return this.BuildFixture((int)data["@"], position, id);
	}

	/// <summary>
	/// Items, chests, switches and buttons are triggers on layer 0. Blocks and locked gates are
	/// solid boxes on the unwalkable layer.
	/// </summary>
	ITransmittable BuildFixture(int type, Vector3 position, string id) {
		switch (type) {
		case 3:
			return this.Register(this.Prepare<InventoryItemObject>("Item", position, 0, Vector3.one, true), id);
		case 4:
			return this.Register(this.Prepare<Chest>("BigChest", position, 0, new Vector3(1.5F, 1, 1.5F), true), id);
		case 11:
			return this.Register(this.Prepare<Switch>("Switch", position, 0, Vector3.one, true), id);
		case 12:
			return this.Register(this.Prepare<Button>("Button", position, 0, new Vector3(1.5F, 1, 1.5F), true), id);
		case 13:
			return this.Register(this.Prepare<Block>("Block", position, unwalkable, Vector3.one, false), id);
		case 14:
			return this.Register(this.Prepare<LockedGate>("LockedGate", position, unwalkable, new Vector3(3, 2, 1), false), id);
		}
		return null;
	}

	string EnemyName(int id) {
		Enemy.InitStats();
		foreach (DictionaryEntry entry in Enemy.GetEnemyStats()) {
			// Convert.ToInt32 accepts whatever numeric type the stats hold; a number no entry
			// matches gives null.
			if (System.Convert.ToInt32(((Hashtable)entry.Value)["id"]) == id) {
				return (string)entry.Key;
			}
		}
		return null;
	}

	// An inactive enemy of enemies.json's class for enemyID, with its body, effect, sounds and masks.
	Enemy BuildEnemy(Vector3 position, string enemyID) {
		Enemy.InitStats();
		// The Hashtable indexer gives null for a missing name. Null itself is checked first
		// because the indexer throws on a null key.
		Hashtable entry = enemyID == null ? null : (Hashtable)Enemy.GetEnemyStats()[enemyID];
		if (entry == null) {
			CandyCave.Log("Unknown enemy: " + enemyID);
			return null;
		}
		GameObject o = this.Create(enemyID, position, 0, Vector3.one, false);
		o.tag = "Enemy";
		Enemy enemy;
		// Any class value not listed gives a plain Enemy.
		switch ((string)entry["class"]) {
		case "Gargoyle":
			enemy = o.AddComponent<Gargoyle>();
			break;
		case "ExplosiveCupcake":
			enemy = o.AddComponent<ExplosiveCupcake>();
			break;
		case "Ghost":
			Ghost ghost = o.AddComponent<Ghost>();
			ghost.OnStealSound = this.Sound(enemyID + "StealSound");
			enemy = ghost;
			break;
		default:
			enemy = o.AddComponent<Enemy>();
			break;
		}
		enemy.EnemyID = enemyID;
		enemy.animationName = enemyID;
		enemy.body = this.Child("Body", o);
		// Clips are named id + "_" + state, e.g. "X_death". Death lasts 1.3 s and every other
		// state 0.6 s.
		this.Animate(enemy.body, enemyID + "_", "idle", "walk", "run", "attack", "hit", "death", "startle", "alert");
		enemy.OnDeathEffect = this.effect;
		enemy.OnAttackSound = this.Sound(enemyID + "AttackSound");
		enemy.OnDeathSound = this.Sound(enemyID + "DeathSound");
		enemy.OnAlertSound = this.Sound(enemyID + "AlertSound");
		enemy.walkableMask = 1 << walkable;
		enemy.unwalkableMask = 1 << unwalkable;
		return enemy;
	}

	Collectable BuildCollectable(Vector3 position, string id) {
		// Size zero skips the box, leaving the 0.5 radius trigger sphere as its only collider.
		GameObject o = this.Create("Candy", position, 0, Vector3.zero, false);
		o.tag = "Collectable";
		this.AddTrigger(o, 0.5F);
		Collectable candy = o.AddComponent<Collectable>();
		candy.body = this.Child("Body", o).transform;
		candy.shadow = this.Child("Shadow", o).transform;
		candy.onDrop = this.Clip("ItemDrop", 0.8F);
		candy.onFallThrough = this.Clip("ItemFallThrough", 0.8F);
		candy.onCollectEffect = this.effect;
		return this.Register(candy, id);
	}

	ButtonGate BuildGate(Vector3 position, string id, List<string> buttons, string gateSwitch) {
		ButtonGate gate = this.Prepare<ButtonGate>("ButtonGate", position, 0, Vector3.zero, false);
		gate.animationName = "Gate";
		gate.leftGate = this.Child("LeftGate", gate.gameObject);
		gate.rightGate = this.Child("RightGate", gate.gameObject);
		this.Animate(gate.leftGate, "GateLeft", "Open", "Close");
		this.Animate(gate.rightGate, "GateRight", "Open", "Close");
		gate.unwalkableArea = this.gateArea;
		// Init receives the gate after registration, with its id set, along with the button and
		// switch ids.
		this.Register(gate, id).Init(buttons, gateSwitch);
		return gate;
	}

	T Prepare<T>(string name, Vector3 position, int layer, Vector3 size, bool trigger) where T : MonoBehaviour {
		return this.Create(name, position, layer, size, trigger).AddComponent<T>();
	}

	// An inactive level object under Garden, with a box collider of that size (none for zero) standing on its position.
	GameObject Create(string name, Vector3 position, int layer, Vector3 size, bool trigger) {
		GameObject o = new GameObject(name);
		// Kept inactive while components are added, so Unity holds back their Awake until the
		// object is activated.
		o.SetActive(false);
		// Parenting under this transform lets Generate's loop destroy it with the level.
		o.transform.parent = this.transform;
		o.transform.position = position;
		o.layer = layer;
		if (size != Vector3.zero) {
			BoxCollider box = o.AddComponent<BoxCollider>();
			box.size = size;
			// Centred at half the height so the bottom face lies at the position: size (4, 2, 1)
			// spans y 0 to 2 above it.
			box.center = new Vector3(0, size.y / 2, 0);
			box.isTrigger = trigger;
		}
		return o;
	}

	GameObject Child(string name, GameObject parent) {
		GameObject o = new GameObject(name);
		o.transform.parent = parent.transform;
		o.transform.localPosition = Vector3.zero;
		o.AddComponent<MeshRenderer>();
		return o;
	}

	void AddTrigger(GameObject o, float radius) {
		SphereCollider sphere = o.AddComponent<SphereCollider>();
		sphere.isTrigger = true;
		sphere.radius = radius;
	}

	void Animate(GameObject o, string prefix, params string[] names) {
		Animation animation = o.AddComponent<Animation>();
		foreach (string clipName in names) {
			animation.AddClip(this.Clip(prefix + clipName, clipName == "death" ? 1.3F : 0.6F), prefix + clipName);
		}
	}

	AnimationClip Clip(string name, float length) {
		AnimationClip clip = new AnimationClip();
		clip.name = name;
		// A flat zero curve on localPosition.y gives a clip exactly length seconds long that does
		// not move the object.
		clip.SetCurve("", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0, 0, length, 0));
		return clip;
	}

	AudioClip Sound(string name) {
		// Gives null, through the as cast, when no clip of that name loads.
		return Resources.Load(name, typeof(AudioClip)) as AudioClip;
	}

	Vector3 Direction(float angle) {
		// Angle in radians on the ground plane: 0 gives (1, 0, 0) and pi/2 gives (0, 0, 1).
		return new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
	}
}
