using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace DvergrRedux;

// Shared Jatify UI wiring.
//
// Jatify UI keeps its own tab tiles on InventoryGui.m_info, where they are found by name. A strip,
// StripName, is laid over the panel's centre just after Jatify UI's panel, and every known tile
// (Jatify UI's own, this series' and any other series') is moved into it and laid out end to end.
// When the tiles are wider than the strip they are narrowed, their labels are dropped and their
// names move into tooltips.
//
// Everything is stored as a name and resolved per frame, because the tiles are rebuilt by Jatify UI.
abstract class JatifyTab
{
    // Sizes and margins for this series' tabs.
    const float TolerancePixels = 0.01f; // Below the resolution the panel transforms report.
    const float StripOffsetY = -22f;     // The strip's centre, relative to the panel's centre.
    const float StripHeight = 66f;
    const float StripScrollSensitivity = 40f;
    const float TileHeight = 62f;
    const float SmallestTileWidth = 64f; // No tile is narrower, so an icon never crowds its label.
    const float TileLabelPadding = 20f;  // Each side of the tile's label.
    const float TileLabelTop = 40f;      // Beneath the icon, above the tile's bottom edge.
    const float TileLabelHeight = 16f;
    const float TileCornerRadius = 10f;
    const float TabIconTop = 7f;
    const float TabIconSize = 26f;
    const float TabLabelSize = 12f;
    const float PageRefreshSeconds = 0.5f;
    const float TitleFontSize = 24f;
    const float TitleHeight = 38f;
    const float HeadingKnotOffset = -120f;
    const float HeadingKnotGap = 0f;
    const float CountFontSize = 12f;
    const float CountLeft = 440f;
    const float CountWidth = 196f;
    const float StatGap = 8f;
    const float StatHeight = 64f;
    const float StatValueSize = 22f;
    const float StatValueTop = 8f;
    const float StatValueHeight = 28f;
    const float StatLabelSize = 10f;
    const float StatLabelSpacing = 4f;
    const float StatLabelTop = 38f;
    const float StatLabelHeight = 16f;
    const float HeaderFontSize = 10.5f;
    const float HeaderSpacing = 8f;
    const float HeaderHeight = 16f;
    const float LineThickness = 1f;
    const float FootFontSize = 11f;
    const float FootHeight = 34f;
    const float SectionTopPadding = 6f;
    const float SectionWidth = 400f;
    const float SectionAdvance = 26f;
    const float EmptyFontSize = 12.5f;
    const float EmptyIndent = 12f;
    const float EmptyHeight = 22f;
    const float EmptyAdvance = 30f;
    const float RowHeight = 54f;
    const float RowAdvance = 60f;
    const float RowIconBackRadius = 8f;
    const float RowIconLeft = 10f;
    const float RowIconTop = 8f;
    const float RowIconBackSize = 38f;
    const float RowIconInset = 3f;
    const float RowIconSize = 32f;
    const float RowTextLeft = 56f;
    const float RowTextWidth = 226f;
    const float RowNameSize = 14f;
    const float RowNameTop = 9f;
    const float RowNameHeight = 20f;
    const float RowKindSize = 11f;
    const float RowKindTop = 29f;
    const float RowKindHeight = 16f;
    const float PillRadius = 8f;
    const float PillFontSize = 12f;
    const float WidestPill = 200f;
    const float PillPadding = 20f;
    const float PillLeft = 290f;
    const float PillTop = 15f;
    const float PillHeight = 24f;
    const float RightFontSize = 12f;
    const float RightLeftWithToggle = 450f;
    const float RightLeftWithoutToggle = 490f;
    const float RightWidth = 140f;
    const float ToggleRadius = 8f;
    const float ToggleLeft = 602f;
    const float ToggleTop = 12f;
    const float ToggleSize = 30f;
    const float ToggleIconSize = 18f;
    const float ToggleIconInset = 6f;

    // Jatify's own piece names and names of the objects this class looks for or finds by name.
    const string JatifyGuid = "jatify.ui";
    const string StripName = "Dreich-TabStrip";
    const string TipName = "Dreich-TabTip";

    // The widths and margins of the strip above, and what every panel is laid against.
    const float StripWidth = 640f;
    const float StripPadding = 4f;
    const float TileGap = 8f;
    protected const float Width = 642f;

    // The order the tiles are laid out in, with any other series' tab going in just before the last.
    static readonly string[] TabOrder =
    {
        "Crafting-tab", "Achievements", "Trophies", "Texts", "Recipes-tab", "Index-tab",
        "Treasure-tab", "Dvergr-tab", "Auto-tab",
    };

    // The pages Jatify UI itself opens; any other open page is one of ours.
    static readonly HashSet<string> JatifyPages = new() { "recipes", "index", "ach", "trophies", "texts", "auto" };

    // The parts of Jatify UI's tiles that hold icons, which are centred when the tiles are narrower.
    static readonly string[] IconParts = { "Icon", "Image", "Checked" };

    // Set once Jatify UI's internals have been looked up, so it is only ever tried once.
    static bool tried;
    static bool ready;

    // Jatify UI's building blocks, looked up once by name so that a change to its internals fails
    // this tab out rather than every frame.
    static MethodInfo kitText, kitImg, kitPanel, kitBox, kitHeading, kitIcon, kitIconImg, kitRounded, kitCircle, divider;
    static MethodInfo pagesScroll, pagesShow;
    static FieldInfo pagesOpen, pagesRoot, pluginInstance;
    static PropertyInfo themeData;
    static FieldInfo fontBold, fontMedium, fontMono;
    static PropertyInfo fontNorse;

    // Set once this tab's wiring has failed, so the tab switches itself off rather than every frame.
    bool failed;

    // This tab's own tile, its parts, and its page.
    RectTransform tab;
    Image tabLine;
    Image tabFill;
    TMP_Text tabLabel;
    bool wasOpen;
    RectTransform page;
    float nextRefresh;

