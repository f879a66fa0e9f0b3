// Stand-in for the game's screens (Hud, MessageHud, EnemyHud, Minimap, StoreGui and Trader, InventoryGui, TextsDialog, UITooltip) and its input (ZInput); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// Keys and buttons pressed this frame (the host presses them).
public static partial class ZInput
{
    internal static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
    internal static readonly HashSet<string> s_buttonsDown = new HashSet<string>();

    /// <summary>
    /// Key state here comes only from s_keysDown, which the host fills, and logWarning is ignored;
    /// the game's ZInput reads the actual input devices instead.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key);

    /// <summary>
    /// Button state comes only from names the host put in s_buttonsDown, not from any input device
    /// or button mapping as in the game's ZInput.
    /// </summary>
    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);
}

/// The player's HUD: shows the name and text of what the crosshair rests on.
public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;

    private void Awake()
    {
        instance = this;
        m_hoverName = new GameObject("HoverName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_hoverName.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        GameObject hovering = Player.m_localPlayer != null ? Player.m_localPlayer.m_hovering : null;
        Character character = hovering != null ? hovering.GetComponentInParent<Character>() : null;
        Trader trader = hovering != null ? hovering.GetComponentInParent<Trader>() : null;
        if (character != null)
        {
            m_hoverName.text = character.GetHoverText();
        }
        else if (trader != null)
        {
            m_hoverName.text = trader.GetHoverText();
        }
        else
        {
            m_hoverName.text = "";
        }
    }
}

/// Messages for the player: top-left ones queue up, a centre one replaces the last. All are kept in m_log.
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public partial class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;

        public override string ToString() => m_type + ": " + m_text;
    }

    public static MessageHud instance;
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    public TMP_Text m_messageCenterText;
    public readonly List<MsgData> m_log = new List<MsgData>();

    private void Awake()
    {
        instance = this;
        m_messageCenterText = new GameObject("CenterText", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_messageCenterText.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        var msg = new MsgData { m_type = type, m_text = Localization.instance.Localize(text), m_amount = amount, m_icon = icon };
        m_log.Add(msg);
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = msg.m_text;
        }
        else
        {
            m_msgQeue.Enqueue(msg);
        }
    }
}

/// Name plates over nearby creatures, with alerted and aware icons; bosses get the boss plate.
public partial class EnemyHud : MonoBehaviour
{
    public partial class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public TMP_Text m_name;
        public bool m_boss;
    }

    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public float m_maxShowDistance = 30f;
    public float m_maxShowDistanceBoss = 100f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("huds", typeof(RectTransform));
        m_hudRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != player && !character.IsDead() && TestShow(character, true))
            {
                ShowHud(character, false);
            }
        }
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            HudData hud = pair.Value;
            if (hud.m_character == null || hud.m_character.IsDead() || !TestShow(hud.m_character, true))
            {
                gone.Add(pair.Key);
                UnityEngine.Object.Destroy(hud.m_gui);
                continue;
            }
            bool alerted = hud.m_ai != null && hud.m_ai.IsAlerted();
            bool aware = hud.m_ai != null && !alerted && hud.m_ai.HaveTarget();
            hud.m_alerted.gameObject.SetActive(alerted);
            hud.m_aware.gameObject.SetActive(aware);
            hud.m_name.text = hud.m_character.GetHoverName();
        }
        foreach (Character character in gone)
        {
            m_huds.Remove(character);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (player == null || c == null)
        {
            return false;
        }
        float distance = Vector3.Distance(player.transform.position, c.transform.position);
        return c.IsBoss() ? distance < m_maxShowDistanceBoss : isVisible && distance < m_maxShowDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c))
        {
            return;
        }
        bool boss = c.IsBoss();
        var gui = new GameObject(boss ? "BossHud" : "EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(m_hudRoot.transform, false);
        var hud = new HudData { m_character = c, m_ai = c.GetComponent<BaseAI>(), m_gui = gui, m_boss = boss };
        hud.m_alerted = (RectTransform)new GameObject("Alerted", typeof(RectTransform)).transform;
        hud.m_alerted.SetParent(gui.transform, false);
        hud.m_aware = (RectTransform)new GameObject("Aware", typeof(RectTransform)).transform;
        hud.m_aware.SetParent(gui.transform, false);
        hud.m_name = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        hud.m_name.transform.SetParent(gui.transform, false);
        hud.m_alerted.gameObject.SetActive(false);
        hud.m_aware.gameObject.SetActive(false);
        m_huds.Add(c, hud);
    }
}

