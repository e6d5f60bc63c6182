// Stand-in for the game's own types that BenchScan uses (game manager, player data, hero, cameras,
// map, inventory panes, benches, menus). The game is not rebuilt: these hold plain state and do the
// least that lets the plug-in's code run. Only the members BenchScan calls, plus a few marked
// "stand-in only" that a host uses to set the game up.
using System;
using System.Collections;
using System.Collections.Generic;
using GlobalEnums;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GlobalEnums
{
    public enum GameState { INACTIVE, MAIN_MENU, LOADING, ENTERING_LEVEL, PLAYING, PAUSED, EXITING_LEVEL, CUTSCENE }
    public enum UIState { INACTIVE, MAIN_MENU_HOME, LOADING, CUTSCENE, PLAYING, PAUSED, OPTIONS }
    public enum MapZone { NONE, TOWN, CAVES, FOREST }
    public enum CancelAction { DoNothing, GoToMainMenu, GoToPauseMenu }
}

public class PlayerData
{
    public int profileID = -1;
    public float playTime;
    public bool atBench, isInventoryOpen;
    public int respawnType, tempRespawnType;
    public string respawnScene, respawnMarkerName, tempRespawnScene, tempRespawnMarker;
    public MapZone mapZone;
    public Vector3 hazardRespawnLocation;

    public void ResetTempRespawn()
    {
        tempRespawnScene = null;
        tempRespawnMarker = null;
        tempRespawnType = 0;
    }
}

public class GameManager : MonoBehaviour
{
    public enum SceneLoadVisualizations { Default, Dream }

    public class SceneLoadInfo
    {
        public string SceneName, EntryGateName;
        public bool PreventCameraFadeOut, WaitForSceneTransitionCameraFade, AlwaysUnloadUnusedAssets, IsFirstLevelForPlayer;
        public SceneLoadVisualizations Visualization;
    }

    public static GameManager instance { get; private set; }
    public PlayerData playerData = new PlayerData();
    public int profileID = -1;
    public GameState GameState = GameState.PLAYING;
    public bool RespawningHero;
    public PlayMakerFSM inventoryFSM;
    /// <summary>Stand-in only: what the next SaveGame reports, and how many saves were made.</summary>
    public bool SaveSucceeds = true;
    public int SaveCount;

    private void Awake() { instance = this; }

    public void SetIsInventoryOpen(bool value) => playerData.isInventoryOpen = value;

    public bool IsGamePaused() => GameState == GameState.PAUSED;

    /// <summary>
    /// playSound is ignored here, and the game state, time scale and pause-menu screen all switch
    /// at once, before the single yield.
    /// </summary>
    public IEnumerator PauseGameToggle(bool playSound)
    {
        bool pause = !IsGamePaused();
        GameState = pause ? GameState.PAUSED : GameState.PLAYING;
        Time.timeScale = pause ? 0f : 1f;
        var ui = UIManager.instance;
        if (ui != null)
        {
            ui.uiState = pause ? UIState.PAUSED : UIState.PLAYING;
            if (ui.pauseMenuScreen != null) ui.pauseMenuScreen.gameObject.SetActive(pause);
        }
        yield return null;
    }

    public void SaveGame(Action<bool> callback)
    {
        if (SaveSucceeds) SaveCount++;
        callback?.Invoke(SaveSucceeds);
    }

    /// <summary>Where the hero comes back after death or a load: the saved respawn.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GetRespawnInfo(out string scene, out string marker)
    {
        scene = playerData.respawnScene;
        marker = playerData.respawnMarkerName;
    }

    /// <summary>
    /// Only SceneName and EntryGateName are used; the fade, visualization and unload flags of the
    /// info are ignored here, where the game acts on them.
    /// </summary>
    public void BeginSceneTransition(SceneLoadInfo info) => LoadAndPlaceHero(info.SceneName, info.EntryGateName);

    public void ReadyForRespawn(bool isFirstLevelForPlayer)
    {
        GetRespawnInfo(out var scene, out var marker);
        LoadAndPlaceHero(scene, marker);
    }

    /// <summary>
    /// The slot is ignored and no save file is read; the hero respawns from whatever playerData
    /// already holds.
    /// </summary>
    public void LoadGameFromUI(int saveSlot) => ReadyForRespawn(false);

    /// <summary>Loads the scene; once loaded, the hero stands at the marker of that name.</summary>
    private void LoadAndPlaceHero(string scene, string marker)
    {
        GameState = GameState.LOADING;
        Time.timeScale = 1f;
        UnityAction<Scene, LoadSceneMode> arrive = null;
        arrive = (loaded, mode) =>
        {
            SceneManager.sceneLoaded -= arrive;
            foreach (var m in RespawnMarker.Markers)
            {
                if (m.gameObject.name != marker || HeroController.instance == null) continue;
                HeroController.instance.transform.position = m.transform.position;
                break;
            }
            RespawningHero = false;
            GameState = GameState.PLAYING;
        };
        SceneManager.sceneLoaded += arrive;
        SceneManager.LoadScene(scene);
    }
}

