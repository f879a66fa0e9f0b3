// Stand-in for Jatify UI, the UI overhaul plug-in: its overlay root, store window, inventory tabs and pages, achievement tracker, theme, fonts and UI kit.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jatify.UI.Deeds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jatify.UI
{
    [BepInPlugin(PluginGuid, "Jatify UI", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "jatify.ui";

        public static Plugin Instance;

        public Theme ThemeData { get; } = new Theme();

        private void Awake()
        {
            Instance = this;
            Cfg.TrackerCollapsed = Config.Bind("Tracker", "Collapsed", false, "Show only the tracker's header.");
        }

        private void Update()
        {
            Root.Tick();
        }
    }

    /// Theme colours as hex strings, and the corner radius.
    public partial class Theme
    {
        public string text = "#ECE8E1";
        public string dim = "#B3B3BA";
        public string mute = "#85858C";
        public string accent = "#21D67D";
        public string accentSoft = "#21D67D24";
        public string glass = "#141417EB";
        public string glassLine = "#FFFFFF26";
        public string raised = "#2B2B33E6";
        public string raised2 = "#24242BE6";
        public string line2 = "#FFFFFF29";
        public float radius = 12f;
    }

    public static partial class Cfg
    {
        public static ConfigEntry<bool> TrackerCollapsed;
    }

    public static partial class Fonts
    {
        public static TMP_FontAsset Medium = new TMP_FontAsset { name = "Inter-Medium" };
        public static TMP_FontAsset Bold = new TMP_FontAsset { name = "Inter-Bold" };
        public static TMP_FontAsset Mono = new TMP_FontAsset { name = "JetBrainsMono" };
        private static readonly TMP_FontAsset norse = new TMP_FontAsset { name = "Norse" };

        public static TMP_FontAsset Norse => norse;
    }

    /// The overlay root "JatifyUI": the store window while the store is open, the achievement tracker,
    /// and Jatify's panel, tabs and pages on the inventory.
    public static partial class Root
    {
        private static GameObject ui;
        private static GameObject store;
        private static TMP_Text coins;

        public static AchHud Ach { get; private set; }

        internal static void Tick()
        {
            if (ui == null)
            {
                Build();
            }
            bool storeShown = StoreGui.IsVisible();
            if (store.activeSelf != storeShown)
            {
                store.SetActive(storeShown);
            }
            if (storeShown)
            {
                Player player = Player.m_localPlayer;
                coins.text = player != null ? player.GetInventory().CountItems("$item_coins").ToString() : "0";
            }

            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui.m_info != null && gui.m_info.Find("jatify-panel") == null)
            {
                Pages.Build(gui.m_info);
            }
            if (Pages.Open != null && !InventoryGui.IsVisible())
            {
                Pages.Show(null);
            }
        }

        private static void Build()
        {
            ui = new GameObject("JatifyUI", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            ui.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            store = new GameObject("jatify-store", typeof(RectTransform));
            store.transform.SetParent(ui.transform, false);
            Stretch((RectTransform)store.transform);
            Image window = Kit.Panel(store.transform, "Window", Kit.Colour("glass"), Plugin.Instance.ThemeData.radius);
            RectTransform rect = window.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(720f, 520f);
            coins = Kit.Text(rect, "Coins", "0", Fonts.Mono, 16f, Kit.Colour("accent"));
            coins.alignment = TextAlignmentOptions.MidlineRight;
            RectTransform coinsRect = coins.rectTransform;
            coinsRect.anchorMin = coinsRect.anchorMax = coinsRect.pivot = new Vector2(1f, 0f);
            coinsRect.anchoredPosition = new Vector2(-16f, 12f);
            coinsRect.sizeDelta = new Vector2(120f, 30f);
            store.SetActive(false);

            Ach = new AchHud(ui.transform);
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }

    /// Jatify's pages in the inventory's info area: the open page's key, the root they are built in,
    /// and the scroll lists they use.
    public static partial class Pages
    {
        public static string Open;
        public static RectTransform _root;
        private static readonly List<GameObject> own = new List<GameObject>();

        /// Opens the page with this key (null closes Jatify's pages); Jatify's own pages show only while theirs is open.
        public static void Show(string key)
        {
            Open = key;
            foreach (GameObject page in own)
            {
                if (page != null)
                {
                    page.SetActive(page.name == key);
                }
            }
        }

        /// A vertical scroll region at x, y (y counting down from the top left), returning its content.
        public static RectTransform Scroll(Transform parent, float x, float y, float width, float height)
        {
            var host = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            host.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)host.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            Image catcher = host.GetComponent<Image>();
            catcher.color = Color.clear;
            catcher.raycastTarget = true;

            var box = new GameObject("Content", typeof(RectTransform));
            box.transform.SetParent(rect, false);
            RectTransform content = (RectTransform)box.transform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, height);

            ScrollRect scroll = host.GetComponent<ScrollRect>();
            scroll.viewport = rect;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            return content;
        }

        /// Jatify's panel over the inventory's info area, its Crafting and Recipes tabs, and its page root.
        internal static void Build(RectTransform info)
        {
            Image panel = Kit.Panel(info, "jatify-panel", Kit.Colour("glass"), Plugin.Instance.ThemeData.radius);
            Root.Stretch(panel.rectTransform);

            var pages = new GameObject("jatify-pages", typeof(RectTransform));
            pages.transform.SetParent(panel.rectTransform, false);
            _root = (RectTransform)pages.transform;
            Root.Stretch(_root);

            var recipes = new GameObject("recipes", typeof(RectTransform));
            recipes.transform.SetParent(_root, false);
            Root.Stretch((RectTransform)recipes.transform);
            Kit.Text(recipes.transform, "Title", "Recipes", Fonts.Norse, 24f, Kit.Colour("text"));
            recipes.SetActive(false);
            own.RemoveAll(p => p == null);
            own.Add(recipes);

            Tab(info, "Crafting-tab", "Crafting", "hammer", null, 0);
            Tab(info, "Recipes-tab", "Recipes", "book", "recipes", 1);
        }

        private static void Tab(RectTransform info, string name, string label, string icon, string key, int index)
        {
            var host = new GameObject(name, typeof(RectTransform));
            host.transform.SetParent(info, false);
            RectTransform tile = (RectTransform)host.transform;
            tile.anchorMin = tile.anchorMax = new Vector2(0f, 1f);
            tile.pivot = new Vector2(0f, 1f);
            tile.anchoredPosition = new Vector2(8f + index * 88f, -8f);
            tile.sizeDelta = new Vector2(80f, 62f);

            (Image line, Image fill) = Kit.Box(tile, "jatify-tile", Kit.Colour("raised"), Kit.Colour("glassLine"), 10f);
            Root.Stretch(line.rectTransform);
            Image image = Kit.Img(tile, "Icon", Kit.Icon(icon), Kit.Colour("dim"), false);
            RectTransform iconRect = image.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(0.5f, 1f);
            iconRect.anchoredPosition = new Vector2(0f, -7f);
            iconRect.sizeDelta = new Vector2(26f, 26f);
            TMP_Text text = Kit.Text(tile, "jatify-label", label, Fonts.Medium, 12f, Kit.Colour("dim"));
            text.alignment = TextAlignmentOptions.Center;
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = textRect.anchorMax = textRect.pivot = new Vector2(0f, 1f);
            textRect.anchoredPosition = new Vector2(0f, -40f);
            textRect.sizeDelta = new Vector2(80f, 16f);

            Button button = host.AddComponent<Button>();
            button.targetGraphic = fill;
            button.onClick.AddListener(() => Show(key));
        }
    }

    /// The building blocks Jatify draws its UI with.
    public static partial class Kit
    {
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        public static TMP_Text Text(Transform parent, string name, string value, TMP_FontAsset font, float size, Color colour)
        {
            var host = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            host.transform.SetParent(parent, false);
            TextMeshProUGUI text = host.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            text.text = value;
            text.fontSize = size;
            text.color = colour;
            text.raycastTarget = false;
            return text;
        }

        public static Image Img(Transform parent, string name, Sprite sprite, Color colour, bool raycast)
        {
            var host = new GameObject(name, typeof(RectTransform), typeof(Image));
            host.transform.SetParent(parent, false);
            Image image = host.GetComponent<Image>();
            image.sprite = sprite;
            image.color = colour;
            image.raycastTarget = raycast;
            return image;
        }

        public static Image Panel(Transform parent, string name, Color colour, float radius)
        {
            Image image = Img(parent, name, Rounded(Mathf.RoundToInt(radius)), colour, true);
            image.type = Image.Type.Sliced;
            return image;
        }

        /// A ring with a fill inside it: Item1 the ring (named name), Item2 the fill (its child "Fill").
        public static (Image, Image) Box(Transform parent, string name, Color fill, Color line, float radius)
        {
            Image ring = Panel(parent, name, line, radius);
            Image inner = Panel(ring.rectTransform, "Fill", fill, Mathf.Max(0f, radius - 1f));
            RectTransform rect = inner.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(1f, 1f);
            rect.offsetMax = new Vector2(-1f, -1f);
            return (ring, inner);
        }

        /// Knots either side of a heading, offset from its centre.
        public static void Heading(TMP_Text text, float offset, Color colour, float gap)
        {
            Knots.Knot(text.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(offset - gap, 0f), 8, colour);
            Knots.Knot(text.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(gap - offset, 0f), 8, colour);
        }

        public static Sprite Icon(string name) => Cached("icon-" + name);

        public static Image IconImg(Transform parent, string name, Color colour, float size)
        {
            Image image = Img(parent, name, Icon(name), colour, false);
            image.rectTransform.sizeDelta = new Vector2(size, size);
            return image;
        }

        public static Sprite Rounded(int radius) => Cached("rounded-" + radius);

        public static Sprite Circle() => Cached("circle");

        internal static Color Colour(string field)
        {
            string hex = (string)typeof(Theme).GetField(field).GetValue(Plugin.Instance.ThemeData);
            return ColorUtility.TryParseHtmlString(hex, out Color colour) ? colour : Color.white;
        }

        private static Sprite Cached(string name)
        {
            if (!sprites.TryGetValue(name, out Sprite sprite) || sprite == null)
            {
                sprite = new Sprite { name = name };
                sprites[name] = sprite;
            }
            return sprite;
        }
    }

    /// Jatify's small diamond knots on corners, dividers and headings.
    public static partial class Knots
    {
        public static void Corners(Image rim, Image fill, int size, Color colour, Transform parent)
        {
            RectTransform host = (RectTransform)(parent != null ? parent : rim.transform);
            foreach (Vector2 corner in new[] { Vector2.zero, new Vector2(0f, 1f), new Vector2(1f, 0f), Vector2.one })
            {
                Knot(host, corner, Vector2.zero, size, colour);
            }
        }

        public static void Divider(Graphic line, bool vertical, Color colour)
        {
            Knot(line.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, 8, colour);
        }

        internal static Image Knot(RectTransform parent, Vector2 anchor, Vector2 position, int size, Color colour)
        {
            Image knot = Kit.Img(parent, "Knot", Kit.Circle(), colour, false);
            RectTransform rect = knot.rectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(size, size);
            rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            return knot;
        }
    }
}

namespace Jatify.UI.Deeds
{
    /// The achievement tracker in the top left of the screen; Bottom is how far down the screen its content reaches.
    public partial class AchHud
    {
        public static float Bottom;

        public RectTransform _tracker;

        public AchHud(Transform parent)
        {
            var host = new GameObject("jatify-tracker", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            _tracker = (RectTransform)host.transform;
            _tracker.anchorMin = _tracker.anchorMax = _tracker.pivot = new Vector2(0f, 1f);
            _tracker.anchoredPosition = new Vector2(24f, -22f);
            _tracker.sizeDelta = new Vector2(300f, 0f);
        }
    }
}