    // This series' own pages, one tab each. Everything below is plumbing for them.
    protected abstract string TabName { get; }
    protected abstract string PageKey { get; }
    protected abstract string Label { get; }
    protected abstract string IconName { get; }
    protected abstract void Log(string message);
    protected abstract void BuildPage(RectTransform page);
    protected abstract void RefreshPage(bool force);

    // Whether Jatify UI's internals could be found.
    internal static bool Ready(Action<string> log) => Init(log);

    static bool Init(Action<string> log)
    {
        // This is set before any lookup, so a failure is logged once and never retried in the
        // session. Ready is read only once tried is set.
        if (tried) return ready;
        tried = true;
        // This panel is Jatify UI's, so without it we never try to reflect against it. Checking for
        // the plugin rather than its namespace keeps the guard honest after an assembly rename.
        if (!Chainloader.PluginInfos.ContainsKey(JatifyGuid)) return false;
        try
        {
            Type kit = AccessTools.TypeByName("Jatify.UI.Kit");
            Type knots = AccessTools.TypeByName("Jatify.UI.Knots");
            Type pages = AccessTools.TypeByName("Jatify.UI.Pages");
            Type fonts = AccessTools.TypeByName("Jatify.UI.Fonts");
            Type jatify = AccessTools.TypeByName("Jatify.UI.Plugin");
            // Knots is optional. Without it, only the divider knot goes missing.
            if (kit == null || pages == null || fonts == null || jatify == null) return false;

            // Each lookup asks for exact parameter types, so a changed signature leaves the field
            // null rather than matching another overload.
            kitText = AccessTools.Method(kit, "Text", new[] { typeof(Transform), typeof(string), typeof(string), typeof(TMP_FontAsset), typeof(float), typeof(Color) });
            kitImg = AccessTools.Method(kit, "Img", new[] { typeof(Transform), typeof(string), typeof(Sprite), typeof(Color), typeof(bool) });
            kitPanel = AccessTools.Method(kit, "Panel", new[] { typeof(Transform), typeof(string), typeof(Color), typeof(float) });
            kitBox = AccessTools.Method(kit, "Box", new[] { typeof(Transform), typeof(string), typeof(Color), typeof(Color), typeof(float) });
            kitHeading = AccessTools.Method(kit, "Heading", new[] { typeof(TMP_Text), typeof(float), typeof(Color), typeof(float) });
            kitIcon = AccessTools.Method(kit, "Icon", new[] { typeof(string) });
            kitIconImg = AccessTools.Method(kit, "IconImg", new[] { typeof(Transform), typeof(string), typeof(Color), typeof(float) });
            kitRounded = AccessTools.Method(kit, "Rounded", new[] { typeof(int) });
            kitCircle = AccessTools.Method(kit, "Circle", Type.EmptyTypes);
            divider = knots != null ? AccessTools.Method(knots, "Divider", new[] { typeof(Graphic), typeof(bool), typeof(Color) }) : null;
            pagesScroll = AccessTools.Method(pages, "Scroll", new[] { typeof(UnityEngine.Transform), typeof(float), typeof(float), typeof(float), typeof(float) });
            pagesShow = AccessTools.Method(pages, "Show", new[] { typeof(string) });
            pagesOpen = AccessTools.Field(pages, "Open");
            pagesRoot = AccessTools.Field(pages, "_root");
            pluginInstance = AccessTools.Field(jatify, "Instance");
            themeData = AccessTools.Property(jatify, "ThemeData");
            fontBold = AccessTools.Field(fonts, "Bold");
            fontMedium = AccessTools.Field(fonts, "Medium");
            fontMono = AccessTools.Field(fonts, "Mono");
            fontNorse = AccessTools.Property(fonts, "Norse");

            // Only these lookups are required. The rest may be null, and every use of them checks
            // for that.
            ready = kitText != null && kitImg != null && kitBox != null && pagesScroll != null && pagesShow != null
                && pagesOpen != null && pagesRoot != null && pluginInstance != null && themeData != null;
            if (!ready) log("Jatify UI's pages have changed; the extra tab is turned off.");
        }
        catch (Exception e)
        {
            ready = false;
            log("Couldn't hook into Jatify UI's pages; the extra tab is turned off: " + e.Message);
        }
        return ready;
    }

    // Called on every inventory refresh.
    internal void Tick(InventoryGui gui)
    {
        // Init returns its first answer on every later call, so per frame this costs only a flag
        // check.
        if (failed || gui == null || !Init(Log)) return;
        try
        {
            RectTransform info = gui.m_info;
            RectTransform strip = Strip(info);
            // The panel and the Crafting tile must both be present. If either is missing, Jatify
            // UI counts as gone.
            bool present = info != null && info.Find("jatify-panel") != null && FindTile(info, strip, "Crafting-tab") != null;
            if (!present)
            {
                // When the strip is already gone, this returns at once.
                ReleaseStrip(info);
                if (tab != null) UnityEngine.Object.Destroy(tab.gameObject);
                tab = null;
                return;
            }

            // Jatify UI's tiles and ours are all laid out in the strip.
            strip = EnsureStrip(info);

            // Unity's == reports a destroyed tile as null. A tile lost when Jatify UI rebuilds the
            // panel, or one reparented anywhere else, is built again.
            if (tab == null || (tab.parent != info && tab.parent != strip)) BuildTab(info);
            Layout(info, strip);
            bool open = Open() == PageKey;
            PaintTabs(gui, info, strip, open);
            UpdatePage(open);
        }
        catch (Exception e)
        {
            // The flag is set for good on this instance, so a failure logs its full trace once and
            // the tab stops updating.
            failed = true;
            Log("The " + Label + " tab in Jatify UI failed and is turned off: " + e);
        }
    }

    // The page Jatify UI currently has open, or null when none is.
    static string Open() => pagesOpen.GetValue(null) as string;

    // The strip's content, or null when it has not been built.
    static RectTransform Strip(RectTransform info)
    {
        Transform strip = info != null ? info.Find(StripName) : null;
        return strip != null ? strip.Find("Content") as RectTransform : null;
    }