/// The map: pins, and the explored area (the ground within 100 m of where the player has been).
public partial class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;

        public override string ToString() => m_type + " '" + m_name + "' at " + m_pos;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    public float m_exploreRadius = 100f;
    public float m_pixelSize = 12f;
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save)
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_name == name && pin.m_type == type && pin.m_save == save && Utils.DistanceXZ(pos, pin.m_pos) < 1f)
            {
                return true;
            }
        }
        return false;
    }

    public bool IsExplored(Vector3 worldPos) => m_explored.Contains(Cell(worldPos));

    internal void Explore(Vector3 p, float radius)
    {
        int cells = (int)Math.Ceiling(radius / m_pixelSize);
        Vector2i center = Cell(p);
        for (int x = -cells; x <= cells; x++)
        {
            for (int y = -cells; y <= cells; y++)
            {
                if ((x * x + y * y) * m_pixelSize * m_pixelSize <= radius * radius)
                {
                    m_explored.Add(new Vector2i(center.x + x, center.y + y));
                }
            }
        }
    }

    /// A discovered location gets a saved pin unless an equal one is already there.
    internal void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (!HaveSimilarPin(pos, type, name, true))
        {
            AddPin(pos, type, name, true, false);
        }
    }

    private Vector2i Cell(Vector3 p) => new Vector2i((int)Math.Floor(p.x / m_pixelSize), (int)Math.Floor(p.z / m_pixelSize));
}

/// A trader: interacting opens the store for it.
public partial class Trader : MonoBehaviour
{
    public string m_name = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null)
        {
            return false;
        }
        StoreGui.instance.Show(this);
        return false;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Trade");
}

/// The store window: a root panel with a buy button; it closes when the player walks away or presses Escape.
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Trader m_trader;
    public float m_hideDistance = 5f;

    private void Awake()
    {
        instance = this;
        m_rootPanel = new GameObject("Store", typeof(RectTransform));
        m_rootPanel.transform.SetParent(transform, false);
        m_buyButton = new GameObject("BuyButton", typeof(RectTransform), typeof(Button)).GetComponent<Button>();
        m_buyButton.transform.SetParent(m_rootPanel.transform, false);
        Text label = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        label.transform.SetParent(m_buyButton.transform, false);
        label.text = "Buy";
        m_rootPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (!m_rootPanel.activeSelf)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || m_trader == null || ZInput.GetKeyDown(KeyCode.Escape)
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
        }
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

/// The inventory screen: the Inventory button opens and closes it, Escape closes it.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public RectTransform m_info;
    public InventoryGrid m_playerGrid;
    public TextsDialog m_textsDialog;
    public RectTransform m_achievementsPanel;
    public GameObject m_trophiesPanel;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = Child<RectTransform>(transform, "root");
        m_info = Child<RectTransform>(m_inventoryRoot, "Info");
        m_playerGrid = Child<InventoryGrid>(m_inventoryRoot, "PlayerGrid");
        var element = new GameObject("element", typeof(RectTransform), typeof(UITooltip));
        element.GetComponent<UITooltip>().m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        element.GetComponent<UITooltip>().m_tooltipPrefab.transform.SetParent(element.transform, false);
        element.GetComponent<UITooltip>().m_tooltipPrefab.SetActive(false);
        element.transform.SetParent(m_playerGrid.transform, false);
        element.SetActive(false);
        m_playerGrid.m_elementPrefab = element;
        m_textsDialog = Child<TextsDialog>(transform, "Texts");
        m_textsDialog.gameObject.SetActive(false);
        m_achievementsPanel = Child<RectTransform>(transform, "Achievements");
        m_achievementsPanel.gameObject.SetActive(false);
        m_trophiesPanel = Child<RectTransform>(transform, "Trophies").gameObject;
        m_trophiesPanel.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }
        if (ZInput.GetButtonDown("Inventory"))
        {
            m_inventoryRoot.gameObject.SetActive(!m_inventoryRoot.gameObject.activeSelf);
        }
        else if (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape))
        {
            m_inventoryRoot.gameObject.SetActive(false);
        }
        if (!IsVisible())
        {
            m_textsDialog.gameObject.SetActive(false);
        }
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    /// The Compendium button.
    public void OnOpenTexts()
    {
        OnCloseTrophies();
        OnCloseAchievements();
        m_textsDialog.Setup(Player.m_localPlayer);
    }

    public void OnCloseTrophies() => m_trophiesPanel.SetActive(false);

    public void OnCloseAchievements() => m_achievementsPanel.gameObject.SetActive(false);
}

/// The Compendium: a list of topics with their texts, rebuilt each time it opens.
public partial class TextsDialog : MonoBehaviour
{
    public partial class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        UpdateTextsList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        // In this stub the list is always rebuilt with a single entry, the localized
        // active-effects topic with "-" as its text, whereas the game's dialog fills it with many
        // topics and their texts.
        m_texts.Clear();
        m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_activeeffects"), "-"));
    }
}

public partial class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// Only topic and text are stored here; anchor and fixedPosition are ignored, unlike the game's
    /// tooltip, which uses them to place the tooltip on screen.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
    }
}
