/*
 * Keeps one persistent game object and reaches it through static methods. Awake keeps the first
 * instance, builds the saved Identity and the per-game collections, and destroys any later copy.
 * Nearly every static method reads `instance`, so they need Awake to have run first; the sound and
 * music getters are the exceptions. Every wallet, checkpoint and settings change is saved at once
 * and reported through the IntEvents. The lifecycle hooks start the clock, tick the forge each
 * second, and forward quit and pause to Garden and CandyCaveNet in a fixed order.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using JSONEncoderDecoder;

// The game's main object (scene 1, kept across scenes): the player's identity, wallet and settings, the players in
// the level, run stats, the inventory and forge, and the wiring of the clock and of quit/pause to the network.
public class CandyCave : MonoBehaviour
{
    public const int version = 1;

    public static string persistentDataPath;
    public static CandyCave instance;
    public static PopUp popUp;

    public static IntEvent onGemChange = new IntEvent();
    public static IntEvent onCandyChange = new IntEvent();
    public static IntEvent onPlayersChange = new IntEvent();
    public static IntEvent onLevelChange = new IntEvent();

    public static Player mainPlayer;
    public static int candySound = 1;
    public static bool connected = false;

    public static int candyEarnedThisRun = 0;
    public static int enemiesDefeatedThisRun = 0;
    public static int candyEarnedThisLevel = 0;
    public static int enemiesDefeatedThisLevel = 0;
    public static int peakPlayersThisRun = 0;
    public static double runStartTime = 0;

    /// <summary>
    /// The authority flag that level actors such as Button read to decide whether their own state
    /// wins over received data.
    /// </summary>
    private static bool isAuthority = false;
    private static Action onBackButton;
    private static bool backButtonEnabled = true;
    private static bool notificationPermissionRequested = false;

    public Identity identity;
    public Inventory inventory;
    public RecipeBook recipeBook;
    public Dictionary<int, Player> players;
    public Forge forge;

    private float forgeCheckTime = 0;

    //MonoBehaviour Methods
    /////

    void Awake()
    {
        // The first instance wins. When scene 1 is loaded again, for example by LeaveGame, the new
        // copy destroys itself, so the kept wallet, players and inventory survive.
        if (instance == null)
        {
            instance = this;
            // Set before Identity is built, because Identity's constructor builds its file path
            // from this value; a path assigned before Awake is kept.
            if (persistentDataPath == null)
            {
                persistentDataPath = Application.persistentDataPath;
            }
            identity = new Identity();
            players = new Dictionary<int, Player>();
            inventory = new Inventory();
            recipeBook = new RecipeBook();
            forge = new Forge();
            popUp = new PopUp();
            DontDestroyOnLoad(gameObject);
        }
        else Destroy(gameObject);
    }

    void Start()
    {
        // The guard keeps a duplicate from adding a second Clock. CandyCaveNet.instance must
        // already exist when this runs.
        if (instance == this)
        {
            Clock clock = CandyCaveNet.instance.gameObject.AddComponent<Clock>();
            CandyCaveNet.instance.clock = clock;
            clock.Init();
        }
    }

    void Update()
    {
        if (instance == this)
        {
            // Time piles up across frames and is reset to zero, not reduced by one, so any
            // overshoot is dropped. With 0.3 s frames the count goes 0.3, 0.6, 0.9, 1.2, then the
            // forge is checked and the count returns to 0.
            forgeCheckTime += Time.deltaTime;
            if (forgeCheckTime >= 1)
            {
                forgeCheckTime = 0;
                forge.CheckForgeTimers();
            }
        }
    }

    void OnLevelWasLoaded(int level)
    {
        if (instance == this)
        {
            StartCoroutine(ResubscribeClock());
        }
    }

    // CandyCaveNet drops every subscription on a level load; the clock subscribes again a frame later.
    IEnumerator ResubscribeClock()
    {
        yield return null;
        // Either object may be gone by the next frame, so both are checked before subscribing.
        if (CandyCaveNet.instance != null && CandyCaveNet.instance.clock != null)
        {
            CandyCaveNet.instance.clock.SubscribeToClockEvents();
        }
    }

    void OnApplicationQuit()
    {
        if (instance == this)
        {
            // Garden says "disconnect" while the network is still up.
            if (Garden.instance != null)
            {
                Garden.instance.OnQuit();
            }
            if (CandyCaveNet.instance != null)
            {
                CandyCaveNet.instance.OnQuit();
            }
        }
    }

    void OnApplicationPause(bool paused)
    {
        if (instance == this)
        {
            // Pausing stops Garden before the network. Resuming runs in the reverse order, so the
            // network is back before Garden resumes.
            if (paused)
            {
                if (Garden.instance != null)
                {
                    Garden.instance.OnPause();
                }
                if (CandyCaveNet.instance != null)
                {
                    CandyCaveNet.instance.OnPause();
                }
            }
            else
            {
                if (CandyCaveNet.instance != null)
                {
                    CandyCaveNet.instance.OnResume();
                }
                if (Garden.instance != null)
                {
                    Garden.instance.OnResume();
                }
            }
        }
    }

    //Game
    /////

    public static void Log(object msg)
    {
        Debug.Log(msg);
    }

    public static World world
    {
        get { return GetWorld(); }
    }

    public static World GetWorld()
    {
        // Null whenever no Garden exists, for example outside a level.
        return (Garden.instance != null) ? Garden.instance.GetWorld() : null;
    }

    public static void SetAuthority(bool isLocalAuthority)
    {
        isAuthority = isLocalAuthority;
    }

    public static bool IsAuthority()
    {
        return isAuthority;
    }

    /// <summary>
    /// Only raises Garden's flag; the update itself is sent later by Garden. Without a Garden the
    /// request is lost.
    /// </summary>
    public static void DoPublishUpdate()
    {
        if (Garden.instance != null)
        {
            Garden.instance.doPublishUpdate = true;
        }
    }

    public static void LevelUp(int level)
    {
        instance.identity.checkpoint = level;
        instance.identity.Save();
        onLevelChange.Invoke(level);
    }

    public static int GetCheckpoint()
    {
        return instance.identity.checkpoint;
    }

    public static void LeaveGame()
    {
        if (Garden.instance != null)
        {
            Garden.instance.LeaveGame();
        }
        // Scene 1 is where this object comes from; Awake destroys the fresh copy the load creates.
        Application.LoadLevel(1);
    }

    public static Hashtable LoadResourceTable(string name)
    {
        TextAsset asset = Resources.Load(name) as TextAsset;
        // Null both when the resource is missing and when its JSON does not decode to a Hashtable
        // at the top level.
        return (asset != null) ? JSON.JsonDecode(asset.text) as Hashtable : null;
    }

    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, bool parentToLevel = true)
    {
        // No prefab is loaded: an empty object named prefabName is placed and given SelfDestruct.
        // When parented to Garden it moves with the level object.
        GameObject effect = new GameObject(prefabName);
        effect.transform.position = position;
        effect.transform.rotation = rotation;
        effect.AddComponent<SelfDestruct>();
        if (parentToLevel && Garden.instance != null)
        {
            effect.transform.parent = Garden.instance.transform;
        }
        return effect;
    }

    //Sound
    /////

    public static void PlayAudio(string name)
    {
        PlayAudio(name, Vector3.zero);
    }

    public static void PlayAudio(string name, Vector3 position)
    {
        // A null name or sound turned off plays nothing.
        if (name != null && GetSFXSetting())
        {
            AudioSource.PlayClipAtPoint(Resources.Load(name, typeof(AudioClip)) as AudioClip, position);
        }
    }

    public static void PlayAudio(AudioClip clip, Vector3 position)
    {
        if (clip != null && GetSFXSetting())
        {
            AudioSource.PlayClipAtPoint(clip, position);
        }
    }

    public static void SetSound(bool on)
    {
        instance.identity.sound = on;
        instance.identity.Save();
    }

    public static void SetMusic(bool on)
    {
        instance.identity.music = on;
        instance.identity.Save();
        // Turning music off stops the source but keeps currentTrack. Turning it back on restarts
        // that track from the start with a fade.
        if (on && MusicController.currentTrack != null)
        {
            MusicController.FadeMusicIn(MusicController.currentTrack);
        }
        else if (!on && MusicController.source != null)
        {
            MusicController.source.Stop();
        }
    }

    public static bool GetSFXSetting()
    {
        // True when no instance exists yet, so sound and music default to on.
        return instance == null || instance.identity.sound;
    }

    public static bool GetMusicSetting()
    {
        return instance == null || instance.identity.music;
    }

    //Players
    /////

    public static Player LookupPlayer(int networkID)
    {
        Player player;
        // TryGetValue leaves player null for an unknown ID, so callers get null rather than an
        // exception.
        instance.players.TryGetValue(networkID, out player);
        return player;
    }

    public static bool HasPlayer(int networkID)
    {
        return instance.players.ContainsKey(networkID);
    }

    public static void AddPlayer(int networkID, Player player)
    {
        // The indexer replaces any player already under this ID. The peak only grows: with 3
        // players present and then one removed, it stays 3.
        instance.players[networkID] = player;
        peakPlayersThisRun = Math.Max(peakPlayersThisRun, instance.players.Count);
        onPlayersChange.Invoke(instance.players.Count);
    }

    public static void RemovePlayer(int networkID)
    {
        Player player;
        if (instance.players.TryGetValue(networkID, out player))
        {
            instance.players.Remove(networkID);
            // The main player's object is never destroyed here, only dropped from the dictionary.
            if (player != null && player != mainPlayer)
            {
                Destroy(player.gameObject);
            }
            onPlayersChange.Invoke(instance.players.Count);
        }
    }

    public static void RemoveAllOtherPlayers()
    {
        // Iterates over a copy because RemovePlayer changes the dictionary, which would break a
        // live enumeration.
        foreach (KeyValuePair<int, Player> pair in new List<KeyValuePair<int, Player>>(instance.players))
        {
            if (pair.Value != mainPlayer)
            {
                RemovePlayer(pair.Key);
            }
        }
    }

    public static void ClearPlayerList()
    {
        // Unlike RemovePlayer, this destroys no player objects; it only forgets them.
        instance.players.Clear();
        onPlayersChange.Invoke(0);
    }

    public static void SetMainPlayer(Player player)
    {
        mainPlayer = player;
        // Takes the ID from CandyCaveNet, so the network must be initialized first.
        player.networkID = CandyCaveNet.GetNetworkID();
    }

    //Stats
    /////

    public static void ResetStats()
    {
        runStartTime = CandyCaveNet.GetTime();
        candyEarnedThisRun = 0;
        enemiesDefeatedThisRun = 0;
        candyEarnedThisLevel = 0;
        enemiesDefeatedThisLevel = 0;
        // The peak restarts at the current player count rather than zero.
        peakPlayersThisRun = instance.players.Count;
    }

    public static void AddToEnemyDefeatedStat(int count)
    {
        enemiesDefeatedThisRun += count;
        enemiesDefeatedThisLevel += count;
    }

    //Wallet
    /////

    public static void EarnCandy(int amount)
    {
        candyEarnedThisRun += amount;
        candyEarnedThisLevel += amount;
        // Saved on every call, so a crash loses no earned candy.
        instance.identity.candy += amount;
        instance.identity.Save();
        onCandyChange.Invoke(instance.identity.candy);
    }

    public static bool CanAffordGems(int amount)
    {
        return instance.identity.gems >= amount;
    }

    public static bool SpendGems(int amount)
    {
        // Spending more than the balance changes nothing and fires no event.
        if (!CanAffordGems(amount))
        {
            return false;
        }
        instance.identity.gems -= amount;
        instance.identity.Save();
        onGemChange.Invoke(instance.identity.gems);
        return true;
    }

    // Gems are bought in the premium bank; billing is absent here, so the bank opens and closes but sells nothing.
    public static bool OpenPremiumBank()
    {
        // Without a BankUI in the scene, this returns false and opens nothing.
        return BankUI.instance != null && BankUI.instance.Open();
    }

    public static void ClosePremiumBank()
    {
        if (BankUI.instance != null)
        {
            BankUI.instance.Close();
        }
    }

    //Items
    /////

    public static bool PickupItem(InventoryItem item)
    {
        return instance.inventory.Add(item);
    }

    //Device
    /////

    public static void SetOnBackButton(Action cb)
    {
        onBackButton = cb;
    }

    public static void DisableBackButton()
    {
        backButtonEnabled = false;
    }

    public static void EnableBackButton()
    {
        backButtonEnabled = true;
    }

    public static void RequestNotificationPermission()
    {
        // Logs only on the first call; later calls do nothing.
        if (!notificationPermissionRequested)
        {
            notificationPermissionRequested = true;
            Log("Notification permission requested");
        }
    }
}
