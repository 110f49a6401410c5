// Stand-in for the game's players, cameras and HUD: avatars with their remains and colours, the
// spectate camera, the map tool, the HUD's counters and level text, the stats (upgrades) window and
// the game's own floating player names.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headLookAtTransform;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public Transform overridePositionTransform;
    public Vector3 triggeredPosition;
}

public class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped = new int[6];
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, deadSet, isDisabled;
    public string playerName = string.Empty;
    public string steamName = string.Empty;
    public Transform playerTransform;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public GameObject deathSpot;
    public Vector3 LastNavmeshPosition;
    public PhotonView photonView;
    public PlayerCosmetics playerCosmetics;
    public PhysGrabber physGrabber;

    /// <summary>Stand-in API: a player joins the game at a place, with a body, a head, a grabber and a name label.</summary>
    public static PlayerAvatar Spawn(string name, bool local, Vector3 at, int viewId, int colour)
    {
        var go = new GameObject("PlayerAvatar(Clone)", typeof(PhotonView), typeof(PlayerCosmetics));
        var view = go.GetComponent<PhotonView>();
        view.ViewID = viewId;
        view.Owner = new Photon.Realtime.Player { NickName = name, IsMasterClient = viewId == 1001 };
        var body = new GameObject("Player Body");
        body.transform.SetParent(go.transform, false);
        var visuals = new GameObject("Player Visuals", typeof(PlayerAvatarVisuals));
        visuals.transform.SetParent(go.transform, false);
        var head = new GameObject("Head");
        head.transform.SetParent(visuals.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var grabber = new GameObject("Grabber", typeof(PhysGrabber));
        grabber.transform.SetParent(go.transform, false);

        var p = go.AddComponent<PlayerAvatar>();
        p.isLocal = local;
        p.playerName = name;
        p.steamName = name;
        p.photonView = view;
        p.playerTransform = body.transform;
        p.playerAvatarVisuals = visuals.GetComponent<PlayerAvatarVisuals>();
        p.playerAvatarVisuals.headLookAtTransform = head.transform;
        p.playerCosmetics = go.GetComponent<PlayerCosmetics>();
        p.playerCosmetics.colorsEquipped[5] = colour;
        p.physGrabber = grabber.GetComponent<PhysGrabber>();
        go.transform.position = at;
        if (local) instance = p;
        GameDirector.instance.PlayerList.Add(p);

        var label = new GameObject("Player Name", typeof(RectTransform), typeof(WorldSpaceUIPlayerName));
        label.transform.SetParent(go.transform, false);
        label.GetComponent<WorldSpaceUIPlayerName>().playerAvatar = p;
        return p;
    }

    /// <summary>The player dies where they stand: the body goes and the head stays at the spot.</summary>
    public void PlayerDeath()
    {
        deadSet = true;
        isDisabled = true;
        LastNavmeshPosition = playerTransform.position;
        var head = new GameObject("Death Head", typeof(PlayerDeathHead));
        head.transform.position = playerTransform.position + new Vector3(0f, 0.3f, 0f);
        playerDeathHead = head.GetComponent<PlayerDeathHead>();
        playerDeathHead.triggeredPosition = head.transform.position;
        playerTransform.gameObject.SetActive(false);
        playerAvatarVisuals.gameObject.SetActive(false);
        // The local player watches a living teammate from then on.
        if (isLocal) new GameObject("Spectate Camera", typeof(SpectateCamera));
    }
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public PlayerAvatar crownedPlayer;

    private void Awake() => instance = this;
    public PlayerAvatar CrownedPlayerGet() => crownedPlayer;
}

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    public PlayerAvatar player, playerOverride;
    public Camera MainCamera;

    private void Awake()
    {
        instance = this;
        MainCamera = Camera.main;
        player = GameDirector.instance.PlayerList.Find(p => p != null && !p.isLocal && !p.deadSet);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public string playerSteamID = string.Empty;
    public float InputDisableTimer;

    private void Awake() => instance = this;
    private void Update() => InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
}

public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public bool mapToggled, Active;

    private void Awake() => instance = this;
    // The map is out while its key is held.
    private void Update() => Active = SemiFunc.InputHold(InputKey.Map);
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    private void Awake() => instance = this;
}