public class HeroControllerStates
{
    public bool hazardDeath, hazardRespawning, transitioning, recoilFrozen, floating, falling, dashing, airDashing, superDashing, wallSliding, nearBench;
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance { get; private set; }
    public HeroControllerStates cState = new HeroControllerStates();
    public bool isHeroInPosition = true;
    public bool acceptingInput = true, controlled = true, affectedByGravity = true;
    public Vector2 velocity;

    private void Awake() { instance = this; }
    public void ResetVelocity() => velocity = Vector2.zero;
    public void AffectedByGravity(bool gravityApplies) => affectedByGravity = gravityApplies;
    public void RegainControl(bool allowInput = true) { controlled = true; acceptingInput |= allowInput; }
    public void AcceptInput() => acceptingInput = true;
}

public class CameraTarget : MonoBehaviour { }

public class GameCameras : MonoBehaviour
{
    public static GameCameras instance { get; private set; }
    public static GameCameras SilentInstance => instance;
    public Camera hudCamera;
    public CameraTarget cameraTarget;
    private void Awake() { instance = this; }
}

public class GameMap : MonoBehaviour
{
    private InventoryMapManager mapManager;
    public void UpdateMapPosition(Vector2 position) => transform.localPosition = new Vector3(position.x, position.y, transform.localPosition.z);
    /// <summary>Stand-in only: the game sets this when it builds the map.</summary>
    public void SetManager(InventoryMapManager manager) => mapManager = manager;
}

public class GameMapScene : MonoBehaviour
{
    public string Name => gameObject.name;
}

public class MapPin : MonoBehaviour { }

public class InventoryPane : MonoBehaviour
{
    public virtual void PaneEnd() => gameObject.SetActive(false);
}

public class InventoryPaneStandalone : InventoryPane { }

public class InventoryMapManager : MonoBehaviour
{
    private Camera mapCamera;
    private InventoryPane pane;
    /// <summary>Stand-in only: the game wires these in its prefab.</summary>
    public void Setup(Camera camera, InventoryPane mapPane) { mapCamera = camera; pane = mapPane; }
}

public class InventoryPaneList : MonoBehaviour
{
    public void OnClosingInventory()
    {
        var gm = GameManager.instance;
        if (gm != null) gm.playerData.isInventoryOpen = false;
    }
}

public class InventoryPaneInput : MonoBehaviour
{
    public int UpdateCount, CancelCount;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update() => UpdateCount++;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PressCancel() => CancelCount++;
}

public class CameraRenderToMesh : MonoBehaviour
{
    private Camera sourceCamera;
    private Camera targetCamera;
    private MeshRenderer meshRenderer;
    /// <summary>Stand-in only: the game wires these in its prefab.</summary>
    public void Setup(Camera source, Camera target, MeshRenderer mesh) { sourceCamera = source; targetCamera = target; meshRenderer = mesh; }
}

public class RestBench : MonoBehaviour { }

public class RespawnMarker : MonoBehaviour
{
    private static readonly List<RespawnMarker> markers = new List<RespawnMarker>();
    public static List<RespawnMarker> Markers => markers;
    public bool respawnFacingRight;
    private void Awake() => markers.Add(this);
    private void OnDestroy() => markers.Remove(this);
}

public class UIManager : MonoBehaviour
{
    public static UIManager instance { get; private set; }
    public MenuScreen pauseMenuScreen;
    public UIState uiState = UIState.PLAYING;
    private void Awake() { instance = this; }

    public void TogglePauseGame()
    {
        var gm = GameManager.instance;
        if (gm != null) gm.StartCoroutine(gm.PauseGameToggle(true));
    }
}

public class MenuScreen : MonoBehaviour { }

public class MenuButtonList : MonoBehaviour
{
    [Serializable]
    private class Entry
    {
        private Selectable selectable;
        private object condition;
        private bool alsoAffectParent, forceEnable;
        public Selectable Selectable => selectable;
    }

    private Entry[] entries = new Entry[0];
    private bool isDirty;

    /// <summary>Stand-in only: the game fills the list in its prefab.</summary>
    public void Add(Selectable selectable)
    {
        var entry = new Entry();
        typeof(Entry).GetField("selectable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(entry, selectable);
        Array.Resize(ref entries, entries.Length + 1);
        entries[entries.Length - 1] = entry;
    }

    public void SetupActive() => isDirty = false;
}

public class MenuSelectable : Selectable
{
    public Animator leftCursor, rightCursor, selectHighlight, descriptionText;
    public CancelAction cancelAction;
    public bool playSubmitSound = true;
    public VibrationDataAsset menuSubmitVibration, menuCancelVibration;
    private Animator flashEffect;
}

public class VibrationDataAsset : UnityEngine.Object { }

public class PlayMakerFSM : MonoBehaviour { }

public static class FSMUtility
{
    /// <summary>Stand-in: a "UI CANCEL" sent to an inventory object closes the inventory.</summary>
    public static void SendEventToGameObject(GameObject go, string eventName, bool isRecursive)
    {
        var gm = GameManager.instance;
        if (eventName == "UI CANCEL" && gm != null) gm.playerData.isInventoryOpen = false;
    }
}