    // A tile by name, in the strip when it has been moved there and on the panel otherwise.
    static Transform FindTile(RectTransform info, RectTransform strip, string name)
    {
        // The strip is searched first, because a tile moved there no longer sits on the panel.
        Transform tile = strip != null ? strip.Find(name) : null;
        return tile != null ? tile : info.Find(name);
    }

    // The strip's content, built on first use. The strip is found by name, so every series shares
    // the one strip.
    static RectTransform EnsureStrip(RectTransform info)
    {
        RectTransform strip = Strip(info);
        if (strip != null) return strip;

        GameObject host = new(StripName, typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        host.transform.SetParent(info, false);
        RectTransform host_rect = (RectTransform)host.transform;
        host_rect.anchorMin = Anchor.Centre;
        host_rect.anchorMax = Anchor.Centre;
        host_rect.pivot = Anchor.Centre;
        host_rect.anchoredPosition = new Vector2(0f, StripOffsetY);
        host_rect.sizeDelta = new Vector2(StripWidth, StripHeight);
        // Just after Jatify UI's panel, so the strip draws over it.
        Transform jatify = info.Find("jatify-panel");
        // With no Jatify panel present, the strip goes first and draws beneath every other child.
        host_rect.SetSiblingIndex(jatify != null ? jatify.GetSiblingIndex() + 1 : 0);

        // A strip with no fill of its own, so clipping is all it does to the tiles above it.
        Image mask = host.GetComponent<Image>();
        mask.color = Color.clear;
        // The clear image gives the strip a raycast hit, so the ScrollRect receives drags and the
        // wheel even over the gaps between tiles.
        mask.raycastTarget = true;

        GameObject box = new("Content", typeof(RectTransform));
        box.transform.SetParent(host_rect, false);
        RectTransform row = (RectTransform)box.transform;
        // The content is anchored down the whole left edge with a zero height delta, so it takes
        // the strip's full height and its sizeDelta.x is its width. The left pivot lets it grow to
        // the right.
        row.anchorMin = Anchor.BottomLeft;
        row.anchorMax = Anchor.TopLeft;
        row.pivot = Anchor.MiddleLeft;
        row.anchoredPosition = Vector2.zero;
        row.sizeDelta = new Vector2(StripWidth, 0f);

        ScrollRect scroll = host.GetComponent<ScrollRect>();
        // The host is its own viewport, so the RectMask2D on it is what clips the scrolled row.
        scroll.viewport = host_rect;
        scroll.content = row;
        scroll.horizontal = true;
        scroll.vertical = false;
        // Drag and wheel both, held to the strip's ends.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        scroll.scrollSensitivity = StripScrollSensitivity;
        return row;
    }

    // Puts the tiles back on the panel and takes the strip down, for when Jatify UI goes.
    static void ReleaseStrip(RectTransform info)
    {
        if (info == null) return;
        Transform host = info.Find(StripName);
        if (host == null) return;
        Transform box = host.Find("Content");
        if (box != null)
        {
            // Backwards, so no sibling moves while it is being walked.
            for (int i = box.childCount - 1; i >= 0; i--)
            {
                Transform tile = box.GetChild(i);

                // Ours go away, because this row is Jatify UI's and the series may be disabled again.
                Transform tip = tile.Find(TipName);
                if (tip != null) UnityEngine.Object.Destroy(tip.gameObject);
                Transform text = tile.Find("jatify-label");
                // Layout switches labels off on shrunk tiles, so each label is switched back on
                // before its tile returns to the panel.
                if (text != null && text.GetComponent<TMP_Text>() is TMP_Text label) label.enabled = true;
                // Icons go back to the positions recorded before they were centred.
                CentreIcons(tile as RectTransform, false);
                tile.SetParent(info, false);
            }
        }
        UnityEngine.Object.Destroy(host.gameObject);
    }

    void BuildTab(RectTransform info)
    {
        if (tab != null) UnityEngine.Object.Destroy(tab.gameObject);
        GameObject host = new(TabName, typeof(RectTransform));
        host.transform.SetParent(info, false);
        tab = (RectTransform)host.transform;

        // A raised tile with a ring, filling the whole tab.
        tabLine = Box(tab, "jatify-tile", C("raised", Palette.Raised), C("glassLine", Palette.GlassLine),
            TileCornerRadius, out tabFill);
        RectTransform tile_rect = tabLine.rectTransform;
        // As the first child, the frame draws beneath the icon and label added after it.
        tile_rect.SetAsFirstSibling();
        tile_rect.anchorMin = Vector2.zero;
        tile_rect.anchorMax = Vector2.one;
        tile_rect.offsetMin = Vector2.zero;
        tile_rect.offsetMax = Vector2.zero;
        tabLine.raycastTarget = true;

        // Falls back to the box icon when IconName yields none. Both may still come back null.
        Sprite glyph = KitIcon(IconName) ?? KitIcon("box");
        Color tint = Palette.TabGold;

        // The Trophies tile, found by name, lends its button colour and its icon object when it is there.
        Transform native = FindTile(info, Strip(info), "Trophies");
        Button native_button = native != null ? native.GetComponent<Button>() : null;
        if (native_button != null) tint = native_button.colors.normalColor;

        Transform native_image = native != null ? native.Find("Image") : null;
        Image icon;
        if (native_image != null)
        {
            // The copy keeps the Trophies icon object's components and layout. It is renamed Icon
            // so that CentreIcons finds it among IconParts.
            GameObject copy_object = UnityEngine.Object.Instantiate(native_image.gameObject, tab, false);
            copy_object.name = "Icon";
            icon = copy_object.GetComponent<Image>();
            if (icon != null)
            {
                icon.sprite = glyph;
                icon.color = tint;
            }
        }
        else icon = Img(tab, "Icon", glyph, tint);
        if (icon != null)
        {
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            RectTransform rect = icon.rectTransform;
            rect.anchorMin = Anchor.TopCentre;
            rect.anchorMax = Anchor.TopCentre;
            rect.pivot = Anchor.TopCentre;
            rect.anchoredPosition = new Vector2(0f, -TabIconTop);
            rect.sizeDelta = new Vector2(TabIconSize, TabIconSize);
        }

        tabLabel = Text(tab, "jatify-label", Label, Medium(), TabLabelSize, C("dim", Palette.Dim));
        tabLabel.alignment = TextAlignmentOptions.Center;

        Button button = host.AddComponent<Button>();
        // The button tints the fill when Box returned one, and the ring otherwise.
        button.targetGraphic = tabFill != null ? tabFill : tabLine;
        button.onClick.AddListener(ShowPage);
    }

    void ShowPage()
    {
        try
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null)
            {
                // Only one detail view is open at a time, and this tab is one of them.
                gui.OnCloseTrophies();
                gui.OnCloseAchievements();
                if (gui.m_textsDialog != null) gui.m_textsDialog.gameObject.SetActive(false);
            }
            pagesShow.Invoke(null, new object[] { PageKey });
            // Zeroed so the next Tick refreshes at once. A page not yet built is built on that
            // Tick rather than here.
            nextRefresh = 0;
            if (page != null) RefreshPage(true);
        }
        catch (Exception e)
        {
            Log("Opening the " + Label + " tab failed: " + e.Message);
        }
    }

    // Moves every known tile into the strip, in order, sizes and places them, and then sizes the
    // strip's content to hold them.
    static void Layout(RectTransform info, RectTransform strip)
    {
        List<string> tabs = new(TabOrder);

        // Any other series' tabs go just before the last of the known tiles.
        foreach (Transform other in strip)
            if (!tabs.Contains(other.name) && other.Find("jatify-label") != null) tabs.Insert(tabs.Count - 1, other.name);

        List<(RectTransform tile, TMP_Text label, float width)> tiles = new();
        foreach (string name in tabs)
        {
            RectTransform tile = FindTile(info, strip, name) as RectTransform;
            // A missing or inactive tile takes no room and is left where it is.
            if (tile == null || !tile.gameObject.activeSelf) continue;
            Transform text = tile.Find("jatify-label");
            TMP_Text label = text != null ? text.GetComponent<TMP_Text>() : null;
            if (label == null) continue;
            // The label's unwrapped width plus padding, never below SmallestTileWidth.
            float wanted = label.GetPreferredValues(label.text).x + TileLabelPadding;
            tiles.Add((tile, label, Mathf.Max(SmallestTileWidth, wanted)));
        }

        // Everything at its wanted width added end to end, plus the gaps and the padding the strip keeps.
        float total = TileGap * Mathf.Max(0, tiles.Count - 1);
        foreach ((_, _, float width) in tiles) total += width;
        float room = StripWidth - 2f * StripPadding;
        // An empty row never shrinks, which also keeps the division below off a zero count.
        bool shrink = total > room && tiles.Count > 0;
        // Every tile gets the same share of the room left after the gaps. Room is 640 - 2 × 4 =
        // 632, so eight tiles come to (632 - 7 × 8) / 8 = 72 each.
        float shrunk = shrink ? (room - TileGap * (tiles.Count - 1)) / tiles.Count : 0f;
        // When the tiles fit, the spare room is shared equally on top of each wanted width, so the
        // row always fills the strip. Three tiles wanting 100 each total 316, which leaves 316 to
        // spare, so each becomes about 205.3.
        float stretch = !shrink && tiles.Count > 0 ? Mathf.Max(0f, room - total) / tiles.Count : 0f;

        float left = StripPadding;
        for (int i = 0; i < tiles.Count; i++)
        {
            (RectTransform tile, TMP_Text text, float wanted) = tiles[i];
            // Reparented with worldPositionStays false, so the anchored values set below are local
            // to the strip.
            if (tile.parent != strip) tile.SetParent(strip, false);
            // Sibling order follows layout order, so the strip's children stay in the order they
            // are laid out.
            if (tile.GetSiblingIndex() != i) tile.SetSiblingIndex(i);
            float width = shrink ? shrunk : wanted + stretch;
            Vector2 position = new(left + width / 2f, 0f);
            // The anchors are reset only when something else has changed them, such as a tile
            // rebuilt on the panel. The pivot is set along with them, so the position names the
            // tile's centre.
            if (tile.anchorMin != Anchor.MiddleLeft || tile.anchorMax != Anchor.MiddleLeft)
            {
                tile.anchorMin = Anchor.MiddleLeft;
                tile.anchorMax = Anchor.MiddleLeft;
                tile.pivot = Anchor.Centre;
            }

            // A tile is only ever moved when its place has, because writing the same value back every
            // frame marks the canvas dirty for nothing.
            if ((tile.anchoredPosition - position).sqrMagnitude > TolerancePixels) tile.anchoredPosition = position;
            if (Mathf.Abs(tile.sizeDelta.x - width) > TolerancePixels || Mathf.Abs(tile.sizeDelta.y - TileHeight) > TolerancePixels)
                tile.sizeDelta = new Vector2(width, TileHeight);
            if (tile.localScale != Vector3.one) tile.localScale = Vector3.one;

            // The label moving only matters when the width has, so the rebuild it causes is not repeated
            // while nothing is being resized.
            RectTransform label_rect = text.rectTransform;
            if (Mathf.Abs(label_rect.sizeDelta.x - width) > TolerancePixels)
                At(label_rect, 0, TileLabelTop, width, TileLabelHeight);

            // Switched only on a change, which is nearly every frame for the labels otherwise.
            if (text.enabled == shrink) text.enabled = !shrink;
            CentreIcons(tile, shrink);
            Tip(tile, text.text, shrink);
            left += width + TileGap;
        }

        // After the loop, left sits one gap past the last tile's right edge, so that gap is taken
        // back and the end padding added. The content is never narrower than the strip, so a short
        // row does not scroll. With no tiles the sum is 4 - 8 + 4 = 0, and the strip's width is
        // used instead.
        float content_width = Mathf.Max(StripWidth, left - TileGap + StripPadding);
        if (Mathf.Abs(strip.sizeDelta.x - content_width) > TolerancePixels) strip.sizeDelta = new Vector2(content_width, 0f);
    }

    // Jatify UI draws its tabs as icon over label, which only has room while a tile is wide enough
    // for both. At this series' narrower widths the label is dropped instead, and each tile's icon
    // is recentred so it fills the tile it is left in.
    static readonly Dictionary<RectTransform, Vector2> iconHome = new();

    static void CentreIcons(RectTransform tile, bool compact)
    {
        if (tile == null) return;
        foreach (string name in IconParts)
        {
            RectTransform icon = tile.Find(name) as RectTransform;
            if (icon == null) continue;
            // Each icon's position is recorded the first time it is seen, before any centring, so
            // leaving compact mode puts it back where its owner placed it.
            if (!iconHome.TryGetValue(icon, out Vector2 home))
            {
                home = icon.anchoredPosition;
                iconHome[icon] = home;
            }
            Vector2 position = compact
                ? new Vector2(home.x, -(TileHeight - icon.sizeDelta.y) / 2f)
                : home;
            if ((icon.anchoredPosition - position).sqrMagnitude > TolerancePixels) icon.anchoredPosition = position;
        }
    }

    // The name each tile already has: a child that only holds the UITooltip that supplies it, so the
    // label can be dropped where the tile is too narrow for both. Created on first use and switched
    // off while the label is shown.
    static void Tip(RectTransform tile, string name, bool show)
    {
        Transform tip = tile.Find(TipName);
        if (!show)
        {
            if (tip != null && tip.gameObject.activeSelf) tip.gameObject.SetActive(false);
            return;
        }
        if (tip == null)
        {
            GameObject host = new(TipName, typeof(RectTransform), typeof(Image), typeof(UITooltip));
            host.transform.SetParent(tile, false);
            RectTransform rect = (RectTransform)host.transform;
            // The whole tile, so finding the mouse over it is never lost while it is still there.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Image catcher = host.GetComponent<Image>();
            catcher.color = Color.clear;
            catcher.raycastTarget = true;
            tip = host.transform;
        }
        if (!tip.gameObject.activeSelf) tip.gameObject.SetActive(true);
        // The tip is kept as the last child, so its clear catcher lies above every other part of
        // the tile for the mouse.
        if (tip.GetSiblingIndex() != tile.childCount - 1) tip.SetAsLastSibling();

        // The tooltip prefab is borrowed from the inventory grid's elements, and the topic is only
        // set when it has changed.
        UITooltip tooltip = tip.GetComponent<UITooltip>();
        if (tooltip == null) return;
        // The prefab is borrowed once. When the grid has no element prefab yet, it is tried again
        // on the next call.
        if (tooltip.m_tooltipPrefab == null)
        {
            InventoryGui gui = InventoryGui.instance;
            UITooltip theirs = gui != null && gui.m_playerGrid != null && gui.m_playerGrid.m_elementPrefab != null
                ? gui.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()
                : null;
            if (theirs != null) tooltip.m_tooltipPrefab = theirs.m_tooltipPrefab;
        }
        // The topic is set only when the name differs, so the tooltip is not reset every frame.
        if (tooltip.m_topic != name) tooltip.Set(name, "", null, Vector2.zero);
    }

    // Gold from Jatify UI's theme while the page is open, raised grey otherwise.
    void PaintTabs(InventoryGui gui, RectTransform info, RectTransform strip, bool open)
    {
        Paint(tabLine, tabFill, tabLabel, open);

        // The Crafting tile's parts. It is drawn unlit whenever a page that is not Jatify UI's own
        // is open.
        Transform crafting_tab = FindTile(info, strip, "Crafting-tab");
        // Any of these parts may be missing, and Paint skips the null ones.
        Image crafting_line = crafting_tab != null && crafting_tab.Find("jatify-tile") is Transform line ? line.GetComponent<Image>() : null;
        Image crafting_fill = crafting_line != null && crafting_line.transform.Find("Fill") is Transform fill ? fill.GetComponent<Image>() : null;
        TMP_Text crafting_label = crafting_tab != null && crafting_tab.Find("jatify-label") is Transform text ? text.GetComponent<TMP_Text>() : null;

        string active = Open();
        if (active != null && !JatifyPages.Contains(active))
        {
            // One of ours is open, and ours are lit instead.
            Paint(crafting_line, crafting_fill, crafting_label, false);
        }
        else if (wasOpen && active == null && !OtherWindowOpen(gui))
        {
            // Ours has just closed with nothing else open, so the Crafting tile is lit again.
            Paint(crafting_line, crafting_fill, crafting_label, true);
        }
        // Last frame's state, which the branch above reads to catch the close.
        wasOpen = open;
    }

    // One of the detail windows this panel shares room with is still on screen.
    static bool OtherWindowOpen(InventoryGui gui)
    {
        if (gui.m_achievementsPanel != null && gui.m_achievementsPanel.gameObject.activeSelf) return true;
        if (gui.m_trophiesPanel != null && gui.m_trophiesPanel.activeSelf) return true;
        return gui.m_textsDialog != null && gui.m_textsDialog.gameObject.activeInHierarchy;
    }

    static void Paint(Image line, Image fill, TMP_Text label, bool on)
    {
        if (line != null) line.color = on ? C("accent", Palette.Accent) : C("glassLine", Palette.GlassLine);
        if (fill != null) fill.color = on ? C("accentSoft", Palette.AccentSoft) : C("raised", Palette.Raised);
        if (label != null) label.color = on ? Color.white : C("dim", Palette.Dim);
    }

    // Builds this series' own page in Jatify's content area, shows it while its tab is open, and
    // refreshes it at most every PageRefreshSeconds while it is shown.
    void UpdatePage(bool open)
    {
        // Null until Jatify UI has built its page root, and nothing is done until then.
        RectTransform host = pagesRoot.GetValue(null) as RectTransform;
        if (host == null) return;

        // The page is built only while open, and built again when Jatify UI's root has been
        // replaced, so a tab that is never opened builds nothing.
        if (page == null || page.parent != host)
        {
            if (!open) return;
            if (page != null) UnityEngine.Object.Destroy(page.gameObject);
            GameObject box = new(TabName + "-Page", typeof(RectTransform));
            box.transform.SetParent(host, false);
            page = (RectTransform)box.transform;
            page.anchorMin = Vector2.zero;
            page.anchorMax = Vector2.one;
            page.offsetMin = Vector2.zero;
            page.offsetMax = Vector2.zero;
            BuildPage(page);
            nextRefresh = 0;
        }

        // Written only on a change.
        if (page.gameObject.activeSelf != open) page.gameObject.SetActive(open);
        if (!open) return;
        // As the last child, the page draws over Jatify UI's own pages in the same root.
        if (page.GetSiblingIndex() != host.childCount - 1) page.SetAsLastSibling();
        // Time.unscaledTime keeps the refresh going while the game's timescale is zero. Refreshes
        // come at most every 0.5 seconds.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + PageRefreshSeconds;
        RefreshPage(false);
    }

    // --- Sheet building blocks, in Sheet geometry: left edge, y from the top.

    // The sheet's title with Jatify UI's heading knot, and a count at its right, which is returned.
    protected static TMP_Text Title(RectTransform page, string title)
    {
        TMP_Text text = Text(page, "Title", title, Norse(), TitleFontSize, C("text", Color.white));
        text.alignment = TextAlignmentOptions.Center;
        At(text.rectTransform, 0, 0, Width, TitleHeight);
        if (kitHeading != null) kitHeading.Invoke(null, new object[] { text, HeadingKnotOffset, C("accent", Palette.Accent), HeadingKnotGap });

        TMP_Text count = Text(page, "Count", "", Mono(), CountFontSize, C("mute", Palette.Mute));
        count.alignment = TextAlignmentOptions.MidlineRight;
        // The count spans 440 to 636 across the title's height.
        At(count.rectTransform, CountLeft, 0, CountWidth, TitleHeight);
        return count;
    }

    // One framed stat card per label across Sheet's content width.
    protected static TMP_Text[] StatCards(RectTransform page, string[] labels, float y)
    {
        TMP_Text[] values = new TMP_Text[labels.Length];
        // The cards share the width left after the gaps, so three labels give (642 - 2 × 8) / 3 ≈
        // 208.7 each. An empty labels array builds nothing and returns an empty array.
        float card_width = (Width - StatGap * (labels.Length - 1)) / labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            Image back = Box(page, "Stat", C("raised", Palette.Raised), C("glassLine", Palette.GlassLine), TileCornerRadius, out _);
            // Card i starts at i × (width + gap), so the last card ends at exactly 642.
            At(back.rectTransform, i * (card_width + StatGap), y, card_width, StatHeight);
            TMP_Text value = Text(back.rectTransform, "Value", "0", Bold(), StatValueSize, C("text", Color.white));
            value.alignment = TextAlignmentOptions.Center;
            At(value.rectTransform, 0, StatValueTop, card_width, StatValueHeight);
            values[i] = value;
            TMP_Text name = Text(back.rectTransform, "Label", labels[i].ToUpperInvariant(), Mono(), StatLabelSize, C("mute", Palette.Mute));
            name.alignment = TextAlignmentOptions.Center;
            name.characterSpacing = StatLabelSpacing;
            At(name.rectTransform, 0, StatLabelTop, card_width, StatLabelHeight);
        }
        return values;
    }

    // A Mono column header at a given x within the Sheet content width.
    protected static void Header(RectTransform page, string text, float x, float width, float y, TextAlignmentOptions alignment)
    {
        TMP_Text label = Text(page, "Head", text, Mono(), HeaderFontSize, C("mute", Palette.Mute));
        label.characterSpacing = HeaderSpacing;
        label.alignment = alignment;
        At(label.rectTransform, x, y, width, HeaderHeight);
    }

    // A glassLine rule at a Sheet-content y, with or without Jatify UI's knot.
    protected static void Line(RectTransform page, float y, bool knot)
    {
        Image line = Img(page, "Line", null, C("glassLine", Palette.GlassLine));
        At(line.rectTransform, 0, y, Width, LineThickness);
        if (knot && divider != null) divider.Invoke(null, new object[] { line, false, C("accent", Palette.Accent) });
    }

    // Jatify UI's scroll region at a Sheet-content y, returning its content.
    protected static RectTransform List(RectTransform page, float y, float height)
        => pagesScroll.Invoke(null, new object[] { page, 0f, y, Width, height }) as RectTransform;

    // A left-aligned footnote at a Sheet-content y.
    protected static void Foot(RectTransform page, string text, float y)
    {
        TMP_Text line = Text(page, "Foot", text, Medium(), FootFontSize, C("mute", Palette.Mute));
        line.alignment = TextAlignmentOptions.MidlineLeft;
        line.overflowMode = TextOverflowModes.Ellipsis;
        At(line.rectTransform, 0, y, Width, FootHeight);
    }

    // --- List content.

    // Destroys everything a page built inside a scroll region's content, ready to rebuild.
    protected static void ClearList(RectTransform list)
    {
        // Destroy takes effect at the end of the frame. Until then the old children are still
        // counted and still found by name.
        for (int i = list.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(list.GetChild(i).gameObject);
    }

    // A Mono section header at a y within the list, returning the y of the first row beneath it.
    protected static float Section(RectTransform list, string title, float y)
    {
        TMP_Text text = Text(list, "Section", title.ToUpperInvariant(), Mono(), HeaderFontSize, C("dim", Palette.Dim));
        text.characterSpacing = HeaderSpacing;
        At(text.rectTransform, 0, y + SectionTopPadding, SectionWidth, HeaderHeight);
        // The header sits 6 below y and is 16 tall, so it ends at y + 22. The first row starts 26
        // below y.
        return y + SectionAdvance;
    }

    // A dim indented line for an empty section, returning the next y after it.
    protected static float Empty(RectTransform list, string text, float y)
    {
        TMP_Text label = Text(list, "Empty", text, Medium(), EmptyFontSize, C("mute", Palette.Mute));
        label.alignment = TextAlignmentOptions.MidlineLeft;
        // Indented 12 from both sides, which makes it 618 wide.
        At(label.rectTransform, EmptyIndent, y, Width - 2f * EmptyIndent, EmptyHeight);
        return y + EmptyAdvance;
    }

    // A list row: a 38px icon back at x=10,y=8 with the sprite inset by 3, a 14px name 9 down and
    // an 11px mono kind 29 down, both 226 wide from x=56, a status pill from x=290 (height 24,
    // radius 8) and right-hand text in dim, 140 wide, ending at x=630.
    protected static float Row(RectTransform list, float y, Sprite sprite, string name, string sub, string status, Color statusColour, string right)
        => Row(list, y, sprite, name, sub, status, statusColour, right, false, null);

    // A row with a Tracked toggle at its right end, and the right-hand cell moved left to make room
    // for it. `toggle` is null for a row with nothing to track.
    protected static float Row(RectTransform list, float y, Sprite sprite, string name, string sub,
        string status, Color statusColour, string right, bool tracked, Action toggle)
    {
        Image row = Box(list, "Row", C("raised", Palette.Raised), C("glassLine", Palette.GlassLine), TileCornerRadius, out _);
        At(row.rectTransform, 0, y, Width, RowHeight);

        // A backdrop behind the icon, through Jatify UI's panel when it has one.
        Image backdrop = kitPanel != null
            ? kitPanel.Invoke(null, new object[] { row.rectTransform, "IcBg", Palette.IconBackdrop, RowIconBackRadius }) as Image
            : Img(row.rectTransform, "IcBg", null, Palette.IconBackdrop);
        if (backdrop != null)
        {
            At(backdrop.rectTransform, RowIconLeft, RowIconTop, RowIconBackSize, RowIconBackSize);
            if (sprite != null)
            {
                Image icon = Img(backdrop.rectTransform, "I", sprite, Color.white);
                icon.preserveAspect = true;
                At(icon.rectTransform, RowIconInset, RowIconInset, RowIconSize, RowIconSize);
            }
        }

        TMP_Text name_label = Text(row.rectTransform, "Name", name, Bold(), RowNameSize, C("text", Color.white));
        name_label.overflowMode = TextOverflowModes.Ellipsis;
        name_label.textWrappingMode = TextWrappingModes.NoWrap;
        At(name_label.rectTransform, RowTextLeft, RowNameTop, RowTextWidth, RowNameHeight);
        TMP_Text kind = Text(row.rectTransform, "Kind", sub, Mono(), RowKindSize, C("mute", Palette.Mute));
        kind.overflowMode = TextOverflowModes.Ellipsis;
        kind.textWrappingMode = TextWrappingModes.NoWrap;
        At(kind.rectTransform, RowTextLeft, RowKindTop, RowTextWidth, RowKindHeight);

        if (!string.IsNullOrEmpty(status))
        {
            // The status colour is used at 12% for the fill and 50% for the ring, with the text at
            // full strength.
            Color fill = statusColour; fill.a = 0.12f;
            Color line = statusColour; line.a = 0.5f;
            Image pill = Box(row.rectTransform, "Status", fill, line, PillRadius, out _);
            TMP_Text text = Text(pill.rectTransform, "T", status, Medium(), PillFontSize, statusColour);
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Capped at 200 wide. Shorter text gets a pill 20 wider than the text itself.
            float pill_width = Mathf.Min(WidestPill, text.GetPreferredValues(status).x + PillPadding);
            At(pill.rectTransform, PillLeft, PillTop, pill_width, PillHeight);
            RectTransform label = text.rectTransform;
            // The label is stretched over the pill after the pill has its width, so the centred
            // text follows it.
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            label.offsetMin = Vector2.zero;
            label.offsetMax = Vector2.zero;
        }

        // A null right-hand text shows as empty.
        TMP_Text right_label = Text(row.rectTransform, "Right", right ?? "", Medium(), RightFontSize, C("dim", Palette.Dim));
        right_label.alignment = TextAlignmentOptions.MidlineRight;
        right_label.overflowMode = TextOverflowModes.Ellipsis;
        // With a toggle, the cell spans 450 to 590, clear of the toggle at 602 to 632. Without
        // one, it spans 490 to 630.
        float right_left = toggle != null ? RightLeftWithToggle : RightLeftWithoutToggle;
        At(right_label.rectTransform, right_left, 0, RightWidth, RowHeight);

        if (toggle != null)
        {
            // Filled gold once tracked and ringed, the way Jatify's own Tracked toggle is. Off, it
            // stays a plain square ring so every row has a target where one exists.
            Color gold = C("accent", Palette.Accent);
            Image back = Box(row.rectTransform, "Track", tracked ? gold : Color.clear,
                tracked ? gold : C("glassLine", Palette.GlassLine), ToggleRadius, out Image back_fill);
            At(back.rectTransform, ToggleLeft, ToggleTop, ToggleSize, ToggleSize);
            Color mark = tracked ? Palette.DarkInk : C("mute", Palette.Mute);
            Image check = kitIconImg != null
                ? kitIconImg.Invoke(null, new object[] { back.rectTransform, "track", mark, ToggleIconSize }) as Image
                : null;
            if (check != null)
            {
                // An inset of 6 on each side of an 18-pixel icon fills the 30-pixel toggle and
                // centres the icon.
                At(check.rectTransform, ToggleIconInset, ToggleIconInset, ToggleIconSize, ToggleIconSize);
                // The check takes no raycasts, so clicks pass to the ring's button beneath it.
                check.raycastTarget = false;
            }
            back.raycastTarget = true;
            Button button = back.gameObject.AddComponent<Button>();
            button.targetGraphic = back_fill != null ? back_fill : back;
            button.onClick.AddListener(() => toggle());
        }
        // Rows are 54 tall and advance 60, leaving a 6-pixel gap between them.
        return y + RowAdvance;
    }

    // --- Jatify UI internals.

    // A rounded sprite with the requested radius, through Jatify UI's own cache.
    internal static Sprite RoundedSprite(int radius)
    {
        // Any failure inside Jatify UI gives null rather than an exception.
        try { return kitRounded != null ? kitRounded.Invoke(null, new object[] { radius }) as Sprite : null; }
        catch (Exception) { return null; }
    }

    // A white circle, through Jatify UI's own cache.
    internal static Sprite CircleSprite()
    {
        try { return kitCircle != null ? kitCircle.Invoke(null, null) as Sprite : null; }
        catch (Exception) { return null; }
    }

    // A Jatify UI panel, or a plain image when its panel is not available.
    internal static Image PanelImage(Transform parent, string name, Color colour, float radius)
        => kitPanel != null
            ? kitPanel.Invoke(null, new object[] { parent, name, colour, radius }) as Image
            : Img(parent, name, null, colour);

    // The colours the shared rows draw with, from Jatify UI's own theme.
    internal static Color Accent => C("accent", Palette.Accent);
    internal static Color Gold => Palette.Gold;
    internal static Color Dim => C("dim", Palette.Dim);
    internal static Color Mute => C("mute", Palette.Mute);

    // A piece's icon, through ZNetScene with the same names the game uses.
    internal static Sprite PieceIcon(string prefab)
        => (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null) is GameObject gameObject
             && gameObject.GetComponent<Piece>() is Piece piece ? piece.m_icon : null;

    // An item's icon through ObjectDB.
    internal static Sprite ItemIcon(string prefab)
        => (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null) is GameObject gameObject
            && gameObject.GetComponent<ItemDrop>() is ItemDrop item ? item.m_itemData.GetIcon() : null;

    // A creature's Trophy drop icon, when it has one. Null when nothing it drops is a Trophy, or
    // when the creature is not loaded.
    internal static Sprite TrophyIcon(GameObject creature)
    {
        if (!(creature != null && creature.GetComponent<CharacterDrop>() is CharacterDrop drops)) return null;
        foreach (CharacterDrop.Drop drop in drops.m_drops)
            if (drop.m_prefab != null && drop.m_prefab.GetComponent<ItemDrop>() is ItemDrop item
                && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                return item.m_itemData.GetIcon();
        return null;
    }

    // A theme colour, from Jatify UI's loaded theme field by name, with a fallback when its theme
    // is absent.
    internal static Color C(string name, Color fallback)
    {
        object plugin = pluginInstance != null ? pluginInstance.GetValue(null) : null;
        object theme_container = plugin != null ? themeData.GetValue(plugin, null) : null;
        // The field is looked up by name on every call, and its value must be a colour string.
        // Anything else, including a missing field, gives the fallback.
        string value = theme_container != null ? AccessTools.Field(theme_container.GetType(), name)?.GetValue(theme_container) as string : null;
        if (string.IsNullOrEmpty(value)) return fallback;
        // Theme values may leave out the leading #, which ColorUtility needs.
        return ColorUtility.TryParseHtmlString(value.StartsWith("#") ? value : "#" + value, out Color color) ? color : fallback;
    }

    internal static TMP_FontAsset Bold() => fontBold?.GetValue(null) as TMP_FontAsset;
    internal static TMP_FontAsset Medium() => fontMedium?.GetValue(null) as TMP_FontAsset;
    internal static TMP_FontAsset Mono() => fontMono?.GetValue(null) as TMP_FontAsset;
    /// <summary>
    /// Without the Norse font, titles fall back to Bold.
    /// </summary>
    protected static TMP_FontAsset Norse() => fontNorse?.GetValue(null, null) as TMP_FontAsset ?? Bold();
    protected static Sprite KitIcon(string name)
    {
        try { return kitIcon != null && !string.IsNullOrEmpty(name) ? kitIcon.Invoke(null, new object[] { name }) as Sprite : null; }
        catch (Exception) { return null; }
    }

    internal static TMP_Text Text(Transform parent, string name, string value, TMP_FontAsset font, float size, Color colour)
        => kitText.Invoke(null, new object[] { parent, name, value, font, size, colour }) as TMP_Text;

    internal static Image Img(Transform parent, string name, Sprite sprite, Color colour)
    {
        Image image = kitImg.Invoke(null, new object[] { parent, name, sprite, colour, false }) as Image;
        // Decorative images take no raycasts, so they never catch clicks meant for a button
        // beneath. Callers that need clicks switch this back on.
        if (image != null) image.raycastTarget = false;
        return image;
    }

    // A framed box, its fill and ring, with both parts returned where the caller needs them.
    internal static Image Box(Transform parent, string name, Color fill, Color line, float radius, out Image fillImage)
    {
        fillImage = null;
        object sprites = kitBox.Invoke(null, new object[] { parent, name, fill, line, radius });
        if (sprites == null) return null;
        // Kit's Box result is a pair read by field name: Item1 is the ring and Item2 the fill.
        // With no result, both come back null.
        fillImage = AccessTools.Field(sprites.GetType(), "Item2")?.GetValue(sprites) as Image;
        return AccessTools.Field(sprites.GetType(), "Item1")?.GetValue(sprites) as Image;
    }

    // Positions a UGUI rect on Sheet's top-left baseline, with y counting down from the top edge.
    internal static void At(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = Anchor.TopLeft;
        rect.anchorMax = Anchor.TopLeft;
        rect.pivot = Anchor.TopLeft;
        // In UGUI, y grows upward, so a y counting down from the top-left anchor is negated.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

}
