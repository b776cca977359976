/*
 * Registers builders for scenes 0, 1 and 4 with Engine. Scene 0 gets a lone GameLoader object, and
 * scenes 1 and 4 share one cave build, with 4 adding a Tutorial object. The cave build creates the
 * Garden and UI objects inactive, adds their components and wires the references between them, and
 * only then activates them. That way their components wake with the references already set.
 */
using UnityEngine;

// Does Unity's part for the scenes: the scene files are not written, so scenes 0, 1 and 4 are built here in code,
// holding what the scene files would hold.
public static class Scenes
{
    public static void Register()
    {
        Engine.RegisterScene(0, BuildLoader);
        // The delegates drop Engine's arguments, if it passes any, and pick the tutorial flag per
        // scene.
        Engine.RegisterScene(1, delegate { BuildCave(false); });
        Engine.RegisterScene(4, delegate { BuildCave(true); });
    }

    static void BuildLoader()
    {
        new GameObject("GameLoader").AddComponent<GameLoader>();
    }

    static void BuildCave(bool tutorial)
    {
        new GameObject("CandyCave").AddComponent<CandyCave>();
        new GameObject("CandyCaveNet").AddComponent<CandyCaveNet>();

        GameObject gardenObject = new GameObject("Garden");
        // Kept inactive so Garden and World do not wake before PlayerPrefab, MainPlayer and
        // UIScripts are assigned below.
        gardenObject.SetActive(false);
        Garden garden = gardenObject.AddComponent<Garden>();
        gardenObject.AddComponent<World>();
        // The inactive player is the template for other players; the active one is the local
        // player and is live from the start.
        garden.PlayerPrefab = BuildPlayer(false);
        garden.MainPlayer = BuildPlayer(true).GetComponent<Player>();

        GameObject ui = new GameObject("UI");
        ui.SetActive(false);
        ui.AddComponent<InventoryUI>();
        ui.AddComponent<InGameHomeButton>();
        ui.AddComponent<InGameTopMenuUI>();
        ui.AddComponent<InGameUI>();
        ui.AddComponent<LevelUpUI>();
        ui.AddComponent<DeathUI>();
        ui.AddComponent<BankUI>();
        garden.UIScripts = ui;

        // Garden is activated before the UI, so Garden and World wake before the UI components do.
        gardenObject.SetActive(true);
        ui.SetActive(true);

        if (tutorial)
        {
            new GameObject("Tutorial").AddComponent<Tutorial>();
        }
    }

    // A player: a root tagged "Player" with a collider and Player, a body child, and a stench trigger child.
    static GameObject BuildPlayer(bool active)
    {
        GameObject root = new GameObject("Player");
        // Kept inactive while children are added, so Player wakes with body already assigned.
        root.SetActive(false);
        root.tag = "Player";
        BoxCollider box = root.AddComponent<BoxCollider>();
        box.size = new Vector3(1, 2, 1);
        box.center = new Vector3(0, 1, 0);
        Player player = root.AddComponent<Player>();

        GameObject body = new GameObject("Body");
        body.transform.parent = root.transform;
        player.body = body.AddComponent<PlayerBody>();

        GameObject stench = new GameObject("Stench");
        stench.tag = "PlayerStench";
        stench.transform.parent = root.transform;
        SphereCollider sphere = stench.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = 4;

        // Only the local player is switched on; the template stays inactive.
        root.SetActive(active);
        return root;
    }
}