// A HUD text that slides in when it has something to say.
public class SemiUI : MonoBehaviour
{
    public TextMeshProUGUI uiText;
    public RectTransform textRectTransform;
    public bool animateTheEntireObject;
    public float hideTimer;
    public Vector2 showPosition, scootPositionCurrent;

    protected virtual void Start()
    {
        uiText = GetComponent<TextMeshProUGUI>();
        textRectTransform = uiText != null ? uiText.rectTransform : null;
        showPosition = transform.localPosition;
    }
}

public class GoalUI : SemiUI
{
    public static GoalUI instance;

    private void Awake() => instance = this;
}

public class HaulUI : SemiUI
{
    public static HaulUI instance;

    private void Awake() => instance = this;
}

public class LevelUI : MonoBehaviour
{
    public static LevelUI instance;
    public bool isHidden;
    public Transform transformOffset;

    private void Awake()
    {
        instance = this;
        transformOffset = transform;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>Each player's upgrades by steam id.</summary>
    public Dictionary<string, Dictionary<string, int>> playerUpgrades = new Dictionary<string, Dictionary<string, int>>();

    private void Awake() => instance = this;

    public Dictionary<string, int> FetchPlayerUpgrades(string steamId) =>
        playerUpgrades.TryGetValue(steamId, out var ups) ? new Dictionary<string, int>(ups) : new Dictionary<string, int>();
}

// The window that lists the local player's upgrades.
public class StatsUI : SemiUI
{
    public static StatsUI instance;
    public TextMeshProUGUI Text, textNumbers, upgradesHeader;
    public GameObject scanlineObject;
    public float showStatsTimer;
    public Dictionary<string, int> playerUpgrades = new Dictionary<string, int>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        Fetch();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fetch()
    {
        string id = PlayerController.instance != null ? PlayerController.instance.playerSteamID : string.Empty;
        playerUpgrades = StatsManager.instance != null ? StatsManager.instance.FetchPlayerUpgrades(id) : new Dictionary<string, int>();
        var names = new List<string>();
        var numbers = new List<string>();
        foreach (var kv in playerUpgrades)
        {
            names.Add(GetUpgradeDisplayName(kv.Key).ToUpperInvariant());
            numbers.Add(kv.Value.ToString());
        }
        if (Text != null) Text.text = string.Join("\n", names);
        if (textNumbers != null) textNumbers.text = string.Join("\n", numbers);
    }

    /// <summary>"playerUpgradeHealth" reads "Health".</summary>
    public static string GetUpgradeDisplayName(string key)
    {
        string name = key.StartsWith("playerUpgrade") ? key.Substring("playerUpgrade".Length) : key;
        var sb = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }
}

// The game's own name over a teammate, shown for a while after the player looks at them.
public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI text;
    public float showTimer;

    private void Awake() => text = GetComponent<TextMeshProUGUI>() ?? gameObject.AddComponent<TextMeshProUGUI>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (playerAvatar == null) return;
        text.text = SemiFunc.PlayerGetName(playerAvatar);
        showTimer = Mathf.Max(0f, showTimer - Time.deltaTime);
        var c = text.color;
        c.a = showTimer > 0f ? 1f : 0f;
        text.color = c;
    }
}

// Finds the teammates the local player looks at and shows their names.
public class PlayerNameChecker : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Camera cam = Camera.main;
        if (cam == null || GameDirector.instance == null) return;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (p == null || p.isLocal) continue;
            Vector3 sp = cam.WorldToScreenPoint(p.transform.position);
            bool looked = sp.z > 0f && Mathf.Abs(sp.x - Screen.width / 2f) < Screen.width / 6f && Mathf.Abs(sp.y - Screen.height / 2f) < Screen.height / 4f;
            var name = p.GetComponentInChildren<WorldSpaceUIPlayerName>();
            if (looked && name != null) name.showTimer = 2f;
        }
    }
}

public class CosmeticWorldObjectUIElement : MonoBehaviour
{
    public Color colorCommon, colorUncommon, colorRare, colorUltraRare;
}

public class CosmeticWorldObjectUI : MonoBehaviour
{
    public static CosmeticWorldObjectUI instance;
    public GameObject elementPrefab;

    private void Awake() => instance = this;
}
