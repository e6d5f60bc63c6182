// Stand-in for the game's own start-up and level content, which is not rebuilt: the objects that
// live across scenes (game manager, hero, cameras, pause menu, inventory with the map) and three
// small rooms, each with one bench over a strip of ground. The host example and the tests boot it.
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameWorld
{
    /// <summary>Room name, bench position and map zone of each room.</summary>
    public static readonly (string Scene, Vector3 Bench)[] Rooms =
    {
        ("Town", new Vector3(12f, 4f, 0f)),
        ("Caves_01", new Vector3(-6f, 2.5f, 0f)),
        ("Forest_02", new Vector3(30f, 8f, 0f)),
    };

    /// <summary>Builds the lasting objects and registers the rooms; LoadScene then enters one.</summary>
    public static void Boot()
    {
        foreach (var room in Rooms)
        {
            var bench = room.Bench;
            SceneManager.RegisterScene(room.Scene, () => BuildRoom(bench));
        }

        var gm = Lasting("_GameManager").AddComponent<GameManager>();
        gm.inventoryFSM = gm.gameObject.AddComponent<PlayMakerFSM>();
        gm.playerData.profileID = 1;
        gm.profileID = 1;
        Lasting("Knight").AddComponent<HeroController>();

        var cameras = Lasting("_GameCameras").AddComponent<GameCameras>();
        var main = new GameObject("MainCamera") { tag = "MainCamera" };
        main.transform.SetParent(cameras.transform, false);
        main.AddComponent<Camera>().orthographic = true;
        cameras.hudCamera = Child(cameras.gameObject, "HudCamera").AddComponent<Camera>();
        cameras.hudCamera.orthographic = true;
        cameras.cameraTarget = Child(cameras.gameObject, "CameraTarget").AddComponent<CameraTarget>();

        BuildPauseMenu();
        BuildInventory();
    }

    private static GameObject Lasting(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, bool ui = false)
    {
        var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void BuildRoom(Vector3 benchPosition)
    {
        var bench = new GameObject("Bench");
        bench.transform.position = benchPosition;
        bench.AddComponent<RestBench>();
        bench.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(32, 16), new Rect(0, 0, 32, 16), new Vector2(0.5f, 0.5f), 16f);
        Child(bench, "RestBench").AddComponent<RespawnMarker>().respawnFacingRight = true;
        var ground = new GameObject("Ground") { layer = 8 };
        ground.transform.position = benchPosition + new Vector3(0f, -1f, 0f);
        ground.AddComponent<BoxCollider2D>().size = new Vector2(40f, 1f);
    }

    private static void BuildPauseMenu()
    {
        var ui = Lasting("_UIManager").AddComponent<UIManager>();
        var canvas = Child(ui.gameObject, "UICanvas", true);
        canvas.AddComponent<Canvas>();
        var screen = Child(canvas, "PauseMenuScreen", true);
        ui.pauseMenuScreen = screen.AddComponent<MenuScreen>();
        var list = screen.AddComponent<MenuButtonList>();
        var controls = Child(Child(screen, "Container", true), "Controls", true);
        controls.AddComponent<VerticalLayoutGroup>();
        foreach (var name in new[] { "ContinueButton", "OptionsButton" })
        {
            var button = Child(controls, name, true);
            var selectable = button.AddComponent<MenuSelectable>();
            Child(button, "Menu Button Text", true).AddComponent<Text>().text = name;
            list.Add(selectable);
        }
        screen.SetActive(false);
    }

    private static void BuildInventory()
    {
        var inventory = Lasting("Inventory");
        inventory.AddComponent<InventoryPaneList>();
        inventory.AddComponent<InventoryPaneInput>();
        var pane = Child(inventory, "Map Pane");
        var manager = pane.AddComponent<InventoryMapManager>();
        var mapPane = pane.AddComponent<InventoryPane>();
        var mapCamera = Child(pane, "Map Camera").AddComponent<Camera>();
        mapCamera.orthographic = true;
        mapCamera.transform.position = new Vector3(0f, 0f, -10f);
        var root = Child(pane, "Map Root");
        // The map object stays active when the pane closes; its quad closes with the pane.
        var map = Child(inventory, "Game_Map").AddComponent<GameMap>();
        map.SetManager(manager);
        manager.Setup(mapCamera, mapPane);
        foreach (var room in Rooms)
        {
            var pin = Child(Child(Child(map.gameObject, room.Scene).AddComponent<GameMapScene>().gameObject, "Pin Layout"), "Bench Pin");
            pin.transform.localPosition = room.Bench * 0.1f;
            pin.AddComponent<MapPin>();
        }
        var quad = Child(root, "Game Map Quad").AddComponent<MeshRenderer>();
        Child(root, "Map Render").AddComponent<CameraRenderToMesh>().Setup(mapCamera, mapCamera, quad);
        pane.SetActive(false);
    }
}
