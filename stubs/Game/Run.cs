// Stand-in for the game's run: levels, the run and game directors, level generation, the round's
// haul and extractions, and SemiFunc's answers read from them. The methods the plug-in hooks by
// name are real methods that do their plain job and are called when the game would call them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Level : ScriptableObject
{
    public string NarrativeName;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent, levelMainMenu, levelLobbyMenu, levelLobby, levelShop;
    public int levelsCompleted;

    private void Awake() => instance = this;

    /// <summary>Moves the run to a level: a completed level counts toward the run, the last level's
    /// objects go and the change is logged.</summary>
    public void ChangeLevel(Level level)
    {
        if (GameDirector.instance != null && GameDirector.instance.LevelCompleted)
        {
            levelsCompleted++;
            GameDirector.instance.LevelCompleted = false;
        }
        if (LevelGenerator.Instance != null) LevelGenerator.Instance.Clear();
        levelCurrent = level;
        Debug.Log("Changed level to: " + level.name);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, EndWait, Death, Unload }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public bool LevelCompleted;
    public bool DisableInput;

    private void Awake() => instance = this;
}

public class LevelPoint : MonoBehaviour { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public LevelPoint LevelPathTruck;
    public GameObject LevelParent;
    public bool Generated;
    private Action _spawn;
    private int _phase;

    private void Awake()
    {
        Instance = this;
        LevelParent = new GameObject("Level");
    }

    /// <summary>Builds a level over the next frames: rooms start, <paramref name="spawn"/> places the
    /// level's objects under LevelParent, their Start runs, then generation is applied.</summary>
    public void Generate(Action spawn)
    {
        _spawn = spawn;
        _phase = 1;
    }

    public void Clear()
    {
        foreach (Transform t in LevelParent.GetComponentsInChildren<Transform>(true))
            if (t != LevelParent.transform && t.parent == LevelParent.transform) Destroy(t.gameObject);
    }

    private void Update()
    {
        if (_phase == 1)
        {
            StartRoomGeneration();
            _spawn?.Invoke();
            _phase = 2;
        }
        else if (_phase == 2)
        {
            _phase = 0;
            GenerateDoneApply();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoomGeneration()
    {
        Generated = false;
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Load;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply()
    {
        Generated = true;
        if (GameDirector.instance != null) GameDirector.instance.currentState = GameDirector.gameState.Main;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    public int extractionHaulGoal;
    public int extractionPoints;
    public int extractionPointsCompleted;
    public bool allExtractionPointsCompleted;
    public int currentHaul;

    private void Awake() => instance = this;

    // The haul's worth, counted every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float haul = 0f;
        foreach (GameObject o in dollarHaulList)
            if (o != null && o.GetComponent<ValuableObject>() is ValuableObject v) haul += v.dollarValueCurrent;
        currentHaul = (int)haul;
    }

    /// <summary>An extraction point took the haul: what was on it is sold and goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionCompleted()
    {
        foreach (GameObject o in dollarHaulList.ToArray())
            if (o != null && o.GetComponent<PhysGrabObject>() is PhysGrabObject p) p.DestroyPhysGrabObjectRPC();
        extractionPointsCompleted++;
        allExtractionPointsCompleted = extractionPointsCompleted >= extractionPoints;
    }
}

public enum InputKey { Jump, Crouch, Map, Inventory1 }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float disableAimingTimer;

    private void Awake() => instance = this;
    private void Update() => disableAimingTimer = Mathf.Max(0f, disableAimingTimer - Time.deltaTime);

    public void DisableAiming(float time) => disableAimingTimer = Mathf.Max(disableAimingTimer, time);

    internal static KeyCode Binding(InputKey key) =>
        key == InputKey.Map ? KeyCode.Tab : key == InputKey.Jump ? KeyCode.Space : key == InputKey.Crouch ? KeyCode.LeftControl : KeyCode.Alpha1;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    /// <summary>0 while a menu is open, 1 while none is.</summary>
    public int currentMenuState = 1;

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    private static Level Current => RunManager.instance.levelCurrent;

    public static int RunGetLevelsCompleted() => RunManager.instance.levelsCompleted;
    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;
    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;
    public static bool RunIsLobbyMenu() => Current != null && Current == RunManager.instance.levelLobbyMenu;
    public static bool IsMainMenu() => Current != null && Current == RunManager.instance.levelMainMenu;
    public static bool RunIsLevel() => Current != null && !RunIsShop() && !RunIsLobby() && !RunIsLobbyMenu() && !IsMainMenu();
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool InputHold(InputKey key) => Host.Held.Contains(InputManager.Binding(key));

    public static string PlayerGetName(PlayerAvatar player) => player.steamName;

    private static readonly Color[] Palette =
    {
        new Color(1f, 1f, 1f), new Color(1f, 0.2f, 0.2f), new Color(0.2f, 0.6f, 1f), new Color(0.3f, 0.9f, 0.3f),
        new Color(1f, 0.85f, 0.2f), new Color(0.8f, 0.3f, 1f),
    };

    public static Color PlayerGetColorMain(PlayerAvatar player) =>
        Palette[player.playerCosmetics.colorsEquipped[5] % Palette.Length];

    /// <summary>Whether the pointer is over a menu element of the game's overlay UI.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool UIMouseHover(RectTransform rect)
    {
        if (rect == null) return false;
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Vector2 mouse = new Vector2(Host.Mouse.x, Screen.height - Host.Mouse.y);
        return mouse.x >= corners[0].x && mouse.x <= corners[2].x && mouse.y >= corners[0].y && mouse.y <= corners[2].y;
    }
}
